// Stand-in for UnityEngine.Object (engine not available here): identity, name, destroyed-equals-null, Destroy, Instantiate, Find.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int _nextId;
        internal int _id;
        internal bool _destroyed;
        string _name = "";

        public Object() { _id = ++_nextId; }

        public virtual string name { get { return _name; } set { _name = value ?? ""; } }
        public int GetInstanceID() { return _id; }
        public override int GetHashCode() { return _id; }
        public override bool Equals(object other) { return this == (other as Object) && (other == null || other is Object); }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        internal static bool IsDead(Object o) { return (object)o == null || o._destroyed; }
        public static implicit operator bool(Object o) { return !IsDead(o); }
        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, b)) return true;
            bool an = IsDead(a), bn = IsDead(b);
            return an && bn;
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }

        // Called on the copy right after MemberwiseClone (Instantiate); override to deep-copy fields.
        internal virtual void OnCloned() { }
        internal Object CloneRaw()
        {
            var c = (Object)MemberwiseClone();
            c._id = ++_nextId; c._destroyed = false;
            return c;
        }

        // ---- destruction ----
        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t)
        {
            if (IsDead(obj)) return;
            Host.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            // The allowDestroyingAssets flag is ignored here, so any live object is destroyed at
            // once; Unity refuses to destroy an asset unless the flag is true.
            if (IsDead(obj)) return;
            Host.DestroyNow(obj);
        }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, where the target object survives the loading of
        /// a new scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // ---- instantiate ----
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) { return Host.Clone(original, position, rotation); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Instantiate((Object)original, position, rotation); }

        // ---- find ----
        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
        public static Object FindObjectOfType(Type type) { return FindObjectOfType(type, false); }
        public static Object FindObjectOfType(Type type, bool includeInactive)
        {
            var list = Host.FindAll(type, includeInactive, true);
            return list.Count > 0 ? list[0] : null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType<T>(false); }
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var list = Host.FindAll(typeof(T), includeInactive, false);
            var arr = new T[list.Count];
            for (int i = 0; i < arr.Length; i++) arr[i] = (T)list[i];
            return arr;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = Host.FindAll(typeof(T), true, false);
            var arr = new T[list.Count];
            for (int i = 0; i < arr.Length; i++) arr[i] = (T)list[i];
            return arr;
        }
    }
}
