// Stand-in only (no Unity counterpart): UnityEngine.Host runs the engine's frame loop and keeps the object registries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Host
    {
        internal static readonly List<GameObject> s_gameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_pendingStart = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float due)> s_destroyQueue = new List<(Object, float)>();
        static MonoBehaviour[] s_iter = new MonoBehaviour[64];
        static Coroutine[] s_coIter = new Coroutine[64];
        static int s_seq;
        static bool s_behavioursDirty;
        static float s_fixedAccumTime;

        public static readonly List<Exception> Exceptions = new List<Exception>();
        public static List<string> GuiLines { get { return GUI.LastFrameLines; } }
        // The buttons the last frame drew: text and GUI rect (pixels, y down from the top).
        public static List<(string text, Rect rect)> GuiButtons { get { return GUI.LastFrameButtons; } }

        // ---------------- public host API ----------------
        public static void Step(float dt)
        {
            Time.BeginFrame(dt);
            Input.BeginFrame();
            RunStarts();
            FixedSteps();
            RunStarts();
            Call(b => b.m_update);
            RunCoroutines(Coroutine.Wait.Frame);
            Call(b => b.m_lateUpdate);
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
            foreach (var go in s_gameObjects.ToArray())
                if (!go.m_destroyed && go.m_transform.m_parent == null) DestroyNow(go);
            foreach (var go in s_gameObjects.ToArray()) if (!go.m_destroyed) DestroyNow(go);
            s_gameObjects.Clear(); s_behaviours.Clear(); s_pendingStart.Clear(); s_coroutines.Clear();
            s_destroyQueue.Clear(); Exceptions.Clear();
            Time.ResetAll(); Input.ResetAll();
            s_fixedAccumTime = 0f;
        }

        internal static void Report(Exception e)
        {
            if (Exceptions.Count < 1000) Exceptions.Add(e);
            Debug.LogException(e);
        }

        // ---------------- registries ----------------
        internal static void RegisterGameObject(GameObject go) { s_gameObjects.Add(go); }

        internal static void Attach(Component c)
        {
            try { c.OnAttach(); } catch (Exception e) { Report(e); }
            var mb = c as MonoBehaviour;
            if (mb == null) return;
            Register(mb);
            var go = c.m_go;
            if (go.m_activeInHierarchy) mb.DoAwake();
            if (go.m_activeInHierarchy && mb.m_enabled && !mb.m_destroyed) mb.DoEnable();
        }

        static void Register(MonoBehaviour mb)
        {
            mb.Bind();
            mb.m_seq = ++s_seq;
            mb.m_registered = true;
            int order = mb.m_msgs.Order, i = s_behaviours.Count;
            while (i > 0 && s_behaviours[i - 1].m_msgs.Order > order) i--;
            s_behaviours.Insert(i, mb);
        }

        internal static void QueueStart(MonoBehaviour mb) { s_pendingStart.Add(mb); }

        internal static void RefreshActive(GameObject go)
        {
            var p = go.m_transform.m_parent;
            bool now = go.m_activeSelf && (p == null || p.m_go.m_activeInHierarchy) && !go.m_destroyed;
            if (now == go.m_activeInHierarchy) return;
            go.m_activeInHierarchy = now;
            var cs = go.m_components.ToArray();
            foreach (var c in cs)
            {
                var mb = c as MonoBehaviour;
                if (mb == null || mb.m_destroyed) continue;
                if (now)
                {
                    if (!go.m_activeInHierarchy) break;
                    mb.DoAwake();
                    if (mb.m_enabled && go.m_activeInHierarchy) mb.DoEnable();
                }
                else
                {
                    mb.DoDisable();
                    StopCoroutines(mb);
                }
            }
            foreach (var ch in go.m_transform.m_children.ToArray()) RefreshActive(ch.m_go);
        }

        internal static List<Object> FindAll(Type type, bool includeInactive, bool firstOnly)
        {
            var res = new List<Object>();
            bool wantGo = type == typeof(GameObject) || type == typeof(Object);
            foreach (var go in s_gameObjects)
            {
                if (go.m_destroyed || (!includeInactive && !go.m_activeInHierarchy)) continue;
                if (wantGo) { res.Add(go); if (firstOnly) return res; if (type == typeof(GameObject)) continue; }
                var cs = go.m_components;
                for (int i = 0; i < cs.Count; i++)
                    if (type.IsInstanceOfType(cs[i]) && !cs[i].m_destroyed) { res.Add(cs[i]); if (firstOnly) return res; }
            }
            return res;
        }

        // ---------------- frame phases ----------------
        static int Snapshot()
        {
            int n = s_behaviours.Count;
            if (s_iter.Length < n) s_iter = new MonoBehaviour[n * 2];
            s_behaviours.CopyTo(s_iter);
            return n;
        }
        static void Call(Func<MonoBehaviour, Action> pick)
        {
            int n = Snapshot();
            for (int i = 0; i < n; i++)
            {
                var b = s_iter[i]; s_iter[i] = null;
                if (b.m_destroyed || !b.m_started || !b.m_enabled || !b.m_go.m_activeInHierarchy) continue;
                var a = pick(b);
                if (a == null) continue;
                try { a(); } catch (Exception e) { Report(e); }
            }
        }
        static void CallAllOnGUI() { Call(b => b.m_onGUI); }

        static void RunStarts()
        {
            if (s_pendingStart.Count == 0) return;
            var list = s_pendingStart.ToArray();
            s_pendingStart.Clear();
            Array.Sort(list, (a, b) => a.m_msgs.Order != b.m_msgs.Order ? a.m_msgs.Order.CompareTo(b.m_msgs.Order) : a.m_seq.CompareTo(b.m_seq));
            foreach (var mb in list)
            {
                if (mb.m_destroyed || mb.m_started) continue;
                if (mb.m_enabled && mb.m_go.m_activeInHierarchy) mb.DoStart();
                else s_pendingStart.Add(mb);
            }
        }

        static void FixedSteps()
        {
            float fdt = Time.fixedDeltaTime;
            if (fdt <= 0f) return;
            float frameDelta = Time.deltaTime, frameTime = Time.time;
            s_fixedAccumTime += frameDelta;
            while (s_fixedAccumTime >= fdt - 1e-6f)
            {
                s_fixedAccumTime -= fdt;
                Time.EnterFixed(fdt);
                Call(b => b.m_fixedUpdate);
                try { Physics.Simulate(fdt); } catch (Exception e) { Report(e); }
                Time.LeaveFixed(frameDelta, frameTime);
            }
        }

        // ---------------- coroutines ----------------
        internal static void AddCoroutine(Coroutine c) { s_coroutines.Add(c); }
        static void RunCoroutines(Coroutine.Wait phase)
        {
            int n = s_coroutines.Count;
            if (n == 0) return;
            if (s_coIter.Length < n) s_coIter = new Coroutine[n * 2];
            s_coroutines.CopyTo(s_coIter);
            for (int i = 0; i < n; i++)
            {
                var c = s_coIter[i]; s_coIter[i] = null;
                if (c.m_done) continue;
                var o = c.m_owner;
                if (o.m_destroyed || o.m_go == null || !o.m_go.m_activeInHierarchy) { c.Stop(); continue; }
                if (c.Ready(phase)) c.Advance();
            }
            s_coroutines.RemoveAll(x => x.m_done);
        }
        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var c in s_coroutines)
                if (c.m_owner == (object)owner) c.Stop();
        }

        // ---------------- destruction ----------------
        internal static void QueueDestroy(Object obj, float t) { s_destroyQueue.Add((obj, Time.time + Math.Max(0f, t))); }

        static void ProcessDestroyQueue()
        {
            for (int guard = 0; guard < 16 && s_destroyQueue.Count > 0; guard++)
            {
                List<Object> due = null;
                for (int i = s_destroyQueue.Count - 1; i >= 0; i--)
                {
                    var e = s_destroyQueue[i];
                    if (e.obj.m_destroyed) { s_destroyQueue.RemoveAt(i); continue; }
                    if (e.due > Time.time) continue;
                    (due ?? (due = new List<Object>())).Add(e.obj);
                    s_destroyQueue.RemoveAt(i);
                }
                if (due == null) return;
                for (int i = due.Count - 1; i >= 0; i--) if (!due[i].m_destroyed) DestroyNow(due[i]);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) return;
            if (obj is GameObject go) { DestroyGameObject(go); return; }
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            if (obj is Component c)
            {
                var mb = c as MonoBehaviour;
                if (mb != null)
                {
                    mb.DoDisable();
                    if (mb.m_awoken) mb.Call(mb.m_msgs.OnDestroy);
                }
                try { c.OnDetach(); } catch (Exception e) { Report(e); }
                c.m_destroyed = true;
                if (c.m_go != null) c.m_go.m_components.Remove(c);
                if (mb != null) { StopCoroutines(mb); s_behavioursDirty = true; }
                return;
            }
            obj.m_destroyed = true;
        }

        static void DestroyGameObject(GameObject root)
        {
            var all = new List<GameObject>();
            Collect(root, all);
            foreach (var go in all)
                foreach (var c in go.m_components.ToArray())
                    if (c is MonoBehaviour mb && !mb.m_destroyed) mb.DoDisable();
            foreach (var go in all)
                foreach (var c in go.m_components.ToArray())
                    if (c is MonoBehaviour mb && !mb.m_destroyed && mb.m_awoken) mb.Call(mb.m_msgs.OnDestroy);
            foreach (var go in all)
            {
                foreach (var c in go.m_components.ToArray())
                {
                    if (c.m_destroyed) continue;
                    try { c.OnDetach(); } catch (Exception e) { Report(e); }
                    c.m_destroyed = true;
                    if (c is MonoBehaviour mb) StopCoroutines(mb);
                }
                go.m_destroyed = true;
                go.m_activeInHierarchy = false;
            }
            var p = root.m_transform.m_parent;
            if (p != null) p.m_children.Remove(root.m_transform);
            s_gameObjects.RemoveAll(g => g.m_destroyed);
            s_behavioursDirty = true;
        }
        static void Collect(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (var ch in go.m_transform.m_children) Collect(ch.m_go, all);
        }

        static void Cleanup()
        {
            if (!s_behavioursDirty) return;
            s_behavioursDirty = false;
            s_behaviours.RemoveAll(b => b.m_destroyed);
            s_pendingStart.RemoveAll(b => b.m_destroyed);
        }

        // ---------------- Instantiate ----------------
        static readonly Dictionary<Type, FieldInfo[]> s_refFields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Vector3 pos, Quaternion rot)
        {
            if (IsNullObj(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.m_go;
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
            var rt = rootClone.m_transform;
            rt.m_parent = null;
            rt.m_lp = pos; rt.m_lr = rot;
            foreach (var go in gos) go.m_transform.ResetCache();
            // activity before messages
            foreach (var go in gos)
            {
                var p = go.m_transform.m_parent;
                go.m_activeInHierarchy = go.m_activeSelf && (p == null || p.m_go.m_activeInHierarchy);
                s_gameObjects.Add(go);
            }
            foreach (var c in comps) { try { c.OnCloned(); } catch (Exception e) { Report(e); } }
            foreach (var c in comps) { try { c.OnAttach(); } catch (Exception e) { Report(e); } }
            foreach (var c in comps) if (c is MonoBehaviour mb) Register(mb);
            foreach (var c in comps)
            {
                var mb = c as MonoBehaviour;
                if (mb == null || mb.m_destroyed || !mb.m_go.m_activeInHierarchy) continue;
                mb.DoAwake();
                if (mb.m_enabled && mb.m_go.m_activeInHierarchy) mb.DoEnable();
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
            go.m_components = new List<Component>(src.m_components.Count);
            foreach (var c in src.m_components)
            {
                if (c.m_destroyed) continue;
                var cc = (Component)c.CloneRaw();
                cc.m_go = go;
                map[c] = cc;
                go.m_components.Add(cc);
                if (c is Transform) go.m_transform = (Transform)cc;
                else comps.Add(cc);
            }
            var t = go.m_transform;
            t.m_children = new List<Transform>(src.m_transform.m_children.Count);
            foreach (var ch in src.m_transform.m_children)
            {
                if (ch.m_go.m_destroyed) continue;
                var cg = CloneTree(ch.m_go, map, gos, comps);
                cg.m_transform.m_parent = t;
                t.m_children.Add(cg.m_transform);
            }
            return go;
        }

        static FieldInfo[] RefFields(Type t)
        {
            FieldInfo[] fs;
            if (s_refFields.TryGetValue(t, out fs)) return fs;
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
            s_refFields[t] = fs;
            return fs;
        }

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
