// Stand-in for UnityEngine.MonoBehaviour (engine not available here): script messages and coroutines run by UnityEngine.Host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal sealed class Messages
        {
            public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy;
            public int Order;
        }
        static readonly Dictionary<Type, Messages> _tables = new Dictionary<Type, Messages>();
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static MethodInfo FindMethod(Type t, string name, Type arg)
        {
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var m in t.GetMethods(Flags))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    var ps = m.GetParameters();
                    if (arg == null ? ps.Length == 0 : (ps.Length == 1 && (ps[0].ParameterType.IsAssignableFrom(arg)))) return m;
                }
            return null;
        }
        internal static Messages TableOf(Type t)
        {
            Messages m;
            if (_tables.TryGetValue(t, out m)) return m;
            m = new Messages
            {
                Awake = FindMethod(t, "Awake", null), OnEnable = FindMethod(t, "OnEnable", null), Start = FindMethod(t, "Start", null),
                FixedUpdate = FindMethod(t, "FixedUpdate", null), Update = FindMethod(t, "Update", null), LateUpdate = FindMethod(t, "LateUpdate", null),
                OnGUI = FindMethod(t, "OnGUI", null), OnDisable = FindMethod(t, "OnDisable", null), OnDestroy = FindMethod(t, "OnDestroy", null),
            };
            var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
            m.Order = order != null ? order.order : 0;
            _tables[t] = m;
            return m;
        }
        static Action Bind(object target, MethodInfo mi)
        {
            if (mi == null) return null;
            if (mi.ReturnType == typeof(void)) return (Action)Delegate.CreateDelegate(typeof(Action), target, mi);
            return () => mi.Invoke(target, null);
        }

        internal Messages _msgs;
        internal bool _awoken, _started, _enableCalled, _startQueued, _registered;
        internal Action _fixedUpdate, _update, _lateUpdate, _onGUI;
        internal int _seq;

        internal void Bind()
        {
            _msgs = TableOf(GetType());
            _awoken = _started = _enableCalled = _startQueued = false;
            _fixedUpdate = Bind(this, _msgs.FixedUpdate);
            _update = Bind(this, _msgs.Update);
            _lateUpdate = Bind(this, _msgs.LateUpdate);
            _onGUI = Bind(this, _msgs.OnGUI);
        }

        internal object Call(MethodInfo mi)
        {
            if (mi == null) return null;
            try { return mi.Invoke(this, null); }
            catch (TargetInvocationException e) { Host.Report(e.InnerException ?? e); }
            catch (Exception e) { Host.Report(e); }
            return null;
        }

        // Lifecycle steps (Host drives them).
        internal void DoAwake()
        {
            if (_awoken) return;
            _awoken = true;
            Call(_msgs.Awake);
            if (!_destroyed && !_startQueued) { _startQueued = true; Host.QueueStart(this); }
        }
        internal void DoEnable()
        {
            if (_enableCalled || _destroyed) return;
            _enableCalled = true;
            Call(_msgs.OnEnable);
        }
        internal void DoDisable()
        {
            if (!_enableCalled) return;
            _enableCalled = false;
            Call(_msgs.OnDisable);
        }
        internal void DoStart()
        {
            _started = true;
            var r = Call(_msgs.Start) as IEnumerator;
            if (r != null && !_destroyed) StartCoroutine(r);
        }
        internal override void OnEnabledChanged()
        {
            if (_go == null || !_go._activeInHierarchy || !_awoken || _destroyed) return;
            if (_enabled) DoEnable(); else DoDisable();
        }

        // ---- coroutines ----
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (_go == null || !_go._activeInHierarchy || _destroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            Host.AddCoroutine(c);
            c.Advance();
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine._owner == this) routine.Stop(); }
    }
}
