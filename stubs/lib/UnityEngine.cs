// Stand-in for the Unity engine's core (UnityEngine), which no registry here serves. Nothing is drawn: objects,
// components, the time and a frame driver that calls the scripts as the engine's player loop does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        /// Every object in the scene, in the order it was made; destroyed ones leave it.
        internal static readonly List<Object> Live = new();

        public Object()
        {
        }

        public Object(IntPtr pointer) : base(pointer)
        {
        }

        public string name { get; set; } = "";

        internal virtual bool ActiveInScene => true;

        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type) =>
            FindObjectsOfType(type, false);

        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type, bool includeInactive) =>
            new(Live.Where(o => type.Managed.IsInstanceOfType(o) && (includeInactive || o.ActiveInScene)).ToArray());

        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object =>
            new Il2CppReferenceArray<T>(Live.OfType<T>().Where(o => o.ActiveInScene).ToArray());

        /// No scene is ever unloaded here, so everything stays already.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (var child in Live.OfType<GameObject>().Where(c => c.transform.parent == go.transform).ToList())
                {
                    Destroy(child);
                }
                Live.RemoveAll(o => o is Component c && c.gameObject == go);
            }
            Live.Remove(obj);
        }
    }

    public class GameObject : Object
    {
        public GameObject(string name)
        {
            this.name = name;
            // UI components need a RectTransform, so every object carries one.
            transform = Attach(new RectTransform());
            Live.Add(this);
        }

        public int layer { get; set; }
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal override bool ActiveInScene => activeInHierarchy;

        public void SetActive(bool value) => activeSelf = value;

        /// Scripts whose class has the IntPtr constructor that injected classes declare are made through it.
        public T AddComponent<T>() where T : Component
        {
            var ctor = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            var component = ctor != null ? (T)ctor.Invoke(new object[] { NewPointer() }) : Activator.CreateInstance<T>();
            Live.Add(Attach(component));
            return component;
        }

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            component.name = name;
            return component;
        }
    }

    public class Component : Object
    {
        public Component()
        {
        }

        public Component(IntPtr pointer) : base(pointer)
        {
        }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        internal override bool ActiveInScene => gameObject.activeInHierarchy;
    }

    public class Transform : Component
    {
        public Transform parent { get; private set; }

        public void SetParent(Transform parent, bool worldPositionStays) => this.parent = parent;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public class Behaviour : Component
    {
        public Behaviour()
        {
        }

        public Behaviour(IntPtr pointer) : base(pointer)
        {
        }

        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour()
        {
        }

        public MonoBehaviour(IntPtr pointer) : base(pointer)
        {
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    /// The engine's player loop, driven from outside with the time: the game stand-in calls it with the real
    /// time, a test with the time it steps to.
    public static class FrameDriver
    {
        /// One frame: the keys are pressed for this frame only; Update, then LateUpdate, on every script that is
        /// enabled on an active object.
        public static void Frame(float unscaledTime, params Key[] pressed)
        {
            Time.unscaledTime = unscaledTime;
            Keyboard.current.Pressed.UnionWith(pressed);
            Call("Update");
            Call("LateUpdate");
            Keyboard.current.Pressed.Clear();
        }

        /// The game is quitting: every running script hears OnApplicationQuit.
        public static void Quit() => Call("OnApplicationQuit");

        private static void Call(string message)
        {
            const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (var script in Object.Live.OfType<MonoBehaviour>().ToList())
            {
                if (script.isActiveAndEnabled)
                {
                    script.GetType().GetMethod(message, Any, null, Type.EmptyTypes, null)?.Invoke(script, null);
                }
            }
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
    }
}
