/*
 * Drives the plug-in's guard the way a player and the game would: tests set fields on the game
 * singletons or hold keys through Windows.HoldKey, advance the clock with Run (60 frames per
 * second) or single Engine.RunFrame calls of chosen length, and assert on those fields, on counts
 * of logged lines and on the labels drawn in the last frame. GameTest's constructor rebuilds the
 * singletons and clears the log before each test, so every Count starts from zero. Restart
 * rewrites one setting in the .cfg and loads a second plug-in, and Dispose releases every key
 * touched and reloads from a fresh file with default values.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Rewired;
using SODInputSoftlockFix;
using StandIn;
using TMPro;
using UnityEngine;
using Xunit;

public class JobTests : GameTest
{
    /// <summary>
    /// Windows virtual-key codes, which Hold passes to the Windows class: W, Escape, F6, Control,
    /// Shift and K.
    /// </summary>
    private const int W = 0x57, Esc = 0x1B, F6 = 0x75, Ctrl = 0x11, Shift = 0x10, K = 0x4B;

    private void PressHotkey()
    {
        Hold(Ctrl, true);
        Hold(Shift, true);
        Hold(F6, true);
        Run(0.1f);
        Hold(F6, false);
        Hold(Shift, false);
        Hold(Ctrl, false);
        Run(0.1f);
    }

    // A press of W that Windows sees and Rewired never reports.
    private void MissW()
    {
        Hold(W, true);
        // The press lasts 12 frames while Rewired's keyboard holds nothing. The release and 6 idle
        // frames end it before the next MissW starts.
        Run(0.2f);
        Hold(W, false);
        Run(0.1f);
    }

    [Fact]
    public void Start_writes_the_settings_reads_edits_back_and_ticks_the_guard()
    {
        string cfg = File.ReadAllText(ConfigPath);
        // The pattern counts every "Key = value" line, so the file must hold 12 settings.
        Assert.Equal(12, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);
        Assert.Contains("[Emergency]", cfg);
        Assert.Contains("EmergencyHotkey = Ctrl+Shift+F6", cfg);
        // The trailing newline pins the written text to exactly "3", with no decimals.
        Assert.Contains("EscapeHoldSeconds = 3\n", cfg);
        Assert.Contains("## Holding ESC this long (seconds)", cfg);
        Assert.Contains(StartLog, l => l.Contains("SOD Input Softlock Fix v1.2.1 starting"));
        Assert.Contains(StartLog, l => l.Contains("Emergency repair: Ctrl+Shift+F6"));

        Restart("EscapeHoldSeconds", "1.5");
        // The culture is pt-BR, where the comma is the decimal separator. Reading "1.5" back as
        // 1.5 shows the value is parsed with the invariant culture.
        Assert.Equal(1.5f, Plugin.EscapeHoldSeconds.Value);
        // Restart made a second host with the same name. Engine.Live keeps creation order, so Last
        // picks the newest one.
        GameObject host = Engine.Live.Last(o => o.name == "SOD.InputSoftlockFix");
        Assert.Equal(HideFlags.HideAndDontSave, host.hideFlags);
        Assert.NotNull(host.GetComponent<InputSoftlockGuard>());
        Vk.forceSteamInput = true;
        // A single frame of the newly loaded guard is enough to clear the flag.
        Engine.RunFrame();
        Assert.False(Vk.forceSteamInput);
    }

    [Fact]
    public void Steam_keyboard_flag_is_cleared_and_logged_once_per_instance()
    {
        // The flag is set again on each of two frames and cleared both times, but only one log
        // line is expected for the instance.
        for (int i = 0; i < 2; i++)
        {
            Vk.forceSteamInput = true;
            Engine.RunFrame();
            Assert.False(Vk.forceSteamInput);
        }
        Assert.Equal(1, Count("forceSteamInput was enabled"));

        // A new component counts as a new instance, so its flag is logged again and the count
        // reaches 2.
        VirtualKeyboardController.Instance = Game.AddComponent<VirtualKeyboardController>();
        VirtualKeyboardController.Instance.forceSteamInput = true;
        Engine.RunFrame();
        Assert.Equal(2, Count("forceSteamInput was enabled"));
    }

    [Fact]
    public void Steam_keyboard_lock_is_repaired_after_a_quarter_second()
    {
        // The popup is shown and fully appeared, which is what lets the repair call SelectDefault
        // (asserted below).
        Popup.active = true;
        Popup.appearProgress = 1f;
        for (int lockNo = 1; lockNo <= 2; lockNo++)
        {
            Ic.enableInput = false;
            Vk.steamKeyboardLaunched = true;
            // After 12 frames (0.2 s) input is still off. After 6 more (0.3 s in all) it is back
            // on, so the wait lies between those two times.
            Run(0.2f);
            Assert.False(Ic.enableInput);
            Run(0.1f);
            Assert.True(Ic.enableInput);
            Assert.False(Vk.steamKeyboardLaunched);
        }
        Assert.True(Popup.defaultSelected);
        // The cause line is expected once for both locks, while the waiting line is expected once
        // per lock.
        Assert.Equal(1, Count("Steam keyboard lock cause: forceSteamInput=False"));
        Assert.Equal(2, Count("waiting for Steam's floating keyboard to close"));
        Assert.Contains("o jogo esperava o teclado da Steam", Drawn);
    }

    [Fact]
    public void Stale_text_field_is_unselected_after_ten_frames_and_0_3_s()
    {
        GameObject go = new GameObject("Field");
        TMP_InputField field = go.AddComponent<TMP_InputField>();
        field.isFocused = true;
        Events.SetSelectedGameObject(go);
        // A second of frames with the field focused must leave the selection alone.
        Run(1f);
        Assert.Same(go, Events.currentSelectedGameObject);

        field.isFocused = false;
        // The unfocused field sits through two 0.2 s frames and 7 normal frames, 9 frames in all
        // over about 0.52 s, and stays selected. The tenth frame unselects it, so the time alone
        // is not enough.
        Engine.RunFrame(0.2f);
        Engine.RunFrame(0.2f);
        Run(7 / 60f);
        Assert.Same(go, Events.currentSelectedGameObject);
        Engine.RunFrame();
        Assert.Null(Events.currentSelectedGameObject);

        Events.SetSelectedGameObject(go);
        // Here 12 frames pass but only 0.2 s, so it stays. After 9 more frames (0.35 s in all)
        // both limits are passed and it is unselected.
        Run(0.2f);
        Assert.Same(go, Events.currentSelectedGameObject);
        Run(0.15f);
        Assert.Null(Events.currentSelectedGameObject);

        Events.SetSelectedGameObject(go);
        // An inactive selected object is unselected on the very next frame, with no wait.
        go.SetActive(false);
        Engine.RunFrame();
        Assert.Null(Events.currentSelectedGameObject);
    }

    [Fact]
    public void Stuck_typing_flag_is_cleared_after_a_second_unless_a_menu_holds_it()
    {
        MainMenuController.Instance = Game.AddComponent<MainMenuController>();
        MainMenuController.Instance.mainMenuActive = true;
        Interface.playerTextInputActive = true;
        // Two seconds with the main menu open leave the flag set.
        Run(2f);
        Assert.True(Interface.playerTextInputActive);

        MainMenuController.Instance.mainMenuActive = false;
        // The wait counts from when the menu closed: still set 0.9 s later (54 frames), cleared by
        // 1.1 s.
        Run(0.9f);
        Assert.True(Interface.playerTextInputActive);
        Run(0.2f);
        Assert.False(Interface.playerTextInputActive);
    }

    [Fact]
    public void Game_gates_are_reopened()
    {
        Ic.enableInput = false;
        // Input stays off for 1.4 s (84 frames) and is back on by 1.6 s.
        Run(1.4f);
        Assert.False(Ic.enableInput);
        Run(0.2f);
        Assert.True(Ic.enableInput);

        // A cooldown of 0.8 survives a frame while 1.5 is zeroed at once, so the limit lies
        // between them.
        Interaction.inputCooldown = 0.8f;
        Engine.RunFrame();
        Assert.Equal(0.8f, Interaction.inputCooldown);
        Interaction.inputCooldown = 1.5f;
        Engine.RunFrame();
        Assert.Equal(0f, Interaction.inputCooldown);

        Popup.active = true;
        Popup.appearProgress = 0.5f;
        // A popup stuck half-appeared is left alone for 2.9 s and set to fully appeared by 3.1 s.
        Run(2.9f);
        Assert.Equal(0.5f, Popup.appearProgress);
        Run(0.2f);
        Assert.Equal(1f, Popup.appearProgress);
        // Hidden while still at 1, the value it had when shown: frozen from its first frame.
        Popup.active = false;
        Run(3.1f);
        Assert.Equal(0f, Popup.appearProgress);

        GameObject screen = new GameObject("Controls");
        SimpleControlRemappingSOD.Instance = screen.AddComponent<SimpleControlRemappingSOD>();
        SimpleControlRemappingSOD.Instance.listeningForRemap = true;
        // Listening goes on for 2 s while the remap screen is active. The one-second wait only
        // starts once its GameObject is set inactive: still listening 0.9 s later, stopped by 1.1
        // s.
        Run(2f);
        Assert.True(SimpleControlRemappingSOD.Instance.listeningForRemap);
        screen.SetActive(false);
        Run(0.9f);
        Assert.True(SimpleControlRemappingSOD.Instance.listeningForRemap);
        Run(0.2f);
        Assert.False(SimpleControlRemappingSOD.Instance.listeningForRemap);
    }

    [Fact]
    public void Rewired_state_is_restored_but_maps_off_on_purpose_stay_off()
    {
        Rewired.Player player = ReInput.players.GetPlayer(0);
        // A keyboard map in category 1 that is already off when the guard first sees the player.
        ControllerMap other = new ControllerMap(ControllerType.Keyboard, 1, 0) { enabled = false };
        player.controllers.maps.Maps.Add(other);
        Run(1f);
        Assert.False(other.enabled);

        player.controllers.hasKeyboard = false;
        player.controllers.hasMouse = false;
        // This turns off every map at once, including the category 1 map, and the Assert.All below
        // expects all of them back on.
        player.controllers.maps.Maps.ForEach(m => m.enabled = false);
        // The game's reference is swapped for an unrelated player; the guard is expected to point
        // it back to player 0.
        Ic.player = new Rewired.Player();
        ReInput.configuration.nativeKeyboardSupport = false;
        Run(0.6f);

        Assert.True(player.controllers.hasKeyboard && player.controllers.hasMouse);
        Assert.All(player.controllers.maps.Maps, m => Assert.True(m.enabled));
        Assert.Same(player, Ic.player);
        Assert.True(ReInput.configuration.nativeKeyboardSupport);
        // Five repair lines are expected for this set of broken states.
        Assert.Equal(5, Count("[Fix]"));
    }

    [Fact]
    public void Watchdog_counts_ignored_presses_warns_at_two_and_resets_at_three_when_allowed()
    {
        Restart("AutoResetDeadKeyboard", "false");
        MissW();
        // One log line is expected for each ignored press.
        Assert.Equal(1, Count("Key W held for"));
        MissW();
        // The second ignored press warns once, and the warning is also drawn in Portuguese.
        Assert.Equal(1, Count("Rewired stopped receiving the keyboard"));
        Assert.Contains("Teclado perdido pelo jogo", Drawn);
        MissW();
        // A third ignored press does not reset Rewired while AutoResetDeadKeyboard is false.
        Assert.Equal(0, Count("Reinitializing Rewired"));

        // Rewired reports this press, so it is not an ignored one.
        ReInput.controllers.Keyboard.HeldKeys.Add(KeyCode.W);
        MissW();
        ReInput.controllers.Keyboard.HeldKeys.Clear();
        // Four presses so far, three of them ignored, and three "held for" lines.
        Assert.Equal(3, Count("Key W held for"));

        Restart("AutoResetDeadKeyboard", "true");
        MissW();
        // The streak begins again at 1: this is the second "(1 in a row)" line, the first having
        // come from the first ignored press.
        Assert.Equal(2, Count("(1 in a row)"));
        MissW();
        // The third ignored press in a row triggers the automatic reset, which turns native
        // keyboard support off.
        MissW();
        Assert.Equal(1, Count("Reinitializing Rewired (automatic: 3 presses in a row ignored"));
        Assert.False(ReInput.configuration.nativeKeyboardSupport);
    }

    [Fact]
    public void Keyboard_reset_turns_native_off_then_resets_rewired_and_repoints_the_game()
    {
        Rewired.Player before = ReInput.players.GetPlayer(0);
        int loads = ReInput.userDataStore.Loads;
        PressHotkey();
        PressHotkey();
        // The second press turns native keyboard support off and reloads the saved controls once,
        // but keeps the same player object.
        Assert.False(ReInput.configuration.nativeKeyboardSupport);
        Run(0.1f);
        Assert.Same(before, ReInput.players.GetPlayer(0));
        Assert.Equal(loads + 1, ReInput.userDataStore.Loads);

        // The third press replaces player 0, and all three game references must follow the new
        // object. The saved controls are reloaded a second time, and native support stays off.
        PressHotkey();
        Run(1f);
        Rewired.Player after = ReInput.players.GetPlayer(0);
        Assert.NotSame(before, after);
        Assert.Same(after, Ic.player);
        Assert.Same(after, Vk._player);
        Assert.Same(after, ControlDetectController.Instance.player);
        Assert.Equal(loads + 2, ReInput.userDataStore.Loads);
        Assert.False(ReInput.configuration.nativeKeyboardSupport);
    }

    [Fact]
    public void Emergency_hotkey_runs_every_repair_in_front_and_a_second_press_resets_the_keyboard()
    {
        // With another process's window in front, the hotkey is ignored entirely.
        Windows.FocusWindowOf(1);
        PressHotkey();
        Assert.Equal(0, Count("[Emergency]"));
        Windows.FocusWindowOf((uint)System.Environment.ProcessId);

        // Ctrl+F6 without Shift only logs that the modifiers are incomplete.
        Hold(Ctrl, true);
        Hold(F6, true);
        Run(0.1f);
        Hold(F6, false);
        Hold(Ctrl, false);
        Assert.Equal(1, Count("Main key of Ctrl+Shift+F6 detected, but modifiers incomplete"));

        // Three broken states that a single press is expected to repair, logging the state before
        // and after without resetting Rewired.
        Ic.enableInput = false;
        Ic.mouseInputMode = false;
        Vk.isActive = true;
        PressHotkey();
        Assert.Equal(1, Count("[Emergency] Ctrl+Shift+F6. State BEFORE repair:\n    window focused"));
        Assert.Equal(1, Count("[Emergency] State AFTER repair:\n"));
        Assert.True(Ic.enableInput && Ic.mouseInputMode);
        Assert.False(Vk.isActive);
        Assert.Equal(0, Count("Reinitializing Rewired"));

        // A second press of the hotkey is what resets Rewired.
        PressHotkey();
        Assert.Equal(1, Count("Reinitializing Rewired (Ctrl+Shift+F6 pressed twice)"));

        Restart("EmergencyHotkey", "Ctrl+Banana");
        // An unparsable hotkey falls back to Ctrl+Shift+K.
        Assert.Equal(1, Count("Invalid hotkey 'Ctrl+Banana', using Ctrl+Shift+K."));
        Hold(Ctrl, true);
        Hold(Shift, true);
        Hold(K, true);
        Run(0.1f);
        Assert.Equal(1, Count("[Emergency] Ctrl+Shift+K."));
        // Only K is released, so Ctrl and Shift stay held; Dispose releases them.
        Hold(K, false);
        Run(0.1f);

        // Case and spaces are accepted, and 0x12 and 0x24 are Alt and Home. Ctrl and Shift are
        // still held from the K press, and the Alt+Home hotkey still fires.
        Restart("EmergencyHotkey", "alt + home");
        Hold(0x12, true);
        Hold(0x24, true);
        Run(0.1f);
        Assert.Equal(1, Count("[Emergency] alt + home."));
    }

    [Fact]
    public void Escape_hold_repairs_once_per_hold_and_a_blocked_press_logs_the_gates()
    {
        // Rewired also sees Escape held from here to the end of the test, so the presses below are
        // not ignored ones.
        ReInput.controllers.Keyboard.HeldKeys.Add(KeyCode.Escape);
        Hold(Esc, true);
        // A 2.9 s hold stays under the 3 s default and repairs nothing.
        Run(2.9f);
        Hold(Esc, false);
        Run(0.1f);
        Assert.Equal(0, Count("[Emergency] ESC held"));

        Hold(Esc, true);
        // A 5 s hold passes 3 s once and repairs once. No gate blocks Escape here, so no
        // diagnostics line is logged.
        Run(5f);
        Hold(Esc, false);
        Run(0.1f);
        Assert.Equal(1, Count("[Emergency] ESC held for 3s"));
        Assert.Equal(0, Count("[Diagnostics] ESC pressed"));

        Interaction.inputCooldown = 0.5f;
        // Two short presses during a cooldown give a single diagnostics line.
        for (int press = 0; press < 2; press++)
        {
            Hold(Esc, true);
            Run(0.1f);
            Hold(Esc, false);
            Run(0.1f);
        }
        Assert.Equal(1, Count("[Diagnostics] ESC pressed, but the game will drop it because of: inputCooldown=0.500"));

        // With 0 seconds, a 5 s hold adds no repair, so 0 turns the Escape hold off.
        Restart("EscapeHoldSeconds", "0");
        Hold(Esc, true);
        Run(5f);
        Assert.Equal(1, Count("[Emergency] ESC held"));
    }

    [Fact]
    public void Messages_are_drawn_in_portuguese_for_their_seconds_unless_turned_off()
    {
        Interface.playerTextInputActive = true;
        // The flag is cleared just after a second, and its message is drawn by 1.1 s.
        Run(1.1f);
        Assert.Equal("Input destravado: modo de digitação preso foi desligado.", Drawn);
        // The message is still drawn at 4.9 s and gone by 5.2 s.
        Run(3.8f);
        Assert.NotEmpty(Drawn);
        Run(0.3f);
        Assert.Empty(Drawn);

        Restart("ShowMessages", "false");
        Interface.playerTextInputActive = true;
        // With messages off, the flag is still cleared, but nothing is drawn.
        Run(1.1f);
        Assert.False(Interface.playerTextInputActive);
        Assert.Empty(Drawn);
    }

    [Fact]
    public void Rewired_settings_are_logged_once_when_it_becomes_ready_and_wine_is_not_found_here()
    {
        // These lists were captured in GameTest's static constructor: before ReInput.isReady was
        // set, and one second after.
        Assert.DoesNotContain(BeforeRewiredReady, l => l.Contains("Rewired ready"));
        Assert.Single(StartLog, l => l.Contains("Rewired ready: nativeKeyboardSupport=True, nativeMouseSupport=True"));
        // A further second adds no second "Rewired ready" line.
        Run(1f);
        Assert.Equal(0, Count("Rewired ready"));
        Assert.Contains(StartLog, l => l.Contains("Proton/Wine=False"));
    }

    [Fact]
    public void A_check_that_throws_is_logged_once_in_30_s_and_the_others_go_on()
    {
        // A remapper whose GameObject is gone: reading its gameObject throws.
        SimpleControlRemappingSOD.Instance = new SimpleControlRemappingSOD { listeningForRemap = true };
        // Set alongside the failing remapper, to show that the other checks still run.
        Vk.forceSteamInput = true;
        // Twenty-nine one-second frames give one error line. The 3 s frame then takes the clock
        // past 30 s from the first one, and the error is logged again.
        for (int i = 0; i < 29; i++) Engine.RunFrame(1f);
        Assert.Equal(1, Count("[gates] System.NullReferenceException"));
        Assert.False(Vk.forceSteamInput);
        Engine.RunFrame(3f);
        Assert.Equal(2, Count("[gates] System.NullReferenceException"));
    }
}
