// Stand-in for the game's own classes (a host): the singletons and fields the plug-in reads and
// writes. The host sets each Instance; the methods do what their names say to the same fields.
using UnityStandardAssets.Characters.FirstPerson;
using UnityEngine;

public class InputController : MonoBehaviour
{
    public static InputController Instance;
    public bool enableInput = true;
    public bool mouseInputMode = true;
    public Rewired.Player player;

    public void SetMouseInputMode(bool val, bool forceUpdate) => mouseInputMode = val;
}

public class VirtualKeyboardController : MonoBehaviour
{
    public static VirtualKeyboardController Instance;
    public bool forceSteamInput;
    public bool steamKeyboardLaunched;
    public bool isActive;
    public Rewired.Player _player;

    public void DeactivateVirtualKeyboard() => isActive = false;
}

public class PopupMessageController : MonoBehaviour
{
    public static PopupMessageController Instance;
    public bool active;
    public float appearProgress;
    public bool defaultSelected;

    public void SelectDefault() => defaultSelected = true;
}

public class InteractionController : MonoBehaviour
{
    public static InteractionController Instance;
    public float inputCooldown;
    public object lockedInInteraction;
}

public class SimpleControlRemappingSOD : MonoBehaviour
{
    public static SimpleControlRemappingSOD Instance;
    public bool listeningForRemap;

    public void StopMapping(bool cancel) => listeningForRemap = false;
}

public class InterfaceController : MonoBehaviour
{
    public static InterfaceController Instance;
    public bool playerTextInputActive;
    public bool desktopMode;
}

public class SessionData : MonoBehaviour
{
    public static SessionData Instance;
    public bool play;
}

public class MainMenuController : MonoBehaviour
{
    public static MainMenuController Instance;
    public bool mainMenuActive;
}

public class CutSceneController : MonoBehaviour
{
    public static CutSceneController Instance;
    public bool cutSceneActive;
}

public class Player : MonoBehaviour
{
    public static Player Instance;
    public bool transitionActive;
    public FirstPersonController fps;
}

public class ControlDetectController : MonoBehaviour
{
    public static ControlDetectController Instance;
    public Rewired.Player player;
}
