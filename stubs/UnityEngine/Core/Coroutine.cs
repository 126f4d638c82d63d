// Stand-in for UnityEngine's coroutine types and yield instructions (engine not available here); resumed by UnityEngine.Host.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { None, Frame, Seconds, EndOfFrame, Routine, Async }
        internal readonly MonoBehaviour m_owner;
        readonly List<IEnumerator> m_stack = new List<IEnumerator>(2);
        internal Wait m_wait;
        internal float m_until;
        internal int m_frame;
        internal Coroutine m_waitRoutine;
        internal AsyncOperation m_waitAsync;
        internal bool m_done, m_running;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_stack.Add(routine); }

        internal void Stop() { m_done = true; m_stack.Clear(); }

        internal bool Ready(Wait phase)
        {
            if (m_done || m_running) return false;
            switch (m_wait)
            {
                case Wait.Frame: return phase == Wait.Frame && m_frame != Time.frameCount;
                case Wait.Seconds: return phase == Wait.Frame && Time.time >= m_until && m_frame != Time.frameCount;
                case Wait.EndOfFrame: return phase == Wait.EndOfFrame;
                case Wait.Routine: return phase == Wait.Frame && (m_waitRoutine.m_done);
                case Wait.Async: return phase == Wait.Frame && m_waitAsync.isDone;
            }
            return false;
        }

        // Runs the routine up to its next waiting yield.
        internal void Advance()
        {
            m_running = true;
            try
            {
                while (!m_done)
                {
                    if (m_owner.m_destroyed) { Stop(); break; }
                    var top = m_stack[m_stack.Count - 1];
                    bool more;
                    try { more = top.MoveNext(); }
                    catch (Exception e) { Host.Report(e); Stop(); break; }
                    if (m_done) break;
                    if (!more)
                    {
                        m_stack.RemoveAt(m_stack.Count - 1);
                        if (m_stack.Count == 0) { m_done = true; break; }
                        continue;
                    }
                    object y = top.Current;
                    m_frame = Time.frameCount;
                    if (y == null) { m_wait = Wait.Frame; break; }
                    if (y is IEnumerator nested) { m_stack.Add(nested); continue; }
                    if (y is WaitForSeconds ws) { m_wait = Wait.Seconds; m_until = Time.time + ws.m_seconds; break; }
                    if (y is WaitForEndOfFrame) { m_wait = Wait.EndOfFrame; break; }
                    if (y is Coroutine c)
                    {
                        if (c.m_done) continue;
                        m_wait = Wait.Routine; m_waitRoutine = c; break;
                    }
                    if (y is AsyncOperation op)
                    {
                        if (op.isDone) continue;
                        m_wait = Wait.Async; m_waitAsync = op; break;
                    }
                    m_wait = Wait.Frame; break;
                }
            }
            finally { m_running = false; }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0f) m_until = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_until;
                if (!wait) m_until = -1f;
                return wait;
            }
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        // Areas that derive from it call Finish() once done.
        internal bool m_isDone;
        public bool isDone { get { return m_isDone; } }
        internal void Finish() { m_isDone = true; }
    }
}
