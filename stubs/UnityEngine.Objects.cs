// Stand-in for the Unity engine's object model (UnityEngine): objects that compare equal to null
// once destroyed, game objects holding components, transforms with parents and positions, active
// flags, behaviours whose messages the driver sends, the scene handle. Only what the plug-in uses.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool destroyed;
        private string _name;

        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _id;

        private static bool Gone(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Gone(o);
        public override bool Equals(object o) => o is Object x ? this == x : o == null && destroyed;
        public override int GetHashCode() => _id;

        /// <summary>Destroys at the end of the frame, as the engine does.</summary>
        public static void Destroy(Object o)
        {
            if (!Gone(o) && !Pending.Contains(o)) Pending.Add(o);
        }

        internal static readonly List<Object> Pending = new List<Object>();

        /// <summary>Runs the destroys that were asked for during the frame.</summary>
        internal static void DestroyPending()
        {
            while (Pending.Count > 0)
            {
                Object o = Pending[0];
                Pending.RemoveAt(0);
                o.DestroyNow();
            }
        }

        internal virtual void DestroyNow() { destroyed = true; }

        /// <summary>
        /// The sort mode is ignored in this stub. Results come in the order the game objects were
        /// created and then their components were added, while Unity sorts by instance ID when
        /// InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject g in GameObject.All.ToArray())
                if (g.activeInHierarchy)
                    foreach (Component c in g.Components)
                        if (c is T t && c) found.Add(t);
            return found.ToArray();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            Components.Add(new Transform { gameObject = this });
            All.Add(this);
        }

        public Transform transform => (Transform)Components[0];
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// In this stub only the flag changes, and no behaviour gets OnEnable, OnDisable or Awake.
        /// Unity sends these when SetActive changes whether an object is active in the hierarchy.
        /// </summary>
        public void SetActive(bool value) { _active = value; }

        public T AddComponent<T>() where T : Component
        {
            T c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            Components.Add(c);
            if (c is MonoBehaviour b && activeInHierarchy) { b.Send("Awake"); b.Send("OnEnable"); }
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in Components) if (c is T t && c) return t;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        private void Collect<T>(List<T> list, bool includeInactive) where T : class
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in Components) if (c is T t && c) list.Add(t);
            foreach (Transform child in transform.Children) child.gameObject.Collect(list, includeInactive);
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            Transform t = transform;
            t.SetParent(null, true);
            foreach (Component c in Components.ToArray()) if (c != t) c.DestroyNow();
            t.destroyed = destroyed = true;
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // In this stub only OnDestroy is sent. Unity first sends OnDisable to an enabled
            // behaviour on an active object, and then OnDestroy.
            if (this is MonoBehaviour b) b.Send("OnDestroy");
            destroyed = true;
            gameObject.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// In this stub this is a plain flag: turning it on or off sends no OnEnable or OnDisable,
        /// as Unity does.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Calls the behaviour's message method, if it has one; an exception is logged.</summary>
        internal void Send(string message)
        {
            MethodInfo m = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine("[Error  : Unity] " + e.InnerException); }
        }
    }

    public class Transform : Component
    {
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }

        public Vector3 position
        {
            // In this stub localScale plays no part in position. In Unity a parent's scale
            // stretches its children's offsets, so the two agree only while every parent's scale
            // is one.
            get => parent == null ? _localPosition : parent.position + parent.rotation * _localPosition;
            set => _localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? _localRotation : parent.rotation * _localRotation;
            set => _localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
            // In this stub world scale is not kept. Unity's SetParent with worldPositionStays also
            // adjusts localScale.
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parent) if (t == p) return true;
            return false;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int handle { get; internal set; }
    }

    public static class SceneManager
    {
        internal static int Handle = 1;
        public static Scene GetActiveScene() => new Scene { handle = Handle };
    }
}
