/*
 * Detects and undoes game states in which keyboard and mouse input stop reaching gameplay. It is
 * driven by three per-frame entry points. Update handles the emergency hotkey, the per-key
 * watchdog, the held-escape trigger and a delayed refresh after a keyboard reset. LateUpdate runs
 * the periodic repairs, each gated by its config entry, and OnGUI draws the latest notice. Most
 * repairs store the unscaled time a stuck state was first seen in a "since" field (-1 while
 * absent) and act once it lasts past a threshold; EmergencyRepair calls them with force set to
 * skip the waits. Init has to run before the first frame, because the hotkey checks and several
 * notices read the parsed hotkey.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Logging;
using Rewired;
using Rewired.Demos;
using Rewired.Platforms;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityStandardAssets.Characters.FirstPerson;

namespace SODInputSoftlockFix
{
    /// <summary>
    /// Last line of defense for keyboard/mouse input. It detects known ways the
    /// game silently stops feeding input to gameplay and undoes them, and watches
    /// the keyboard device for presses that never reach Rewired.
    ///
    /// Everything is wrapped in error isolation: a failure in one check can never
    /// block the rest, and a repeating exception is logged at most once every
    /// 30 seconds per check.
    /// </summary>
    internal static partial class Guard
    {
        /// <summary>
        /// Reads Plugin.Logger on every use, so it only logs once Plugin.Load has assigned that
        /// field.
        /// </summary>
        private static ManualLogSource Log => Plugin.Logger;

        // Messages are shown in Portuguese when the UI culture is Portuguese,
        // otherwise in English.
        private static readonly bool Portuguese = CultureInfo.CurrentUICulture
            .TwoLetterISOLanguageName == "pt";

        // ------------------------------------------------------------ state

        private static Hotkey hotkey;
        /// <summary>
        /// Last frame's full-chord state; comparing against it makes a held chord fire the repair
        /// only on the frame it first becomes pressed.
        /// </summary>
        private static bool hotkeyWasDown;
        /// <summary>
        /// Last frame's main-key state, used only so the incomplete-modifier message is logged once
        /// per key press rather than every frame.
        /// </summary>
        private static bool hotkeyKeyWasDown;
        /// <summary>
        /// Time of the last fired hotkey; starting at -999 keeps the first press of a session from
        /// counting as a second press within 4 seconds.
        /// </summary>
        private static float lastHotkeyAt = -999f;

        /// <summary>
        /// Pointer of the VirtualKeyboardController last logged as having forceSteamInput on; the
        /// flag is still cleared every frame it is found on, but the log line repeats only when the
        /// instance differs.
        /// </summary>
        private static nint forceFlagClearedOn = IntPtr.Zero;

        /// <summary>
        /// Counts Steam keyboard repairs this session; only the first one shows an on-screen notice
        /// unless the repair is forced.
        /// </summary>
        private static int steamLockCount;
        /// <summary>
        /// Ensures the Steam/Deck diagnostics line is written at most once per session.
        /// </summary>
        private static bool steamCauseLogged;

        /// <summary>
        /// Each float field ending in Since holds the unscaled time its stuck condition was first
        /// seen, or -1 while the condition is absent; its check acts once now minus that time
        /// reaches its threshold.
        /// </summary>
        private static float steamLockSince = -1f;
        private static float staleSince = -1f;
        /// <summary>
        /// Frames seen in a row with the stale selection; FixStaleTextField requires both 10 frames
        /// and 0.3 seconds, so one long frame alone cannot trigger it.
        /// </summary>
        private static int staleFrames;
        private static float textFlagSince = -1f;
        private static float enableInputOffSince = -1f;
        private static float popupStillSince = -1f;
        /// <summary>
        /// Popup appearProgress sampled on the previous LateUpdate; NaN means no sample yet, which
        /// makes the first sample start the timer instead of finishing the popup.
        /// </summary>
        private static float popupLastProgress = float.NaN;
        private static float remapOrphanSince = -1f;
        /// <summary>
        /// Next time the Rewired check may run; starting at 0 lets the first LateUpdate run it.
        /// </summary>
        private static float nextRewiredCheck;

        // Reusable buffer for Rewired's map queries (no per-frame allocation).
        private static readonly Il2CppSystem.Collections.Generic.List<ControllerMap> keyboardMaps =
            new Il2CppSystem.Collections.Generic.List<ControllerMap>();
        /// <summary>
        /// These buffers are refilled per category by EnableMaps (and the keyboard one by
        /// Snapshot), each caller clearing before every fill, so their contents are only meaningful
        /// right after a query.
        /// </summary>
        private static readonly Il2CppSystem.Collections.Generic.List<ControllerMap> mouseMaps =
            new Il2CppSystem.Collections.Generic.List<ControllerMap>();

        // Watchdog watch list: physical Windows key -> KeyCode Rewired must see.
        private static readonly int[] WatchVk = { 0x57, 0x41, 0x53, 0x44, 0x20, 0x1B, 0x45, 0x09, 0x51, 0x46, 0x43, 0x4D, 0x52 };
        /// <summary>
        /// Parallel to WatchVk: index i pairs an OS key code with the KeyCode queried on Rewired's
        /// keyboard, so both arrays must keep the same length and order; the per-key arrays below
        /// are sized from WatchVk.
        /// </summary>
        private static readonly KeyCode[] WatchKc = { KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D, KeyCode.Space, KeyCode.Escape,
            KeyCode.E, KeyCode.Tab, KeyCode.Q, KeyCode.F, KeyCode.C, KeyCode.M, KeyCode.R };
        /// <summary>
        /// Whether the OS reported each watched key down on the previous frame; rising and falling
        /// edges against it mark press start and release.
        /// </summary>
        private static readonly bool[] osWasDown = new bool[WatchVk.Length];
        /// <summary>
        /// Set at press start and OR-ed on every later frame of the press, so a single frame in
        /// which Rewired sees the key marks the whole press as seen.
        /// </summary>
        private static readonly bool[] rewiredSawPress = new bool[WatchVk.Length];
        /// <summary>
        /// Accumulated like rewiredSawPress, but only used in the watchdog's log text.
        /// </summary>
        private static readonly bool[] unitySawPress = new bool[WatchVk.Length];
        /// <summary>
        /// Marks a press as already judged, so a press evaluated after one second is not judged
        /// again on release.
        /// </summary>
        private static readonly bool[] pressCounted = new bool[WatchVk.Length];
        /// <summary>
        /// Unscaled time each watched key's current press began, used for the one-second and
        /// 0.1-second tests.
        /// </summary>
        private static readonly float[] pressStart = new float[WatchVk.Length];
        /// <summary>
        /// Presses in a row that the OS saw but Rewired did not; reset by a seen press that is
        /// released, by a gap of more than 15 seconds between misses, and by every keyboard reset.
        /// </summary>
        private static int missedPresses;
        /// <summary>
        /// Time of the last missed press; also read by EmergencyRepair, which treats the keyboard
        /// as dead for 60 seconds after a miss.
        /// </summary>
        private static float lastMissAt = -999f;
        /// <summary>
        /// Turns false for the rest of the session the first time Input.GetKey throws, after which
        /// Unity is reported as not seeing keys.
        /// </summary>
        private static bool unityInputUsable = true;
        /// <summary>
        /// Time of the last keyboard reset; the automatic reset waits 20 seconds after it, and -999
        /// lets the first one happen at any time.
        /// </summary>
        private static float lastHardReset = -999f;
        // Set when a keyboard reset of ours turned native keyboard support off, so FixRewired leaves
        // it off until it is on again.
        private static bool resetTurnedNativeKeyboardOff;

        /// <summary>
        /// Update calls to wait before RefreshAfterReset runs; -1 means no refresh is pending.
        /// </summary>
        private static int refreshAfterResetFrames = -1;

        /// <summary>
        /// Unscaled time the current escape press started, read against EscapeHoldSeconds.
        /// </summary>
        private static float escDownSince = -1f;
        private static bool escWasDown;
        /// <summary>
        /// Set once the hold has triggered a repair, so one continuous hold repairs only once; a
        /// new press clears it.
        /// </summary>
        private static bool escHoldFired;
        /// <summary>
        /// Time of the last blocked-escape diagnostic, limiting that log to one every 2 seconds.
        /// </summary>
        private static float lastEscLog = -999f;

        /// <summary>
        /// Text of the current notice; Notify replaces it, so only the newest notice is ever shown.
        /// </summary>
        private static string message;
        private static float messageUntil;
        /// <summary>
        /// Built lazily inside OnGUI from GUI.skin.label and then reused for every frame.
        /// </summary>
        private static GUIStyle messageStyle;
        /// <summary>
        /// Cleared after the first IMGUI failure, which switches notices off for the session.
        /// </summary>
        private static bool guiUsable = true;

        // Per-check throttle for error logging.
        private static readonly Dictionary<string, float> errorThrottle = new Dictionary<string, float>();

        /// <summary>
        /// Parses the hotkey text once; a later change to the config value is not picked up unless
        /// Init runs again.
        /// </summary>
        public static void Init()
        {
            hotkey = Hotkey.Parse(Plugin.EmergencyHotkey.Value);
        }

        // ------------------------------------------------------------ frame ticks

        public static void Update()
        {
            // Unscaled time keeps every hold and stuck timer running while the game's time scale
            // is zero, such as on a paused menu.
            float now = Time.unscaledTime;

            // Called every frame, but LogStartupOnce returns at once after its first successful
            // run or while Rewired is not ready.
            Safe("startup", LogStartupOnce);
            // Each check is passed its own Safe key, so a throwing check is throttled separately
            // and the later checks in this method still run.
            Safe("hotkey", () => CheckHotkey(now));

            // The config value is read every frame, so switching the watchdog off takes effect on
            // the next frame.
            if (Plugin.WatchKeyboardDevice.Value)
            {
                Safe("watchdog", () => WatchKeyboard(now));
            }

            Safe("esc", () => WatchEscape(now));

            // Only entered while HardResetKeyboard has scheduled a refresh; RefreshAfterReset sets
            // the counter back to -1 when done.
            if (refreshAfterResetFrames >= 0)
            {
                Safe("refresh", RefreshAfterReset);
            }
        }

        public static void LateUpdate()
        {
            // One timestamp for the whole frame keeps all checks in this pass on the same clock.
            float now = Time.unscaledTime;

            // Each repair is skipped entirely while its config entry is false, so its stuck timer
            // is neither started nor reset.
            if (Plugin.PreventSteamKeyboardLock.Value) Safe("steamflag", PreventSteamKeyboardLock);
            if (Plugin.FixSteamKeyboardLock.Value) Safe("steamkb", () => FixSteamKeyboardLock(now, false));
            if (Plugin.FixStaleTextField.Value) Safe("textfield", () => FixStaleTextField(now, false));
            if (Plugin.FixTextInputFlag.Value) Safe("textflag", () => FixTextInputFlag(now, false));
            if (Plugin.FixGameGates.Value) Safe("gates", () => FixGameGates(now, false));

            // Throttled to one run every half second; for example a run at 10.2 sets the next to
            // 10.7, and frames in between skip it.
            if (Plugin.FixRewiredState.Value && now >= nextRewiredCheck)
            {
                nextRewiredCheck = now + 0.5f;
                Safe("rewired", () => FixRewired(false));
            }
        }

        public static void OnGUI()
        {
            // Draws nothing without a message, after messageUntil has passed, or once IMGUI has
            // failed.
            if (!guiUsable || message == null || Time.unscaledTime > messageUntil) return;

            try
            {
                if (messageStyle == null)
                {
                    messageStyle = new GUIStyle(GUI.skin.label)
                    {
                        fontSize = 18,
                        wordWrap = true,
                    };
                }

                // The box is at most 760 px wide with at least 20 px margin; on a 1280-wide screen
                // it is 760 wide at x=260, on a 700-wide screen 660 wide at x=20.
                float width = Mathf.Min(760f, Screen.width - 40f);
                Rect rect = new Rect((Screen.width - width) / 2f, 30f, width, 64f);
                GUI.Box(rect, "");
                GUI.Box(rect, "");
                // The label is inset 12 px horizontally and 8 px vertically inside the 64 px box,
                // and word wrap keeps long notices within it.
                GUI.Label(new Rect(rect.x + 12f, rect.y + 8f, rect.width - 24f, rect.height - 16f), message, messageStyle);
            }
            catch (Exception ex)
            {
                // If IMGUI is unavailable, turn messages off and warn once
                // instead of failing every frame of the session.
                guiUsable = false;
                // Logged once because guiUsable is now false and the early return skips every
                // later call.
                Log.LogWarning($"On-screen messages disabled (IMGUI unavailable): {ex.Message}");
            }
        }

        // ---------------------------------------------------------- steam keyboard

        // VirtualKeyboardController.forceSteamInput makes text fields launch Steam's
        // floating keyboard, during which the game keeps InputController.enableInput
        // false. This keeps the flag off.
        private static void PreventSteamKeyboardLock()
        {
            // Runs every LateUpdate while enabled, so the flag is turned off again each time the
            // game sets it.
            VirtualKeyboardController vk = VirtualKeyboardController.Instance;
            if (vk == null || !vk.forceSteamInput) return;

            vk.forceSteamInput = false;
            // The flag is already cleared above; this only suppresses a repeated log for the same
            // controller instance.
            if (vk.Pointer == forceFlagClearedOn) return;
            forceFlagClearedOn = vk.Pointer;
            Log.LogInfo("[Fix] VirtualKeyboardController.forceSteamInput was enabled. " +
                "Turned it off so text fields no longer open Steam's floating keyboard and " +
                "disable input on PC (a real Steam Deck still gets it).");
        }

        /// <summary>
        /// Acts only while input is disabled and the Steam keyboard is marked launched; in any
        /// other state the timer resets, so a lock must be continuous to be repaired.
        /// </summary>
        private static void FixSteamKeyboardLock(float now, bool force)
        {
            InputController ic = InputController.Instance;
            VirtualKeyboardController vk = VirtualKeyboardController.Instance;
            if (ic == null || vk == null || ic.enableInput || !vk.steamKeyboardLaunched)
            {
                steamLockSince = -1f;
                return;
            }

            // The first frame of a lock starts the timer and writes the one-time cause
            // diagnostics.
            if (steamLockSince < 0f)
            {
                steamLockSince = now;
                LogSteamKeyboardCauseOnce(vk);
            }

            // Under Proton/Wine the keyboard is given much longer to close by itself.
            float need = Native.IsWine ? 60f : 0.25f;
            // Forced calls skip the wait; otherwise, for example, a lock seen at 5.0 outside Wine
            // is repaired on the first LateUpdate at or after 5.25.
            if (!force && now - steamLockSince < need) return;

            // Clear the launched flag and give input back.
            vk.steamKeyboardLaunched = false;
            ic.enableInput = true;

            // Only an active popup is touched; with no popup this step is skipped.
            PopupMessageController popup = PopupMessageController.Instance;
            if (popup != null && popup.active)
            {
                // Reselect the open popup's default button.
                popup.SelectDefault();
            }

            // The timer is cleared so a later lock waits its full time again.
            steamLockSince = -1f;
            ++steamLockCount;
            Log.LogInfo($"[Fix] The game disabled input waiting for Steam's floating keyboard to close. " +
                $"Input re-enabled (occurrence {steamLockCount} this session).");

            // Later automatic repairs only log, so a lock that recurs often does not keep covering
            // the screen.
            if (steamLockCount == 1 || force)
            {
                Notify(T("Input destravado: o jogo esperava o teclado da Steam (Steam Deck).",
                         "Input unlocked: the game was waiting for Steam's floating keyboard (Steam Deck)."));
            }
        }

        /// <summary>
        /// Runs at most once per session; each Steam query has its own try, so one failing query
        /// still leaves the other value and the Wine flag in the log.
        /// </summary>
        private static void LogSteamKeyboardCauseOnce(VirtualKeyboardController vk)
        {
            if (steamCauseLogged) return;
            steamCauseLogged = true;
            string deck;
            string bigPicture;
            try { deck = SteamUtils.IsSteamRunningOnSteamDeck().ToString(); }
            catch (Exception ex) { deck = "<error: " + ex.GetType().Name + ">"; }
            try { bigPicture = SteamUtils.IsSteamInBigPictureMode().ToString(); }
            catch (Exception ex) { bigPicture = "<error: " + ex.GetType().Name + ">"; }

            Log.LogWarning($"[Diagnostics] Steam keyboard lock cause: forceSteamInput={vk.forceSteamInput}, " +
                $"SteamUtils.IsSteamRunningOnSteamDeck={deck}, IsSteamInBigPictureMode={bigPicture}, " +
                $"Proton/Wine={Native.IsWine}.");
        }

        // -------------------------- stuck text field (TMP_InputField focused without focus)

        // In keyboard/mouse mode a TMP_InputField can stay selected in the EventSystem
        // without actually having focus. The game then treats it as open for typing and
        // drops every key. Clearing that dead selection restores input.
        private static void FixStaleTextField(float now, bool force)
        {
            // Automatic runs act only in keyboard/mouse mode; a forced run checks the selection in
            // any mode.
            InputController ic = InputController.Instance;
            if (ic == null || (!ic.mouseInputMode && !force))
            {
                staleSince = -1f;
                return;
            }

            EventSystem es = EventSystem.current;
            if (es == null)
            {
                staleSince = -1f;
                return;
            }

            // Each early exit below resets the timer, so the selection must stay stale on
            // consecutive LateUpdates to count.
            GameObject selected = es.currentSelectedGameObject;
            if (selected == null)
            {
                staleSince = -1f;
                return;
            }

            TMP_InputField field = selected.GetComponent<TMP_InputField>();
            if (field == null)
            {
                staleSince = -1f;
                return;
            }

            // A field that is hidden or disabled counts as stale even if it reports focus.
            bool active = selected.activeInHierarchy && field.enabled;
            // A healthy field (visible, enabled, focused) is left alone unless forced, and its
            // timer resets.
            if (active && field.isFocused && !force)
            {
                staleSince = -1f;
                return;
            }

            // The first stale frame starts both the time and frame counters.
            if (staleSince < 0f)
            {
                staleSince = now;
                staleFrames = 0;
            }
            ++staleFrames;

            // An inactive field is cleared at once; otherwise both limits must hold, e.g. at 60
            // fps it clears near 0.3 s and at 20 fps on the tenth frame, about 0.45 s.
            if (force || !active || (staleFrames >= 10 && now - staleSince >= 0.3f))
            {
                Log.LogInfo($"[Fix] Text field '{PathOf(selected)}' was selected without focus " +
                    $"(active={active}, focused={field.isFocused}); the game was dropping every key. " +
                    $"Selection cleared.");
                // Clearing the EventSystem selection leaves no selected field, so the game's
                // typing check no longer matches.
                es.SetSelectedGameObject(null);
                staleSince = -1f;
                Notify(T("Input destravado: campo de texto preso foi liberado.",
                         "Input unlocked: a stuck text field was released."));
            }
        }

        // A real, focused text field: the only place the game itself drops input on purpose.
        private static bool IsTypingInTextField()
        {
            // Each early false means no real typing is in progress; only a visible, enabled and
            // focused TMP_InputField returns true.
            EventSystem es = EventSystem.current;
            if (es == null) return false;
            GameObject selected = es.currentSelectedGameObject;
            if (selected == null || !selected.activeInHierarchy) return false;
            TMP_InputField field = selected.GetComponent<TMP_InputField>();
            return field != null && field.enabled && field.isFocused;
        }

        // InterfaceController.playerTextInputActive blocks interactions. When it is left
        // on with no text field focused and no popup, desktop, locked interaction or main
        // menu open, it is turned off after a second.
        private static void FixTextInputFlag(float now, bool force)
        {
            // Each exit below resets the one-second timer, so the flag must stay unjustified on
            // consecutive LateUpdates.
            InterfaceController ifc = InterfaceController.Instance;
            if (ifc == null || !ifc.playerTextInputActive)
            {
                textFlagSince = -1f;
                return;
            }

            // Checked before the force test, so even the emergency repair leaves the flag on while
            // a field truly has focus.
            if (IsTypingInTextField())
            {
                textFlagSince = -1f;
                return;
            }

            // A forced run treats every menu as closed, which turns the flag off at once even with
            // a popup, desktop or main menu up.
            bool menuOpen = !force &&
                   ((PopupMessageController.Instance != null && PopupMessageController.Instance.active)
                    || ifc.desktopMode
                    || (InteractionController.Instance != null && InteractionController.Instance.lockedInInteraction != null)
                    || (MainMenuController.Instance != null && MainMenuController.Instance.mainMenuActive));

            if (menuOpen)
            {
                textFlagSince = -1f;
                return;
            }

            // Started only on frames where nothing justifies the flag; e.g. first seen at 12.0, it
            // is turned off at the first LateUpdate at or after 13.0.
            if (textFlagSince < 0f) textFlagSince = now;
            if (force || now - textFlagSince >= 1f)
            {
                Log.LogInfo("[Fix] InterfaceController.playerTextInputActive was stuck on with no text field open " +
                    "(it blocks interactions). Turned off.");
                ifc.playerTextInputActive = false;
                textFlagSince = -1f;
                Notify(T("Input destravado: modo de digitação preso foi desligado.",
                         "Input unlocked: stuck typing mode was turned off."));
            }
        }

        // ---------------------------------------------------- game gates (controls)

        // Flags and timers that, when stuck, make the game ignore player input.
        private static void FixGameGates(float now, bool force)
        {
            // Without an InputController none of the gates below are checked, including the popup
            // and remapper ones.
            InputController ic = InputController.Instance;
            if (ic == null) return;

            VirtualKeyboardController vk = VirtualKeyboardController.Instance;
            // An open Steam keyboard is left to FixSteamKeyboardLock in automatic runs, so that
            // wait is not cut short here.
            bool steamKeyboardUp = vk != null && vk.steamKeyboardLaunched;

            // -- InputController.enableInput left off while no Steam keyboard is open
            // (or regardless of the Steam keyboard when forced).
            if (!ic.enableInput && (!steamKeyboardUp || force))
            {
                // enableInput off with no Steam keyboard for 1.5 seconds is re-enabled; a forced
                // run does it at once.
                if (enableInputOffSince < 0f) enableInputOffSince = now;
                if (force || now - enableInputOffSince >= 1.5f)
                {
                    Log.LogInfo($"[Fix] InputController.enableInput was false (Steam keyboard open={steamKeyboardUp}). Re-enabled.");
                    ic.enableInput = true;
                    // Also drops the launched flag, which matters mainly when forced while the
                    // Steam keyboard is marked open.
                    if (vk != null) vk.steamKeyboardLaunched = false;
                    enableInputOffSince = -1f;
                    Notify(T("Input destravado: InputController reativado.",
                             "Input unlocked: InputController re-enabled."));
                }
            }
            else
            {
                enableInputOffSince = -1f;
            }

            // -- InteractionController input cooldown: a value above one second is
            // reset right away; when forced, any remaining cooldown is cleared.
            InteractionController interaction = InteractionController.Instance;
            // For example, a cooldown of 1.4 is cleared on the next LateUpdate, while 0.6 is left
            // to run out unless the repair is forced.
            if (interaction != null && (interaction.inputCooldown > 1f || (force && interaction.inputCooldown > 0f)))
            {
                Log.LogInfo($"[Fix] InteractionController.inputCooldown was {interaction.inputCooldown:0.00}. Reset to 0.");
                interaction.inputCooldown = 0f;
            }

            // -- popup animation that stopped progressing for three seconds gets finished
            PopupMessageController pop = PopupMessageController.Instance;
            if (pop != null)
            {
                float progress = pop.appearProgress;
                // Stuck means an active popup not fully shown or an inactive one not fully hidden;
                // a popup at its end value resets the timer.
                bool stuck = pop.active ? progress < 1f : (progress > 0f);
                if (!stuck)
                {
                    popupStillSince = -1f;
                }
                // A popup that freezes at the value it had before it got stuck starts the timer too.
                else if (float.IsNaN(popupLastProgress) || Mathf.Abs(progress - popupLastProgress) > 0.0001f
                         || (popupStillSince < 0f && !force))
                {
                    popupStillSince = now;
                }
                else if (force || now - popupStillSince >= 3f)
                {
                    Log.LogInfo($"[Fix] Popup animation frozen (active={pop.active}, appearProgress={progress:0.000}). Finished it.");
                    // Jumps the animation to its end state: fully shown for an active popup, fully
                    // hidden otherwise.
                    pop.appearProgress = pop.active ? 1f : 0f;
                    popupStillSince = -1f;
                    Notify(T("Input destravado: popup congelado foi finalizado.",
                             "Input unlocked: a frozen popup was finished."));
                }

                // Stored after any fix, so the next frame compares against the finished value and
                // does not restart the timer.
                popupLastProgress = pop.appearProgress;
            }

            // -- key remapper still listening while the controls screen is gone
            SimpleControlRemappingSOD remap = SimpleControlRemappingSOD.Instance;
            // An automatic run needs the remapper's GameObject to be inactive; a forced run stops
            // any remapper that is listening.
            if (remap != null && remap.listeningForRemap
                && (force || !remap.gameObject.activeInHierarchy))
            {
                if (remapOrphanSince < 0f) remapOrphanSince = now;
                if (force || now - remapOrphanSince >= 1f)
                {
                    Log.LogInfo("[Fix] Key remapper was still listening without the controls screen open. Stopped.");
                    remap.StopMapping(true);
                    remapOrphanSince = -1f;
                }
            }
            else
            {
                remapOrphanSince = -1f;
            }
        }

        // --------------------------------------------------- keyboard watchdog

        // Compares what the OS reports for a few watched keys with what Rewired (and,
        // for diagnostics, Unity Input) sees. Presses the OS saw but Rewired never
        // reported mean Rewired's keyboard device stopped receiving input.
        private static void WatchKeyboard(float now)
        {
            // While Rewired is not ready the watchdog does nothing, leaving osWasDown as it was.
            if (!ReInput.isReady) return;

            // Both Unity focus and OS foreground are required; otherwise presses meant for another
            // window would count as missed.
            bool hasFocus = Application.isFocused && Native.IsGameForeground();
            Keyboard kb = hasFocus ? ReInput.controllers.Keyboard : null;
            if (kb == null)
            {
                // Forgetting all OS states on focus loss means a key already held on return starts
                // a fresh press, and releases outside the game are never judged.
                for (int i = 0; i < WatchVk.Length; i++) osWasDown[i] = false;
                return;
            }

            for (int i = 0; i < WatchVk.Length; i++)
            {
                // The same index is read from the OS, Rewired and Unity in this frame, so the
                // three layers are compared for one moment.
                bool osDown = Native.IsDown(WatchVk[i]);
                bool rewiredDown = kb.GetKey(WatchKc[i]);
                bool unityDown = UnityKey(WatchKc[i]);

                // A rising OS edge starts a new press and seeds what each layer saw on that first
                // frame.
                if (osDown && !osWasDown[i])
                {
                    pressStart[i] = now;
                    rewiredSawPress[i] = rewiredDown;
                    unitySawPress[i] = unityDown;
                    pressCounted[i] = false;
                }
                else if (osDown)
                {
                    // Accumulate what each layer saw during the press.
                    rewiredSawPress[i] |= rewiredDown;
                    unitySawPress[i] |= unityDown;
                }

                // A press is judged on release or once held for one second, whichever comes first,
                // and only once.
                bool released = !osDown && osWasDown[i];
                bool waited = osDown && now - pressStart[i] >= 1f;
                if ((released || waited) && !pressCounted[i])
                {
                    float held = now - pressStart[i];
                    // A seen press resets the streak only when released; a seen key still held
                    // after one second stays unjudged so its release is still handled.
                    if (rewiredSawPress[i])
                    {
                        // Rewired saw this press: the device is alive.
                        if (released) { missedPresses = 0; pressCounted[i] = true; }
                    }
                    else if (held >= 0.1f)
                    {
                        pressCounted[i] = true;
                        // Misses more than 15 seconds apart do not chain; misses at 10 s and 30 s
                        // each give a streak of one.
                        if (now - lastMissAt > 15f) missedPresses = 0;
                        ++missedPresses;
                        lastMissAt = now;
                        Log.LogWarning($"[Watchdog] Key {WatchKc[i]} held for {held:0.00}s: Windows saw it, " +
                            $"Unity {(unitySawPress[i] ? "saw it" : "did NOT see it")}, " +
                            $"Rewired did NOT see it ({missedPresses} in a row).");

                        // The notice fires exactly when the streak reaches two, once per streak.
                        if (missedPresses == 2)
                        {
                            Log.LogWarning("[Watchdog] Rewired stopped receiving the keyboard.\n" + Snapshot());
                            Notify(T("Teclado perdido pelo jogo. Segure ESC ou aperte " + hotkey.Text + " para reparar.",
                                     "The game lost the keyboard. Hold ESC or press " + hotkey.Text + " to repair."), 8f);
                        }
                    }
                }

                // Stored last so the edge tests above compare this frame with the previous one.
                osWasDown[i] = osDown;
            }

            // From the third miss on, this is checked every frame, so a reset blocked by the
            // 20-second spacing happens on the first frame the spacing allows; the reset zeroes
            // the streak.
            if (missedPresses >= 3 && Plugin.AutoResetDeadKeyboard.Value && now - lastHardReset > 20f)
            {
                HardResetKeyboard("automatic: 3 presses in a row ignored by Rewired");
            }
        }

        /// <summary>
        /// Used only for the watchdog's diagnostics; any exception disables it rather than failing
        /// the watchdog each frame.
        /// </summary>
        private static bool UnityKey(KeyCode key)
        {
            if (!unityInputUsable) return false;
            try { return Input.GetKey(key); }
            catch { unityInputUsable = false; return false; }
        }

        private static void HardResetKeyboard(string reason)
        {
            // Recorded first so the automatic trigger cannot fire again for 20 seconds even if the
            // steps below throw.
            lastHardReset = Time.unscaledTime;
            missedPresses = 0;

            ReInput.ConfigHelper config = ReInput.configuration;
            bool native = config.nativeKeyboardSupport;
            Log.LogWarning($"[Fix] Reinitializing Rewired ({reason}). nativeKeyboardSupport={native}.");

            // With native keyboard support on, turn it off so Rewired falls back to
            // Unity's keyboard input; otherwise reset Rewired entirely.
            if (native)
            {
                // Tells FixRewired this switch-off was ours, so its half-second check does not
                // turn native support back on.
                resetTurnedNativeKeyboardOff = true;
                config.nativeKeyboardSupport = false;
            }
            else
            {
                ReInput.Reset();
            }

            // RefreshAfterReset skips two Update calls and runs on the third, after Rewired has
            // had time to rebuild its objects.
            refreshAfterResetFrames = 2; // refresh player references a couple of frames later
            Notify(T("Teclado do Rewired reinicializado.",
                     "Rewired keyboard reinitialized."), 5f);
        }

        // After a reset, reload saved controls and point the game's controllers at the
        // current Rewired player once Rewired is ready again.
        private static void RefreshAfterReset()
        {
            // Post-decrement: with the counter at 2 it skips and leaves 1, then skips and leaves
            // 0, then falls through with the counter at -1.
            if (refreshAfterResetFrames-- > 0) return;
            // Setting 1 below makes the next attempt come two Update calls later, repeating until
            // Rewired is ready.
            if (!ReInput.isReady)
            {
                // Not ready yet: try again next frame.
                refreshAfterResetFrames = 1;
                return;
            }
            // Cleared before the work below, so an exception there ends the refresh instead of
            // retrying it every frame.
            refreshAfterResetFrames = -1;

            // Without a player 0 the refresh is dropped, and FixRewired's periodic check covers
            // the rest later.
            Rewired.Player player = ReInput.players.GetPlayer(0);
            if (player == null) return;

            // A missing user data store is skipped, and a failed load is only logged so the player
            // references below are still updated.
            try { ReInput.userDataStore?.Load(); }
            catch (Exception ex) { Log.LogWarning($"Failed to reload saved controls: {ex.Message}"); }
            InputController ic = InputController.Instance;
            // Each game controller holding a player reference is pointed at the new player 0,
            // because a reset leaves them holding an old object.
            if (ic != null) ic.player = player;
            VirtualKeyboardController vk = VirtualKeyboardController.Instance;
            if (vk != null) vk._player = player;
            ControlDetectController detect = ControlDetectController.Instance;
            if (detect != null) detect.player = player;
            player.controllers.hasKeyboard = true;
            player.controllers.hasMouse = true;

            // Runs the normal Rewired repair so maps and native keyboard state are corrected in
            // the same frame.
            FixRewired(false);
            Log.LogInfo("[Fix] Rewired Player references updated and saved controls reloaded.\n" + Snapshot());
        }

        // Keeps Rewired's side of keyboard and mouse: player 0 holding both with their maps
        // enabled, the game reading the current player 0, and native keyboard support on.
        private static void FixRewired(bool force)
        {
            // Nothing is changed while Rewired is not ready or has no player 0.
            if (!ReInput.isReady) return;
            Rewired.Player player = ReInput.players.GetPlayer(0);
            if (player == null) return;

            // Both devices are reassigned together even if only one was lost.
            if (!player.controllers.hasKeyboard || !player.controllers.hasMouse)
            {
                Log.LogInfo($"[Fix] Rewired player 0 had lost its devices (hasKeyboard={player.controllers.hasKeyboard}, " +
                    $"hasMouse={player.controllers.hasMouse}). Keyboard and mouse assigned again.");
                player.controllers.hasKeyboard = true;
                player.controllers.hasMouse = true;
            }

            // Keyboard and mouse maps each use their own buffer, so the two scans do not overwrite
            // each other.
            EnableMaps(player, ControllerType.Keyboard, keyboardMaps, force);
            EnableMaps(player, ControllerType.Mouse, mouseMaps, force);

            // A null or stale player (an old Player object after a Rewired reset) reads no input.
            InputController ic = InputController.Instance;
            // Comparing Pointer checks for the same underlying IL2CPP object rather than the same
            // managed wrapper.
            if (ic != null && (ic.player == null || ic.player.Pointer != player.Pointer))
            {
                Log.LogInfo($"[Fix] InputController.player was {(ic.player == null ? "null" : "a stale Rewired Player")}. " +
                    "Pointed it at Rewired's current player 0.");
                ic.player = player;
            }

            // HardResetKeyboard turns it off on purpose, which stands until it is turned on again;
            // only an accidental switch-off is undone.
            ReInput.ConfigHelper config = ReInput.configuration;
            // Seeing native support on clears the reset marker, so a later accidental switch-off
            // is undone again.
            if (config.nativeKeyboardSupport)
            {
                resetTurnedNativeKeyboardOff = false;
            }
            else if (!resetTurnedNativeKeyboardOff)
            {
                Log.LogInfo("[Fix] Rewired nativeKeyboardSupport was off, which leaves the keyboard dead. Turned it back on.");
                config.nativeKeyboardSupport = true;
            }
        }

        /// <summary>
        /// Scans categories 0 through 31 in layout 0 like Snapshot. Maps of one kind are
        /// re-enabled when none of them is on; when forced, every disabled one is.
        /// </summary>
        private static void EnableMaps(Rewired.Player player, ControllerType type,
            Il2CppSystem.Collections.Generic.List<ControllerMap> buffer, bool force)
        {
            // Results are copied out because the shared buffer is cleared for every category.
            List<ControllerMap> maps = new List<ControllerMap>();
            for (int category = 0; category < 32; ++category)
            {
                buffer.Clear();
                player.controllers.maps.GetMapsInCategory(type, 0, category, buffer);
                for (int i = 0; i < buffer.Count; ++i) maps.Add(buffer[i]);
            }
            // When not forced and any map of this type is on, individually disabled maps are left
            // as they are.
            if (!force && maps.Exists(m => m.enabled)) return;

            int enabled = 0;
            foreach (ControllerMap map in maps)
            {
                if (map.enabled) continue;
                map.enabled = true;
                ++enabled;
            }
            // The log appears only when something changed; a forced run with every map already on
            // logs nothing.
            if (enabled > 0) Log.LogInfo($"[Fix] {enabled} disabled Rewired {type} map(s) of player 0 re-enabled.");
        }

        private static void WatchEscape(float now)
        {
            // The key only counts while the game window is in the foreground, so a hold in another
            // window never triggers a repair.
            bool osDown = Native.IsDown(0x1B) && Native.IsGameForeground();
            bool newPress = osDown && !escWasDown;
            // Updated on every call, including when osDown is false, so a release is noticed
            // before the next press.
            escWasDown = osDown;

            if (newPress)
            {
                escDownSince = now;
                escHoldFired = false;
            }

            // Read on every call, so a changed setting applies to the next frame; zero or a
            // negative value disables the hold repair.
            float hold = Plugin.EscapeHoldSeconds.Value;
            // For example with a 3-second setting, a press at 20.0 repairs on the first Update at
            // or after 23.0, then nothing more until the key is released and pressed again.
            if (osDown && !escHoldFired && hold > 0f && now - escDownSince >= hold)
            {
                escHoldFired = true;
                EmergencyRepair($"ESC held for {hold:0.#}s", false);
            }

            // Checked only on a new press, at most once every 2 seconds, and logged only when some
            // gate is found.
            if (newPress && Plugin.LogBlockedEscape.Value && now - lastEscLog >= 2f)
            {
                List<string> reasons = ActiveGates();
                if (reasons.Count > 0)
                {
                    lastEscLog = now;
                    Log.LogWarning("[Diagnostics] ESC pressed, but the game will drop it because of: " +
                        string.Join("; ", reasons) + "\n" + Snapshot());
                }
            }
        }

        /// <summary>
        /// Lists every gate that would drop input right now, more broadly than the repairs: any
        /// positive cooldown counts; returns an empty list without an InputController.
        /// </summary>
        private static List<string> ActiveGates()
        {
            List<string> reasons = new List<string>();
            InputController ic = InputController.Instance;
            if (ic == null) return reasons;

            if (!ic.enableInput)
            {
                VirtualKeyboardController vk = VirtualKeyboardController.Instance;
                reasons.Add(vk != null && vk.steamKeyboardLaunched
                    ? "InputController.enableInput=false (waiting for Steam's floating keyboard)"
                    : "InputController.enableInput=false");
            }

            if (!ReInput.isReady) reasons.Add("Rewired not ready");

            PopupMessageController popup = PopupMessageController.Instance;
            if (popup != null)
            {
                // Same stuck-animation test as FixGameGates, but reported at once without its
                // 3-second wait.
                if ((popup.active && popup.appearProgress < 1f) || (!popup.active && popup.appearProgress > 0f))
                    reasons.Add($"popup animating (active={popup.active}, appearProgress={popup.appearProgress:0.000})");
            }

            InteractionController interaction = InteractionController.Instance;
            if (interaction != null && interaction.inputCooldown > 0f)
                reasons.Add($"inputCooldown={interaction.inputCooldown:0.000}");

            SimpleControlRemappingSOD remap = SimpleControlRemappingSOD.Instance;
            if (remap != null && remap.listeningForRemap) reasons.Add("key remapper listening");

            if (ic.player == null) reasons.Add("InputController.player=null");

            // Reports any selected input field in keyboard/mouse mode, focused or not, with its
            // focus state in the text.
            if (ic.mouseInputMode)
            {
                EventSystem es = EventSystem.current;
                GameObject selected = es != null ? es.currentSelectedGameObject : null;
                TMP_InputField field = selected != null ? selected.GetComponent<TMP_InputField>() : null;
                if (field != null) reasons.Add($"text field selected '{PathOf(selected)}' (focused={field.isFocused})");
            }

            return reasons;
        }

        // ---------------------------------------------------------- hotkey repair

        private static void CheckHotkey(float now)
        {
            // Forgetting both edge states outside the foreground makes a chord still held on
            // return fire again once.
            if (!Native.IsGameForeground())
            {
                hotkeyWasDown = hotkeyKeyWasDown = false;
                return;
            }

            bool keyDown = hotkey.KeyDown;
            bool pressed = hotkey.IsPressed();

            // Logs a main-key press made while some modifier is down but the full chord is not, to
            // show which modifiers were seen.
            if (keyDown && !hotkeyKeyWasDown && !pressed &&
                (Native.CtrlDown || Native.ShiftDown || Native.AltDown))
            {
                Log.LogInfo($"[Emergency] Main key of {hotkey.Text} detected, but modifiers incomplete: " +
                    $"ctrl={Native.CtrlDown}, shift={Native.ShiftDown}, alt={Native.AltDown}.");
            }
            hotkeyKeyWasDown = keyDown;

            // Fires only on the frame the full chord becomes pressed.
            bool fired = pressed && !hotkeyWasDown;
            hotkeyWasDown = pressed;
            if (!fired) return;

            // A second fire within 4 seconds also resets the keyboard; presses at 100.0 and 103.5
            // reset it, a press at 105.0 would not; each fire restarts the window.
            bool keyboardReset = now - lastHotkeyAt <= 4f;
            lastHotkeyAt = now;
            EmergencyRepair(hotkey.Text, keyboardReset);
        }

        /// <summary>
        /// Runs every repair in forced form; each step has its own Safe key, so a throwing step is
        /// throttled apart from its periodic twin and does not stop the rest.
        /// </summary>
        private static void EmergencyRepair(string source, bool forceKeyboardReset)
        {
            float now = Time.unscaledTime;
            Log.LogInfo($"[Emergency] {source}. State BEFORE repair:\n" + Snapshot());

            Safe("em-steamflag", PreventSteamKeyboardLock);
            Safe("em-steamkb", () => FixSteamKeyboardLock(now, true));
            Safe("em-textfield", () => FixStaleTextField(now, true));
            Safe("em-textflag", () => FixTextInputFlag(now, true));
            Safe("em-gates", () => FixGameGates(now, true));
            Safe("em-rewired", () => FixRewired(true));
            Safe("em-mode", ForceMouseModeWithoutJoysticks);
            Safe("em-vkb", CloseVirtualKeyboardInMouseMode);

            // The keyboard counts as dead when any press was missed within the last 60 seconds,
            // even a single one.
            bool keyboardDead = missedPresses > 0 && now - lastMissAt < 60f;
            if (keyboardDead || forceKeyboardReset)
            {
                // The log reason names which condition triggered the reset; a dead keyboard takes
                // precedence over the double press.
                Safe("em-reset", () => HardResetKeyboard(keyboardDead ? source + ": keyboard detected as dead" : source + " pressed twice"));
            }
            else
            {
                // Without a reset the notice points to the double press, which forces one.
                Notify(T("Reparo de input aplicado. Se o teclado continuar sem responder, aperte " + hotkey.Text + " duas vezes.",
                         "Input repair applied. If the keyboard still does not respond, press " + hotkey.Text + " twice."), 6f);
            }

            // The after-snapshot is taken in the same frame, so a reset's refresh is not reflected
            // yet.
            Log.LogInfo("[Emergency] State AFTER repair:\n" + Snapshot());
        }

        // Game left in controller mode with no controller connected: switch back
        // to keyboard/mouse.
        private static void ForceMouseModeWithoutJoysticks()
        {
            // Switches only when Rewired is ready and reports zero joysticks; any connected
            // joystick leaves controller mode as it is.
            InputController ic = InputController.Instance;
            if (ic == null || ic.mouseInputMode || !ReInput.isReady) return;
            if (ReInput.controllers.joystickCount > 0) return;

            Log.LogInfo("[Fix] Game was in controller mode with no controller connected. Switched back to keyboard/mouse.");
            ic.SetMouseInputMode(true, true);
        }

        // The on-screen (controller) keyboard open while in keyboard/mouse mode gets closed.
        private static void CloseVirtualKeyboardInMouseMode()
        {
            InputController ic = InputController.Instance;
            VirtualKeyboardController vk = VirtualKeyboardController.Instance;
            // Acts only in keyboard/mouse mode with the on-screen keyboard active.
            if (ic == null || vk == null || !ic.mouseInputMode || !vk.isActive) return;

            Log.LogInfo("[Fix] On-screen (controller) keyboard was open in keyboard/mouse mode. Closed.");
            vk.DeactivateVirtualKeyboard();
        }

        // ----------------------------------------------------------- diagnostics

        private static void LogStartupOnce()
        {
            // startupLogged is set only once Rewired is ready, so the config line waits until it
            // can be read and then appears once.
            if (startupLogged || !ReInput.isReady) return;
            startupLogged = true;

            ReInput.ConfigHelper config = ReInput.configuration;
            Log.LogInfo($"Rewired ready: nativeKeyboardSupport={config.nativeKeyboardSupport}, " +
                $"nativeMouseSupport={config.nativeMouseSupport}, " +
                $"ignoreInputWhenAppNotInFocus={config.ignoreInputWhenAppNotInFocus}, " +
                $"source={config.windowsStandalonePrimaryInputSource}, " +
                $"updateLoop={config.updateLoop}, joysticks={ReInput.controllers.joystickCount}");
        }

        // One consolidated snapshot of the input state, logged at the moment of
        // every intervention.
        private static string Snapshot()
        {
            // Builds one indented line per probe, returned as a multi-line string for the log.
            StringBuilder sb = new StringBuilder();
            // Each probe runs inside its own try, so one failing value prints an error name
            // instead of losing the snapshot; a null value prints "null".
            void Line(string name, Func<object> value)
            {
                string text;
                try { text = value()?.ToString() ?? "null"; }
                catch (Exception ex) { text = "<error: " + ex.GetType().Name + ">"; }
                sb.Append("    ").Append(name).Append(" = ").Append(text).Append('\n');
            }

            Line("window focused (Windows/Unity)", () => $"{Native.IsGameForeground()} / {Application.isFocused}");
            Line("InputController", () => InputController.Instance == null ? "null" :
                $"enableInput={InputController.Instance.enableInput}, mouseInputMode={InputController.Instance.mouseInputMode}, player={(InputController.Instance.player == null ? "null" : "ok")}");
            Line("UI selection", () =>
            {
                EventSystem es = EventSystem.current;
                if (es == null) return "no EventSystem";
                GameObject go = es.currentSelectedGameObject;
                if (go == null) return "none";
                TMP_InputField f = go.GetComponent<TMP_InputField>();
                return $"'{PathOf(go)}' active={go.activeInHierarchy}" + (f != null ? $" TMP_InputField focused={f.isFocused}" : "");
            });
            // Shares ActiveGates with the escape diagnostic, so both report the same gates.
            Line("active gates", () => { List<string> g = ActiveGates(); return g.Count == 0 ? "none" : string.Join("; ", g); });
            Line("InterfaceController", () => InterfaceController.Instance == null ? "null" : $"playerTextInputActive={InterfaceController.Instance.playerTextInputActive}, desktopMode={InterfaceController.Instance.desktopMode}");
            Line("SessionData.play", () => SessionData.Instance?.play);
            Line("MainMenuController.mainMenuActive", () => MainMenuController.Instance?.mainMenuActive);
            Line("CutSceneController.cutSceneActive", () => CutSceneController.Instance?.cutSceneActive);
            Line("Popup", () => PopupMessageController.Instance == null ? "null" :
                $"active={PopupMessageController.Instance.active}, appearProgress={PopupMessageController.Instance.appearProgress:0.000}");
            Line("InteractionController", () => InteractionController.Instance == null ? "null" :
                $"inputCooldown={InteractionController.Instance.inputCooldown:0.000}, lockedIn={InteractionController.Instance.lockedInInteraction != null}");
            Line("Player", () => Player.Instance == null ? "null" : $"transitionActive={Player.Instance.transitionActive}, " +
                (Player.Instance.fps == null ? "fps=null" : $"enableMovement={Player.Instance.fps.enableMovement}, enableLook={Player.Instance.fps.enableLook}"));
            Line("VirtualKeyboard", () => VirtualKeyboardController.Instance == null ? "null" :
                $"isActive={VirtualKeyboardController.Instance.isActive}, steamKeyboardLaunched={VirtualKeyboardController.Instance.steamKeyboardLaunched}, " +
                $"forceSteamInput={VirtualKeyboardController.Instance.forceSteamInput}");
            Line("Remapper listening", () =>
                SimpleControlRemappingSOD.Instance?.listeningForRemap);
            Line("Cursor", () => $"lock={Cursor.lockState}, visible={Cursor.visible}");
            // Requires Rewired to be ready, since it reads player 0 and the keyboard device.
            Line("Rewired", () =>
            {
                if (!ReInput.isReady) return "not ready";
                Rewired.Player p = ReInput.players.GetPlayer(0);
                ReInput.ConfigHelper cfg = ReInput.configuration;
                InputController ic = InputController.Instance;
                // Reported true when there is no InputController or its player is null; the
                // InputController line shows that null separately.
                bool gameUsesCurrentPlayer = ic == null || ic.player == null
                    || ic.player.Pointer == p.Pointer;
                return $"hasKeyboard={p.controllers.hasKeyboard}, hasMouse={p.controllers.hasMouse}, " +
                    $"keyboard.GetAnyButton={ReInput.controllers.Keyboard.GetAnyButton()}, player.GetAnyButton={p.GetAnyButton()}, " +
                    $"gameUsesCurrentPlayer={gameUsesCurrentPlayer}, nativeKeyboard={cfg.nativeKeyboardSupport}, " +
                    $"joysticks={ReInput.controllers.joystickCount}";
            });
            // Uses the same category 0–31, layout 0 scan as EnableMaps and reuses its keyboard
            // buffer, listing each map's actual layout id.
            Line("keyboard maps", () =>
            {
                if (!ReInput.isReady) return "-";
                Rewired.Player p = ReInput.players.GetPlayer(0);
                List<string> states = new List<string>();
                for (int category = 0; category < 32; ++category)
                {
                    keyboardMaps.Clear();
                    p.controllers.maps.GetMapsInCategory(ControllerType.Keyboard, 0, category, keyboardMaps);
                    for (int i = 0; i < keyboardMaps.Count; ++i)
                        states.Add($"cat{category}/lay{keyboardMaps[i].layoutId}={(keyboardMaps[i].enabled ? "on" : "OFF")}");
                }
                return states.Count == 0 ? "none" : string.Join(", ", states);
            });
            Line("keyboard watchdog", () => $"ignored presses in a row={missedPresses}");
            // The trailing newline is trimmed so callers can append the snapshot to a message.
            return sb.ToString().TrimEnd('\n');
        }

        /// <summary>
        /// Adds at most three ancestors; an object "Input" under Panel, Menu, Canvas and Root
        /// yields "Canvas/Menu/Panel/Input".
        /// </summary>
        private static string PathOf(GameObject go)
        {
            if (go == null) return "null";
            string path = go.name;
            Transform t = go.transform.parent;
            for (int i = 0; t != null && i < 3; i++, t = t.parent) path = t.name + "/" + path;
            return path;
        }

        /// <summary>
        /// Picks by the UI language read once at class load, so a language change during the
        /// session has no effect.
        /// </summary>
        private static string T(string portuguese, string english)
        {
            return Portuguese ? portuguese : english;
        }

        /// <summary>
        /// Read by LogStartupOnce; set once Rewired is ready so the configuration line is logged
        /// once per session.
        /// </summary>
        private static bool startupLogged;

        /// <summary>
        /// Replaces any current notice and restarts its timer from now; when messages are off
        /// nothing is stored and OnGUI draws nothing.
        /// </summary>
        private static void Notify(string text, float seconds = 4f)
        {
            if (!Plugin.ShowMessages.Value) return;
            message = text;
            messageUntil = Time.unscaledTime + seconds;
        }

        /// <summary>
        /// Runs an independent check, isolating any failure and logging it at most
        /// once every 30 seconds per check (a repeating IL2CPP exception every frame
        /// would otherwise flood the log).
        /// </summary>
        private static void Safe(string key, Action action)
        {
            // For example, a check first failing at 10 s logs, failures at 15 s are dropped, and
            // one at 41 s logs again; dropped failures do not move the timestamp.
            try
            {
                action();
            }
            catch (Exception ex)
            {
                float now = Time.unscaledTime;
                if (errorThrottle.TryGetValue(key, out float last) && now - last < 30f) return;
                errorThrottle[key] = now;
                Log.LogError($"[{key}] {ex}");
            }
        }
    }
}
