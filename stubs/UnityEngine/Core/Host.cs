// Stand-in only (no Unity counterpart): UnityEngine.Host runs the engine's frame loop and keeps the object registries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Step runs one frame in a fixed order. Time and input advance first, then pending Start calls
    /// run. Fixed steps follow, running FixedUpdate and then Physics.Simulate for each
    /// fixedDeltaTime accumulated. After that come Update, frame-phase coroutines, LateUpdate,
    /// OnGUI, end-of-frame coroutines, due destroys and removal of destroyed behaviours. Behaviours
    /// stay sorted by execution order, ties by registration order, and each phase iterates a copied
    /// array so components added or destroyed during a callback do not disturb the loop. Exceptions
    /// from callbacks are logged and kept in Exceptions, up to 1000. Clone copies the GameObject
    /// tree, remaps references into the copy and sets activity before calling DoAwake and DoEnable.
    /// </summary>
    public static class Host
    {
        internal static readonly List<GameObject> _gameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> _pendingStart = new List<MonoBehaviour>();
        static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float due)> _destroyQueue = new List<(Object, float)>();
        static MonoBehaviour[] _iter = new MonoBehaviour[64];
        static Coroutine[] _coIter = new Coroutine[64];
        static int _seq;
        static bool _behavioursDirty;
        static float _fixedAccumTime;

        public static readonly List<Exception> Exceptions = new List<Exception>();
        public static List<string> GuiLines { get { return GUI._lastFrameLines; } }
        // The buttons the last frame drew: text and GUI rect (pixels, y down from the top).
        public static List<(string text, Rect rect)> GuiButtons { get { return GUI._lastFrameButtons; } }

        // ---------------- public host API ----------------
        public static void Step(float dt)
        {
            Time.BeginFrame(dt);
            Input.BeginFrame();
            RunStarts();
            FixedSteps();
            RunStarts();
            Call(b => b._update);
            RunCoroutines(Coroutine.Wait.Frame);
            Call(b => b._lateUpdate);
            GUI.RunFrame(CallAllOnGUI);
            RunCoroutines(Coroutine.Wait.EndOfFrame);
            ProcessDestroyQueue();
            Cleanup();
        }
        public static void Run(float seconds)
        {
            int n = (int)Math.Round(seconds * 60.0);
            for (int i = 0; i < n; i++) Step(1f / 60f);
        }
        public static void SetKey(KeyCode key, bool down) { Input.HostSet(key, down); }
        public static void Type(string text) { GUI.TypeText(text); }
        // Mouse motion in screen pixels (x right, y up): the pointer and the next frame's mouse axes follow.
        public static void MoveMouse(float dx, float dy) { Input.HostMoveMouse(new Vector2(dx, dy)); }
        // Puts the pointer at a screen position (y up from the bottom), with no motion.
        public static void PointMouse(Vector2 position) { Input.HostPointMouse(position); }
        public static void Reset()
        {
            foreach (var go in _gameObjects.ToArray())
                if (!go._destroyed && go._transform._parent == null) DestroyNow(go);
            foreach (var go in _gameObjects.ToArray()) if (!go._destroyed) DestroyNow(go);
            _gameObjects.Clear(); _behaviours.Clear(); _pendingStart.Clear(); _coroutines.Clear();
            _destroyQueue.Clear(); Exceptions.Clear();
            Time.ResetAll(); Input.ResetAll();
            _fixedAccumTime = 0f;
        }

        internal static void Report(Exception e)
        {
            if (Exceptions.Count < 1000) Exceptions.Add(e);
            Debug.LogException(e);
        }

        // ---------------- registries ----------------
        internal static void RegisterGameObject(GameObject go) { _gameObjects.Add(go); }

        internal static void Attach(Component c)
        {
            try { c.OnAttach(); } catch (Exception e) { Report(e); }
            var mb = c as MonoBehaviour;
            if (mb == null) return;
            Register(mb);
            var go = c._go;
            if (go._activeInHierarchy) mb.DoAwake();
            if (go._activeInHierarchy && mb._enabled && !mb._destroyed) mb.DoEnable();
        }

        static void Register(MonoBehaviour mb)
        {
            mb.Bind();
            mb._seq = ++_seq;
            mb._registered = true;
            int order = mb._msgs.Order, i = _behaviours.Count;
            while (i > 0 && _behaviours[i - 1]._msgs.Order > order) i--;
            _behaviours.Insert(i, mb);
        }

        internal static void QueueStart(MonoBehaviour mb) { _pendingStart.Add(mb); }

        internal static void RefreshActive(GameObject go)
        {
            var p = go._transform._parent;
            bool now = go._activeSelf && (p == null || p._go._activeInHierarchy) && !go._destroyed;
            if (now == go._activeInHierarchy) return;
            go._activeInHierarchy = now;
            var cs = go._components.ToArray();
            foreach (var c in cs)
            {
                var mb = c as MonoBehaviour;
                if (mb == null || mb._destroyed) continue;
                if (now)
                {
                    if (!go._activeInHierarchy) break;
                    mb.DoAwake();
                    if (mb._enabled && go._activeInHierarchy) mb.DoEnable();
                }
                else
                {
                    mb.DoDisable();
                    StopCoroutines(mb);
                }
            }
            foreach (var ch in go._transform._children.ToArray()) RefreshActive(ch._go);
        }

        internal static List<Object> FindAll(Type type, bool includeInactive, bool firstOnly)
        {
            var res = new List<Object>();
            bool wantGo = type == typeof(GameObject) || type == typeof(Object);
            foreach (var go in _gameObjects)
            {
                if (go._destroyed || (!includeInactive && !go._activeInHierarchy)) continue;
                if (wantGo) { res.Add(go); if (firstOnly) return res; if (type == typeof(GameObject)) continue; }
                var cs = go._components;
                for (int i = 0; i < cs.Count; i++)
                    if (type.IsInstanceOfType(cs[i]) && !cs[i]._destroyed) { res.Add(cs[i]); if (firstOnly) return res; }
            }
            return res;
        }

        // ---------------- frame phases ----------------
        static int Snapshot()
        {
            int n = _behaviours.Count;
            if (_iter.Length < n) _iter = new MonoBehaviour[n * 2];
            _behaviours.CopyTo(_iter);
            return n;
        }
        static void Call(Func<MonoBehaviour, Action> pick)
        {
            int n = Snapshot();
            for (int i = 0; i < n; i++)
            {
                var b = _iter[i]; _iter[i] = null;
                if (b._destroyed || !b._started || !b._enabled || !b._go._activeInHierarchy) continue;
                var a = pick(b);
                if (a == null) continue;
                try { a(); } catch (Exception e) { Report(e); }
            }
        }
        static void CallAllOnGUI() { Call(b => b._onGUI); }

        static void RunStarts()
        {
            if (_pendingStart.Count == 0) return;
            var list = _pendingStart.ToArray();
            _pendingStart.Clear();
            Array.Sort(list, (a, b) => a._msgs.Order != b._msgs.Order ? a._msgs.Order.CompareTo(b._msgs.Order) : a._seq.CompareTo(b._seq));
            foreach (var mb in list)
            {
                if (mb._destroyed || mb._started) continue;
                if (mb._enabled && mb._go._activeInHierarchy) mb.DoStart();
                else _pendingStart.Add(mb);
            }
        }

        static void FixedSteps()
        {
            float fdt = Time.fixedDeltaTime;
            if (fdt <= 0f) return;
            float frameDelta = Time.deltaTime, frameTime = Time.time;
            _fixedAccumTime += frameDelta;
            while (_fixedAccumTime >= fdt - 1e-6f)
            {
                _fixedAccumTime -= fdt;
                Time.EnterFixed(fdt);
                Call(b => b._fixedUpdate);
                try { Physics.Simulate(fdt); } catch (Exception e) { Report(e); }
                Time.LeaveFixed(frameDelta, frameTime);
            }
        }

        // ---------------- coroutines ----------------
        internal static void AddCoroutine(Coroutine c) { _coroutines.Add(c); }
        static void RunCoroutines(Coroutine.Wait phase)
        {
            int n = _coroutines.Count;
            if (n == 0) return;
            if (_coIter.Length < n) _coIter = new Coroutine[n * 2];
            _coroutines.CopyTo(_coIter);
            for (int i = 0; i < n; i++)
            {
                var c = _coIter[i]; _coIter[i] = null;
                if (c._done) continue;
                var o = c._owner;
                if (o._destroyed || o._go == null || !o._go._activeInHierarchy) { c.Stop(); continue; }
                if (c.Ready(phase)) c.Advance();
            }
            _coroutines.RemoveAll(x => x._done);
        }
        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var c in _coroutines)
                if (c._owner == (object)owner) c.Stop();
        }

        // ---------------- destruction ----------------
        internal static void QueueDestroy(Object obj, float t) { _destroyQueue.Add((obj, Time.time + Math.Max(0f, t))); }

        static void ProcessDestroyQueue()
        {
            for (int guard = 0; guard < 16 && _destroyQueue.Count > 0; guard++)
            {
                List<Object> due = null;
                for (int i = _destroyQueue.Count - 1; i >= 0; i--)
                {
                    var e = _destroyQueue[i];
                    if (e.obj._destroyed) { _destroyQueue.RemoveAt(i); continue; }
                    if (e.due > Time.time) continue;
                    (due ?? (due = new List<Object>())).Add(e.obj);
                    _destroyQueue.RemoveAt(i);
                }
                if (due == null) return;
                for (int i = due.Count - 1; i >= 0; i--) if (!due[i]._destroyed) DestroyNow(due[i]);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj._destroyed) return;
            if (obj is GameObject go) { DestroyGameObject(go); return; }
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            if (obj is Component c)
            {
                var mb = c as MonoBehaviour;
                if (mb != null)
                {
                    mb.DoDisable();
                    if (mb._awoken) mb.Call(mb._msgs.OnDestroy);
                }
                try { c.OnDetach(); } catch (Exception e) { Report(e); }
                c._destroyed = true;
                if (c._go != null) c._go._components.Remove(c);
                if (mb != null) { StopCoroutines(mb); _behavioursDirty = true; }
                return;
            }
            obj._destroyed = true;
        }

        static void DestroyGameObject(GameObject root)
        {
            var all = new List<GameObject>();
            Collect(root, all);
            foreach (var go in all)
                foreach (var c in go._components.ToArray())
                    if (c is MonoBehaviour mb && !mb._destroyed) mb.DoDisable();
            foreach (var go in all)
                foreach (var c in go._components.ToArray())
                    if (c is MonoBehaviour mb && !mb._destroyed && mb._awoken) mb.Call(mb._msgs.OnDestroy);
            foreach (var go in all)
            {
                foreach (var c in go._components.ToArray())
                {
                    if (c._destroyed) continue;
                    try { c.OnDetach(); } catch (Exception e) { Report(e); }
                    c._destroyed = true;
                    if (c is MonoBehaviour mb) StopCoroutines(mb);
                }
                go._destroyed = true;
                go._activeInHierarchy = false;
            }
            var p = root._transform._parent;
            if (p != null) p._children.Remove(root._transform);
            _gameObjects.RemoveAll(g => g._destroyed);
            _behavioursDirty = true;
        }
        static void Collect(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (var ch in go._transform._children) Collect(ch._go, all);
        }

        static void Cleanup()
        {
            if (!_behavioursDirty) return;
            _behavioursDirty = false;
            _behaviours.RemoveAll(b => b._destroyed);
            _pendingStart.RemoveAll(b => b._destroyed);
        }

        // ---------------- Instantiate ----------------
        static readonly Dictionary<Type, FieldInfo[]> _refFields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Vector3 pos, Quaternion rot)
        {
            if (IsNullObj(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?._go;
            if (srcGo == null)
            {
                var copy = original.CloneRaw();
                copy.name = original.name + "(Clone)";
                copy.OnCloned();
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var gos = new List<GameObject>();
            var comps = new List<Component>();
            var rootClone = CloneTree(srcGo, map, gos, comps);
            foreach (var c in comps) Remap(c, map);
            rootClone.name = srcGo.name + "(Clone)";
            var rt = rootClone._transform;
            rt._parent = null;
            rt._lp = pos; rt._lr = rot;
            foreach (var go in gos) go._transform.ResetCache();
            // activity before messages
            foreach (var go in gos)
            {
                var p = go._transform._parent;
                go._activeInHierarchy = go._activeSelf && (p == null || p._go._activeInHierarchy);
                _gameObjects.Add(go);
            }
            foreach (var c in comps) { try { c.OnCloned(); } catch (Exception e) { Report(e); } }
            foreach (var c in comps) { try { c.OnAttach(); } catch (Exception e) { Report(e); } }
            foreach (var c in comps) if (c is MonoBehaviour mb) Register(mb);
            foreach (var c in comps)
            {
                var mb = c as MonoBehaviour;
                if (mb == null || mb._destroyed || !mb._go._activeInHierarchy) continue;
                mb.DoAwake();
                if (mb._enabled && mb._go._activeInHierarchy) mb.DoEnable();
            }
            if (original is Component oc) return map.TryGetValue(oc, out var r) ? r : null;
            return rootClone;
        }
        static bool IsNullObj(Object o) { return Object.IsDead(o); }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<GameObject> gos, List<Component> comps)
        {
            var go = (GameObject)src.CloneRaw();
            map[src] = go;
            gos.Add(go);
            go._components = new List<Component>(src._components.Count);
            foreach (var c in src._components)
            {
                if (c._destroyed) continue;
                var cc = (Component)c.CloneRaw();
                cc._go = go;
                map[c] = cc;
                go._components.Add(cc);
                if (c is Transform) go._transform = (Transform)cc;
                else comps.Add(cc);
            }
            var t = go._transform;
            t._children = new List<Transform>(src._transform._children.Count);
            foreach (var ch in src._transform._children)
            {
                if (ch._go._destroyed) continue;
                var cg = CloneTree(ch._go, map, gos, comps);
                cg._transform._parent = t;
                t._children.Add(cg._transform);
            }
            return go;
        }

        static FieldInfo[] RefFields(Type t)
        {
            FieldInfo[] fs;
            if (_refFields.TryGetValue(t, out fs)) return fs;
            var l = new List<FieldInfo>();
            for (var bt = t; bt != null && bt != typeof(Component) && bt != typeof(Behaviour) && bt != typeof(MonoBehaviour) && bt != typeof(Transform); bt = bt.BaseType)
                foreach (var f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var ft = f.FieldType;
                    if (typeof(Object).IsAssignableFrom(ft)) l.Add(f);
                    else if (ft.IsArray && typeof(Object).IsAssignableFrom(ft.GetElementType())) l.Add(f);
                    else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>) && typeof(Object).IsAssignableFrom(ft.GetGenericArguments()[0])) l.Add(f);
                }
            fs = l.ToArray();
            _refFields[t] = fs;
            return fs;
        }

        /// <summary>
        /// Every field declared below Component, Behaviour, MonoBehaviour or Transform that holds
        /// an Object, an Object array or a List of Objects is remapped to its clone, public or
        /// private. Non-null arrays and lists are replaced by new copies. Unity's Instantiate goes
        /// by serialized fields only.
        /// </summary>
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            foreach (var f in RefFields(c.GetType()))
            {
                var v = f.GetValue(c);
                if (v == null) continue;
                if (v is Object o) { if (map.TryGetValue(o, out var r)) f.SetValue(c, r); }
                else if (v is Array arr)
                {
                    var na = (Array)arr.Clone();
                    for (int i = 0; i < na.Length; i++)
                        if (na.GetValue(i) is Object e && map.TryGetValue(e, out var r)) na.SetValue(r, i);
                    f.SetValue(c, na);
                }
                else if (v is IList list)
                {
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in list) nl.Add(e is Object eo && map.TryGetValue(eo, out var r) ? r : e);
                    f.SetValue(c, nl);
                }
            }
        }
    }
}
