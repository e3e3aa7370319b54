// Stand-in for the Unity engine's core (UnityEngine, UnityEngine.SceneManagement): objects, a
// hierarchy and the messages Unity sends, with no rendering or real frames. Every transform is a
// RectTransform, as on a UI object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int _nextId;
        readonly int _id = ++_nextId;
        internal bool Destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() => _id;

        /// <summary>A destroyed object equals null, as in Unity.</summary>
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (IsGone(a) && IsGone(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        static bool IsGone(Object o) => ReferenceEquals(o, null) || o.Destroyed;

        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => _id;

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            GameObject.All.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();

        /// <summary>Destroys at once; a GameObject takes its components and children with it.</summary>
        public static void Destroy(Object obj)
        {
            // Destroyed components get neither OnDisable nor OnDestroy in this stub, unlike Unity,
            // which sends both.
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.Children.ToArray()) Destroy(child.gameObject);
                foreach (var c in go.Components) c.Destroyed = true;
                GameObject.All.Remove(go);
            }
            else if (obj is Component c) c.gameObject.Components.Remove(c);
            obj.Destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new RectTransform { gameObject = this };
            Components.Add(transform);
            All.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Sends Awake, then OnEnable when the object is active, to a method of any access.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            Time.frameCount++;
            var c = new T { gameObject = this };
            Components.Add(c);
            // Awake is sent here even when the object is inactive, unlike Unity, which holds Awake
            // back until the object first becomes active.
            Send(c, "Awake");
            if (activeInHierarchy) Send(c, "OnEnable");
            return c;
        }

        /// <summary>Activating sends OnEnable to every component that becomes active.</summary>
        public void SetActive(bool value)
        {
            // Deactivating sends no OnDisable in this stub, unlike Unity, which sends it to every
            // component that stops being active.
            Time.frameCount++;
            var was = activeInHierarchy;
            activeSelf = value;
            if (!was && activeInHierarchy) Enable(this);
        }

        static void Enable(GameObject go)
        {
            if (!go.activeSelf) return;
            foreach (var c in go.Components.ToArray()) Send(c, "OnEnable");
            foreach (var child in go.transform.Children.ToArray()) Enable(child.gameObject);
        }

        static void Send(Component c, string message)
        {
            for (var t = c.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                m.Invoke(c, null);
                return;
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.Components)
                        if (c is T found) return found;
            return default;
        }

        public T GetComponentInChildren<T>()
        {
            if (!gameObject.activeInHierarchy) return default;
            foreach (var c in gameObject.Components)
                if (c is T found) return found;
            foreach (var child in transform.Children)
            {
                var found = child.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent { get; private set; }

        public void SetParent(Transform p)
        {
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
        }

        /// <summary>True for the transform itself too, as in Unity.</summary>
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parent)
                if (t == p) return true;
            return false;
        }
    }

    /// <summary>With its anchors together, a RectTransform's rect is as large as its sizeDelta.</summary>
    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Rect rect => new Rect { width = sizeDelta.x, height = sizeDelta.y };
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public struct Rect
    {
        public float width, height;
    }

    public struct Vector2
    {
        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float x, y;
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    }

    /// <summary>The frame moves on with each host step: a component added, an object activated, a scene loaded.</summary>
    public static class Time
    {
        public static int frameCount { get; internal set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode
    {
        Single,
        Additive,
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>The host calls this once it has built a scene's objects.</summary>
        public static void RaiseSceneLoaded(string name)
        {
            Time.frameCount++;
            sceneLoaded?.Invoke(new Scene { name = name }, LoadSceneMode.Single);
        }
    }
}
