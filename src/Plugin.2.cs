using System;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;

namespace SODInputSoftlockFix
{
    // Runs repairs from MonoBehaviour.Update instead of patching anything.
    public class GuardBehaviour : MonoBehaviour
    {
        /// <summary>
        /// IL2CPP needs this pointer constructor to wrap the native object of an injected type.
        /// </summary>
        public GuardBehaviour(IntPtr ptr) : base(ptr) { }

        private void Update() => Guard.Update();
        private void LateUpdate() => Guard.LateUpdate();
        private void OnGUI() => Guard.OnGUI();
    }

    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BasePlugin
    {
        public const string Guid = "sod.inputsoftlockfix";
        public const string Name = "Input Softlock Fix";
        public const string Version = "1.2.1";

        internal static ManualLogSource Logger;

        internal static ConfigEntry<string> EmergencyHotkey;
        internal static ConfigEntry<float> EscapeHoldSeconds;

        internal static ConfigEntry<bool> PreventSteamKeyboardLock;
        internal static ConfigEntry<bool> FixSteamKeyboardLock;
        internal static ConfigEntry<bool> FixStaleTextField;
        internal static ConfigEntry<bool> FixTextInputFlag;
        internal static ConfigEntry<bool> FixGameGates;
        internal static ConfigEntry<bool> FixRewiredState;
        internal static ConfigEntry<bool> WatchKeyboardDevice;
        internal static ConfigEntry<bool> AutoResetDeadKeyboard;

        internal static ConfigEntry<bool> ShowMessages;
        internal static ConfigEntry<bool> LogBlockedEscape;

        public override void Load()
        {
            // Stored statically so classes without a plugin reference, such as Hotkey, can log.
            Logger = Log;

            // The default string matches the fallback used by Hotkey.Parse when the value cannot
            // be parsed.
            EmergencyHotkey = Config.Bind("General", "EmergencyHotkey", "Ctrl+Shift+K",
                "Emergency hotkey, read directly from Windows (works even when the game ignores the keyboard). " +
                "Forces every known input repair. Pressing it twice within 4s also reinitializes Rewired's keyboard. " +
                "Format: [Ctrl+][Shift+][Alt+]Key (A-Z, 0-9, F1-F24, Home, End, Insert, Delete, PageUp, PageDown, Pause, Backspace).");

            // Values at or below zero are meant to turn the ESC hold off; the value is read as
            // seconds.
            EscapeHoldSeconds = Config.Bind("General", "EscapeHoldSeconds", 2.0f,
                "Holding ESC for this many seconds runs the same repair as the emergency hotkey. Read directly from Windows. 0 disables.");

            PreventSteamKeyboardLock = Config.Bind("Fixes", "PreventSteamKeyboardLock", true,
                "Main fix. The game ships with VirtualKeyboardController.forceSteamInput enabled, so on PC every text field opens Steam's " +
                "floating keyboard (a Steam Deck feature), disables all keyboard input and waits for Steam to report the keyboard was closed. " +
                "If that report never arrives, the keyboard stays dead. This turns the flag off; a real Steam Deck keeps using Steam's keyboard because the game checks for it separately.");
            FixSteamKeyboardLock = Config.Bind("Fixes", "FixSteamKeyboardLock", true,
                "Safety net for the same lock: if input is disabled waiting for Steam's floating keyboard, turn it back on after 0.25s on Windows, or after 60s on Proton/Steam Deck.");
            FixStaleTextField = Config.Bind("Fixes", "FixStaleTextField", true,
                "In keyboard/mouse mode the game drops every key while the selected UI object has a text field, without checking whether you are still typing. Clears the selection when the text field is no longer focused.");
            FixTextInputFlag = Config.Bind("Fixes", "FixTextInputFlag", true,
                "Clears InterfaceController.playerTextInputActive when it is stuck on with no text field open (it blocks every interaction with objects).");
            FixGameGates = Config.Bind("Fixes", "FixGameGates", true,
                "Repairs other states that make the game drop input: InputController.enableInput stuck off for another reason, stuck interaction cooldown, frozen popup animation, key remapper still listening after its screen closed.");
            FixRewiredState = Config.Bind("Fixes", "FixRewiredState", true,
                "Keeps the keyboard and mouse assigned to the player in Rewired, keyboard maps enabled, and the game pointing at Rewired's current Player object.");
            WatchKeyboardDevice = Config.Bind("Diagnostics", "WatchKeyboardDevice", true,
                "Compares the keys Windows sees with the keys Rewired sees. If Rewired stops receiving the keyboard, logs it and shows an on-screen hint.");
            // Off by default: a reset only runs on its own when this is set, otherwise it stays a
            // manual action.
            AutoResetDeadKeyboard = Config.Bind("Diagnostics", "AutoResetDeadKeyboard", false,
                "If true, reinitializes Rewired's keyboard automatically when it is detected as dead (3 presses in a row ignored). " +
                "If false, only warns; the reset stays on the emergency hotkey.");

            ShowMessages = Config.Bind("Diagnostics", "ShowMessages", true,
                "Show short on-screen messages when a repair is applied.");
            LogBlockedEscape = Config.Bind("Diagnostics", "LogBlockedEscape", true,
                "When ESC is pressed but the game is about to drop it, write a full input-state snapshot to the log.");

            // Registering the same type twice in IL2CPP fails, so registration is skipped when it
            // is already there.
            if (!ClassInjector.IsTypeRegisteredInIl2Cpp<GuardBehaviour>())
            {
                ClassInjector.RegisterTypeInIl2Cpp<GuardBehaviour>();
            }
            // Requires the type to be registered first; the component then drives Guard every
            // frame.
            AddComponent<GuardBehaviour>();

            // Runs after the config is bound, so Guard can read every entry's value.
            Guard.Init();

            // Reports whether Wine was detected because the Steam keyboard safety net waits much
            // longer there.
            Log.LogInfo($"{Name} {Version} loaded. Emergency: {EmergencyHotkey.Value} or hold ESC for {EscapeHoldSeconds.Value:0.#}s. Proton/Wine={Native.IsWine}");
        }
    }
}
