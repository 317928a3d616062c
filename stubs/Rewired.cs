// Stand-in for Rewired, the game's input library: the members the plug-in calls. Its keyboard
// reports a key only while the host holds it in Keyboard.HeldKeys; Reset() makes new Player
// objects, so the players the game still holds are stale until repointed.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace Rewired
{
    public enum ControllerType { Keyboard, Mouse, Joystick, Custom }

    public enum WindowsStandalonePrimaryInputSource { RawInput, DirectInput, XInput, NativeInput, UnityInput }

    public enum UpdateLoopSetting { None = 0, Update = 1, FixedUpdate = 2, OnGUI = 4 }

    public static class ReInput
    {
        public static bool isReady { get; set; }
        public static ConfigHelper configuration { get; } = new ConfigHelper();
        public static PlayerHelper players { get; } = new PlayerHelper();
        public static ControllerHelper controllers { get; } = new ControllerHelper();
        public static UserDataStore userDataStore { get; } = new UserDataStore();

        public static void Reset() => players.player0 = new Player();

        public sealed class ConfigHelper
        {
            public bool nativeKeyboardSupport { get; set; } = true;
            public bool nativeMouseSupport { get; set; } = true;
            public bool ignoreInputWhenAppNotInFocus { get; set; } = true;
            public WindowsStandalonePrimaryInputSource windowsStandalonePrimaryInputSource { get; set; }
            public UpdateLoopSetting updateLoop { get; set; } = UpdateLoopSetting.Update;
        }

        public sealed class PlayerHelper
        {
            internal Player player0 = new Player();

            public Player GetPlayer(int playerId) => playerId == 0 ? player0 : null;
        }

        public sealed class ControllerHelper
        {
            public Keyboard Keyboard { get; } = new Keyboard();
            public int joystickCount { get; set; }
        }
    }

    // Saved controls; Load() counts the reloads for the host.
    public class UserDataStore
    {
        public int Loads { get; private set; }

        public void Load() => ++Loads;
    }

    public class Keyboard : Il2CppObjectBase
    {
        public readonly HashSet<KeyCode> HeldKeys = new HashSet<KeyCode>();

        public bool GetKey(KeyCode key) => HeldKeys.Contains(key);
        public bool GetAnyButton() => HeldKeys.Count > 0;
    }

    public class ControllerMap : Il2CppObjectBase
    {
        public ControllerMap(ControllerType controllerType, int categoryId, int layoutId)
        {
            this.controllerType = controllerType;
            this.categoryId = categoryId;
            this.layoutId = layoutId;
        }

        public ControllerType controllerType { get; }
        public int categoryId { get; }
        public int layoutId { get; }
        public bool enabled { get; set; } = true;
    }

    // A new player holds the keyboard and mouse, each with one enabled map in category 0.
    public class Player : Il2CppObjectBase
    {
        public ControllerHelper controllers { get; } = new ControllerHelper();

        /// <summary>
        /// This counts only keyboard buttons. Rewired's Player.GetAnyButton also counts the mouse
        /// and joysticks the player holds.
        /// </summary>
        public bool GetAnyButton() => controllers.hasKeyboard && ReInput.controllers.Keyboard.GetAnyButton();

        public sealed class ControllerHelper
        {
            public bool hasKeyboard { get; set; } = true;
            public bool hasMouse { get; set; } = true;
            public MapHelper maps { get; } = new MapHelper();
        }

        public sealed class MapHelper
        {
            public readonly List<ControllerMap> Maps = new List<ControllerMap>
            {
                new ControllerMap(ControllerType.Keyboard, 0, 0),
                new ControllerMap(ControllerType.Mouse, 0, 0),
            };

            /// <summary>
            /// controllerId is ignored here, so maps of every controller of that type are returned;
            /// Rewired returns only those of the given controller.
            /// </summary>
            public int GetMapsInCategory(ControllerType controllerType, int controllerId, int categoryId,
                Il2CppSystem.Collections.Generic.List<ControllerMap> results)
            {
                int found = 0;
                foreach (ControllerMap map in Maps)
                {
                    if (map.controllerType != controllerType || map.categoryId != categoryId) continue;
                    results.Add(map);
                    ++found;
                }
                return found;
            }
        }
    }
}

// Namespaces of Rewired that Guard.cs imports.
namespace Rewired.Demos { internal static class Namespace { } }
namespace Rewired.Platforms { internal static class Namespace { } }
