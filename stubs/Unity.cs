// Stand-in for the Unity engine as its IL2CPP interop assemblies show it (UnityEngine, its
// EventSystems, TextMeshPro, the Standard Assets' first-person controller): the members the plug-in
// calls, plus Engine, the host's part: the frame loop calling Update, LateUpdate and OnGUI of each
// live component, the clock, held keys (Input.HeldKeys) and what IMGUI drew this frame (GUI.Labels),
// printed on the console when it changes, since nothing is rendered here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum CursorLockMode { None, Locked, Confined }

    public enum KeyCode
    {
        None = 0, Tab = 9, Escape = 27, Space = 32, A = 97, C = 99, D = 100, E = 101, F = 102, M = 109,
        Q = 113, R = 114, S = 115, W = 119,
    }

    public static class Engine
    {
        /// <summary>The live GameObjects; one removed from here is destroyed.</summary>
        public static readonly List<GameObject> Live = new List<GameObject>();
        private static string drawn = "";

        /// <summary>Advances the clock by <paramref name="seconds"/> and runs one frame.</summary>
        public static void RunFrame(float seconds = 1f / 60f)
        {
            Time.unscaledTime += seconds;
            Send("Update");
            Send("LateUpdate");
            GUI.Labels.Clear();
            Send("OnGUI");
            string now = string.Join(" | ", GUI.Labels);
            if (now != drawn) Console.WriteLine(now.Length == 0 ? "[GUI] (nothing drawn)" : "[GUI] " + now);
            drawn = now;
        }

        private static void Send(string message)
        {
            foreach (GameObject go in Live.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (MonoBehaviour behaviour in go.components.OfType<MonoBehaviour>().ToArray())
                {
                    if (!behaviour.enabled) continue;
                    behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?.Invoke(behaviour, null);
                }
            }
        }
    }

    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        // There are no scene loads here, so every object already outlives them.
        public static void DontDestroyOnLoad(Object target) { }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            // The transform is not in the components list, so GetComponent<Transform>() gives null
            // here, unlike Unity, which returns the transform.
            transform = new Transform { gameObject = this };
            Engine.Live.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        // A type of the plug-in's own must be registered in IL2CPP first, and is built through its
        // pointer constructor.
        public T AddComponent<T>() where T : Component
        {
            if (typeof(T).Assembly != typeof(GameObject).Assembly && !ClassInjector.IsRegistered(typeof(T)))
                throw new InvalidOperationException($"{typeof(T)} is not registered in il2cpp.");
            ConstructorInfo pointerCtor = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            T component = pointerCtor != null ? (T)pointerCtor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance<T>();
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public sealed class Transform : Component
    {
        public Transform parent { get; set; }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Application
    {
        public static string unityVersion => "stand-in";
        public static bool isFocused { get; set; } = true;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
    }

    public static class Input
    {
        public static readonly HashSet<KeyCode> HeldKeys = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => HeldKeys.Contains(key);
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        /// <summary>
        /// Only fontSize and wordWrap are copied here; Unity's copy constructor copies every
        /// setting of the style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
        }

        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        /// <summary>The labels drawn in this frame's OnGUI.</summary>
        public static readonly List<string> Labels = new List<string>();

        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>
        /// Draws and records nothing here, unlike Unity, which draws a box.
        /// </summary>
        public static void Box(Rect position, string text) { }

        public static void Label(Rect position, string text, GUIStyle style) => Labels.Add(text);
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace TMPro
{
    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
        public bool isFocused { get; set; }
    }
}

namespace UnityStandardAssets.Characters.FirstPerson
{
    public class FirstPersonController : UnityEngine.MonoBehaviour
    {
        public bool enableMovement = true;
        public bool enableLook = true;
    }
}
