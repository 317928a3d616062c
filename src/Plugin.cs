/*
 * BepInEx IL2CPP entry point that binds the configuration read by Guard, prepares Guard and
 * creates a hidden GameObject carrying the InputSoftlockGuard component. Load relies on its order:
 * the logger first because Guard logs through it, then the bindings because Guard.Init parses the
 * hotkey entry, then the type registration that AddComponent needs.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace SODInputSoftlockFix
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public partial class Plugin : BasePlugin
    {
        /// <summary>
        /// BepInEx names the plugin's config file after this GUID, so changing it starts from a
        /// fresh config file.
        /// </summary>
        public const string GUID = "com.selvovik.sod.inputsoftlockfix";
        public const string NAME = "SOD Input Softlock Fix";
        /// <summary>
        /// Also written into the startup log line.
        /// </summary>
        public const string VERSION = "1.2.1";

        /// <summary>
        /// Static so Guard's static code can log; null until Load assigns it.
        /// </summary>
        public static ManualLogSource Logger;

        // ------------------------------------------------------------ config

        public static ConfigEntry<bool> FixSteamKeyboardLock;
        /// <summary>
        /// Every entry is null until BindConfig runs; Guard reads each Value on use, so a changed
        /// value applies at its next check, except the hotkey, parsed once in Guard.Init.
        /// </summary>
        public static ConfigEntry<bool> PreventSteamKeyboardLock;
        public static ConfigEntry<bool> FixStaleTextField;
        public static ConfigEntry<bool> FixTextInputFlag;
        public static ConfigEntry<bool> FixGameGates;
        public static ConfigEntry<bool> FixRewiredState;
        public static ConfigEntry<bool> WatchKeyboardDevice;
        public static ConfigEntry<bool> ShowMessages;
        /// <summary>
        /// Compared in WatchEscape against the hold time; zero or below disables the hold repair.
        /// </summary>
        public static ConfigEntry<float> EscapeHoldSeconds;
        /// <summary>
        /// Parsed into Guard's hotkey only once, when Guard.Init runs.
        /// </summary>
        public static ConfigEntry<string> EmergencyHotkey;
        public static ConfigEntry<bool> AutoResetDeadKeyboard;
        public static ConfigEntry<bool> LogBlockedEscape;

        // ------------------------------------------------------------ startup

        public override void Load()
        {
            // Assigned first, because the log line below and Guard both write through it.
            Logger = Log;
            Logger.LogInfo($"SOD Input Softlock Fix v{VERSION} starting on Unity {Application.unityVersion}.");

            BindConfig();
            // Must follow BindConfig, since Init reads EmergencyHotkey.Value.
            Guard.Init();

            // Persistent host object whose component drives the guard every frame.
            // Registering the same type twice in IL2CPP fails, so registration is skipped when it
            // is already there.
            if (!ClassInjector.IsTypeRegisteredInIl2Cpp<InputSoftlockGuard>())
            {
                // Registration is needed before AddComponent can attach an injected managed type
                // to a GameObject.
                ClassInjector.RegisterTypeInIl2Cpp<InputSoftlockGuard>();
            }
            GameObject host = new GameObject("SOD.InputSoftlockFix");
            // DontDestroyOnLoad keeps the host and its component alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(host);
            // HideAndDontSave hides the host from the hierarchy and keeps it from being saved or
            // unloaded as unused.
            host.hideFlags = HideFlags.HideAndDontSave;
            host.AddComponent<InputSoftlockGuard>();

            Logger.LogInfo("Input softlock guards active. Emergency repair: " + EmergencyHotkey.Value + $". Proton/Wine={Native.IsWine}");
        }

        /// <summary>
        /// Config.Bind returns the existing entry's value when the config file already has the key,
        /// otherwise the default shown here.
        /// </summary>
        private void BindConfig()
        {
            FixSteamKeyboardLock = Config.Bind("Game gates", "FixSteamKeyboardLock", true,
                "Fixes the gameplay input gate left on by VirtualKeyboardController/InputController: PC builds can mistake Proton or Steam for a Steam Deck, so enableInput=false would wait forever for a keyboard that never opens. This full repair is gated on SOD's own keyboard-exhaustion timer, because the controller triggers are also a direct Rewired reader and briefly publish enableInput=false during the game's own gamepad-to-keyboard-mouse thumbnail switch.");
            PreventSteamKeyboardLock = Config.Bind("Game gates", "PreventSteamKeyboardLock", true,
                "Clears VirtualKeyboardController.forceSteamInput before the game ever reads it. That is what makes every text field open Steam's floating keyboard and disable input on PC. A real Steam Deck still gets it through TextInput.Instance.steamKeyboard.");
            FixStaleTextField = Config.Bind("Game gates", "FixStaleTextField", true,
                "In keyboard/mouse mode the highlight of UI buttons under the mouse can leave a TMP_InputField selected without focus, which makes the game drop every key it polls. This clears the dead selection.");
            FixTextInputFlag = Config.Bind("Game gates", "FixTextInputFlag", true,
                "Clears InterfaceController.playerTextInputActive when nothing needs it: with no menu open and no text field focused, it disables every interaction (counters, keypads, gates) and keeps the cursor locked.");
            FixGameGates = Config.Bind("Game gates", "FixGameGates", true,
                "Re-enables InputController.enableInput and clears the interaction cooldown while no menu or screen is open, finishes stuck popup animations, turns off stray text fields, and stops a forgotten key remapper from listening. enableInput is the game's only writer of its input mode (1=all, 2=no player input, 3=player input+PDA); restoring it from controller mode also restores Player_ actions on the host's own prompt devices.");
            // Gates Guard's whole half-second Rewired check, which also reassigns keyboard and
            // mouse, re-enables maps and repoints InputController.player.
            FixRewiredState = Config.Bind("Watchdog", "FixRewiredState", true,
                "Keeps Rewired's native keyboard support enabled if it is switched off by accident, which leaves the keyboard dead until restart.");
            // When off, missedPresses never grows, so neither the automatic reset nor the
            // dead-keyboard branch of the emergency repair occurs.
            WatchKeyboardDevice = Config.Bind("Watchdog", "WatchKeyboardDevice", true,
                "Detects a released key that Rewired never reported (W/A/S/D/SPACE) and reinitializes Rewired. Useful both as a fix and to find out which Linux/Wine path is losing keystrokes.");
            ShowMessages = Config.Bind("General", "ShowMessages", true,
                "Shows a short on-screen message when a repair is applied.");
            EscapeHoldSeconds = Config.Bind("Emergency", "EscapeHoldSeconds", 3f,
                "Holding ESC this long (seconds) applies the full emergency repair AND resets the keyboard. Only works while the game can still detect ESC. Set to 0 to disable.");
            // The same text is shown in notices and logs through the parsed hotkey.
            EmergencyHotkey = Config.Bind("Emergency", "EmergencyHotkey", "Ctrl+Shift+F6",
                "Emergency repair key: applies every repair plus a keyboard reset even if ESC/WASD are dead. Pressing it twice in 4 seconds always resets the keyboard. Format: Ctrl/Shift/Alt + key (F1-F12, letters, digits).");
            // Acts only when the watchdog is on, after three missed presses in a row, and at most
            // once every 20 seconds.
            AutoResetDeadKeyboard = Config.Bind("Emergency", "AutoResetDeadKeyboard", true,
                "Reinitializes Rewired automatically when several key presses in a row are ignored. A reset that brings the keyboard back is recorded in the log.");
            // Logged only on a new escape press, at most once every 2 seconds, and only when a
            // gate is active.
            LogBlockedEscape = Config.Bind("Emergency", "LogBlockedEscape", true,
                "Logs the active input gate whenever the player presses ESC while the game would drop it.");
        }
    }
}
