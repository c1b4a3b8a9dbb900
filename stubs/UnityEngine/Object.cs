// Stand-in for Unity's objects, components, time and input (UnityEngine.dll): only what the
// plugin and the example use. A destroyed object equals null; Awake runs when a component is
// added to an active GameObject or its GameObject is set active; messages go to enabled behaviours.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        string ownName;
        internal bool destroyed;

        public virtual string name { get { return ownName; } set { ownName = value; } }
        public int GetInstanceID() { return id; }

        public static void DontDestroyOnLoad(Object target) { }

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.destroyed = true;
            GameObject go = obj as GameObject;
            if (!ReferenceEquals(go, null)) { GameObject.all.Remove(go); foreach (Component c in go.components) c.destroyed = true; }
            Component comp = obj as Component;
            if (!ReferenceEquals(comp, null)) comp.owner.components.Remove(comp);
        }

        // Live objects on active GameObjects, in the order they were made.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.all.ToArray())
            {
                if (!go.activeSelf) continue;
                if (go is T) found.Add(go as T);
                foreach (Component c in go.components) if (c is T) found.Add(c as T);
            }
            return found.ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed, bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return id; }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public int layer;
        public bool activeSelf { get; private set; }

        public GameObject(string name) { this.name = name; activeSelf = true; all.Add(this); }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            if (activeSelf) c.Wake();
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components) if (c is T) return c as T;
            return null;
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value) foreach (Component c in components.ToArray()) c.Wake();
        }

        // Calls the named message on each enabled behaviour; an error is logged and the frame goes on.
        public void SendMessage(string methodName)
        {
            foreach (Component c in components.ToArray())
            {
                Behaviour b = c as Behaviour;
                if (b != null && b.isActiveAndEnabled) b.Call(methodName);
            }
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        bool awake;

        // As in Unity, a destroyed component's GameObject can't be reached.
        public GameObject gameObject
        {
            get { if (destroyed) throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed."); return owner; }
        }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }

        internal void Wake()
        {
            if (awake) return;
            awake = true;
            Call("Awake");
        }

        internal void Call(string methodName)
        {
            for (Type t = GetType(); t != typeof(Component); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { Console.WriteLine("[Unity] " + e.InnerException.GetType().Name + ": " + e.InnerException.Message); }
                return;
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled { get { return enabled && !destroyed && owner.activeSelf; } }
    }

    public class MonoBehaviour : Behaviour { }

    public class TextAsset : Object
    {
        public string text { get; set; }
    }

    // MoonSharp looks here for Lua files kept as assets; there are none.
    public static class Resources
    {
        public static Object[] LoadAll(string path, Type systemTypeInstance) { return new Object[0]; }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    // Set by the one running the frames.
    public static class Time
    {
        public static float time, deltaTime, unscaledTime, unscaledDeltaTime;
    }

    public enum KeyCode { None = 0, F8 = 289, F9 = 290 }

    public static class Input
    {
        // The keys pressed this frame, set by the one running the frames.
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) { return keysDown.Contains(key); }
    }
}
