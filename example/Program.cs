// Example host: does BepInEx's part (creates the plug-in and calls Load) and Unity's part (runs the
// frames) in the stand-ins of stubs/, with the game's singletons as the game has them when it runs.
using Rewired;
using SODInputSoftlockFix;
using UnityEngine;

new Plugin().Load();
Engine.RunFrame();

// The game starts: it ships with forceSteamInput on, and Rewired comes up with player 0 holding
// the keyboard and mouse.
GameObject game = new GameObject("Game");
InputController.Instance = game.AddComponent<InputController>();
InputController.Instance.player = ReInput.players.GetPlayer(0);
VirtualKeyboardController.Instance = game.AddComponent<VirtualKeyboardController>();
VirtualKeyboardController.Instance.forceSteamInput = true;
InteractionController.Instance = game.AddComponent<InteractionController>();
InterfaceController.Instance = game.AddComponent<InterfaceController>();
PopupMessageController.Instance = game.AddComponent<PopupMessageController>();
ReInput.isReady = true;

for (int frame = 0; frame < 5 * 60; frame++) Engine.RunFrame();
