using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using Rewired;
using SODInputSoftlockFix;
using StandIn;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The plug-in loads once per process, as BepInEx loads it, under a Portuguese UI culture. Each test
/// gets the game as it runs (its singletons, Rewired ready, the game window in front) after a long
/// pause that lets every timer of the guard run out, and leaves no object, key or setting behind.
/// </summary>
public abstract class GameTest : IDisposable
{
    protected static readonly string ConfigPath;
    protected static readonly List<string> BeforeRewiredReady;
    protected static readonly List<string> StartLog;

    protected readonly GameObject Game;
    protected readonly InputController Ic;
    protected readonly VirtualKeyboardController Vk;
    protected readonly PopupMessageController Popup;
    protected readonly InteractionController Interaction;
    protected readonly InterfaceController Interface;
    protected readonly EventSystem Events;
    private readonly int objectsBefore;
    private readonly HashSet<int> heldVk = new HashSet<int>();
    private bool restarted;

    static GameTest()
    {
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture = new CultureInfo("pt-BR");
        Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
        ConfigPath = Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg");
        if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        new Plugin().Load();
        Run(1f);
        BeforeRewiredReady = Lines.ToList();
        ReInput.isReady = true;
        Run(1f);
        StartLog = Lines.ToList();
    }

    protected GameTest()
    {
        objectsBefore = Engine.Live.Count;
        ReInput.Reset();
        ReInput.isReady = true;
        ReInput.configuration.nativeKeyboardSupport = true;
        ReInput.controllers.Keyboard.HeldKeys.Clear();
        Input.HeldKeys.Clear();
        Application.isFocused = true;
        Windows.FocusWindowOf((uint)Environment.ProcessId);

        Rewired.Player player = ReInput.players.GetPlayer(0);
        Game = new GameObject("Game");
        InputController.Instance = Ic = Game.AddComponent<InputController>();
        Ic.player = player;
        VirtualKeyboardController.Instance = Vk = Game.AddComponent<VirtualKeyboardController>();
        Vk._player = player;
        ControlDetectController.Instance = Game.AddComponent<ControlDetectController>();
        ControlDetectController.Instance.player = player;
        PopupMessageController.Instance = Popup = Game.AddComponent<PopupMessageController>();
        InteractionController.Instance = Interaction = Game.AddComponent<InteractionController>();
        InterfaceController.Instance = Interface = Game.AddComponent<InterfaceController>();
        EventSystem.current = Events = Game.AddComponent<EventSystem>();
        SimpleControlRemappingSOD.Instance = null;
        MainMenuController.Instance = null;

        Engine.RunFrame(100f);
        lock (Lines) Lines.Clear();
    }

    public void Dispose()
    {
        foreach (int vk in heldVk) Windows.HoldKey(vk, false);
        if (restarted)
        {
            File.Delete(ConfigPath);
            new Plugin().Load();
        }
        Engine.Live.RemoveRange(objectsBefore, Engine.Live.Count - objectsBefore);
    }

    protected static List<string> Lines => ManualLogSource.Lines;

    protected static int Count(string text) => Lines.Count(l => l.Contains(text));

    protected static string Drawn => string.Join(" | ", GUI.Labels);

    /// <summary>Runs frames at 60 per second for the given game time.</summary>
    protected static void Run(float seconds)
    {
        for (int i = (int)Math.Round(seconds * 60f); i > 0; i--) Engine.RunFrame();
    }

    /// <summary>Holds or releases a key on the Windows stand-in.</summary>
    protected void Hold(int vk, bool down)
    {
        heldVk.Add(vk);
        Windows.HoldKey(vk, down);
    }

    /// <summary>Starts the plug-in again, as at the game's next start, after a setting was edited in its file.</summary>
    protected void Restart(string key, string value)
    {
        restarted = true;
        File.WriteAllText(ConfigPath, Regex.Replace(File.ReadAllText(ConfigPath), $"^{key} = .*$", $"{key} = {value}", RegexOptions.Multiline));
        new Plugin().Load();
    }
}
