// Stand-in for UnityEngine's coroutine types and yield instructions (engine not available here); resumed by UnityEngine.Host.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Coroutine keeps a stack of iterators, so a yielded IEnumerator runs nested inside it until
    /// that iterator ends. Host resumes it by calling Ready for the current phase and then Advance.
    /// Advance steps the top iterator until it yields something that waits. Null or an unknown
    /// object waits one frame, WaitForSeconds waits until Time.time reaches the deadline, and a
    /// Coroutine or AsyncOperation waits until it is done.
    /// </summary>
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { None, Frame, Seconds, EndOfFrame, Routine, Async }
        internal readonly MonoBehaviour _owner;
        readonly List<IEnumerator> _stack = new List<IEnumerator>(2);
        internal Wait _wait;
        internal float _until;
        internal int _frame;
        internal Coroutine _waitRoutine;
        internal AsyncOperation _waitAsync;
        internal bool _done, _running;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; _stack.Add(routine); }

        internal void Stop() { _done = true; _stack.Clear(); }

        internal bool Ready(Wait phase)
        {
            if (_done || _running) return false;
            switch (_wait)
            {
                case Wait.Frame: return phase == Wait.Frame && _frame != Time.frameCount;
                case Wait.Seconds: return phase == Wait.Frame && Time.time >= _until && _frame != Time.frameCount;
                case Wait.EndOfFrame: return phase == Wait.EndOfFrame;
                case Wait.Routine: return phase == Wait.Frame && (_waitRoutine._done);
                case Wait.Async: return phase == Wait.Frame && _waitAsync.isDone;
            }
            return false;
        }

        // Runs the routine up to its next waiting yield.
        internal void Advance()
        {
            _running = true;
            try
            {
                while (!_done)
                {
                    if (_owner._destroyed) { Stop(); break; }
                    var top = _stack[_stack.Count - 1];
                    bool more;
                    try { more = top.MoveNext(); }
                    catch (Exception e) { Host.Report(e); Stop(); break; }
                    if (_done) break;
                    if (!more)
                    {
                        _stack.RemoveAt(_stack.Count - 1);
                        if (_stack.Count == 0) { _done = true; break; }
                        continue;
                    }
                    object y = top.Current;
                    _frame = Time.frameCount;
                    if (y == null) { _wait = Wait.Frame; break; }
                    if (y is IEnumerator nested) { _stack.Add(nested); continue; }
                    if (y is WaitForSeconds ws) { _wait = Wait.Seconds; _until = Time.time + ws._seconds; break; }
                    if (y is WaitForEndOfFrame) { _wait = Wait.EndOfFrame; break; }
                    if (y is Coroutine c)
                    {
                        if (c._done) continue;
                        _wait = Wait.Routine; _waitRoutine = c; break;
                    }
                    if (y is AsyncOperation op)
                    {
                        if (op.isDone) continue;
                        _wait = Wait.Async; _waitAsync = op; break;
                    }
                    _wait = Wait.Frame; break;
                }
            }
            finally { _running = false; }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float _seconds;
        public WaitForSeconds(float seconds) { _seconds = seconds; }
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
        float _until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f) _until = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < _until;
                if (!wait) _until = -1f;
                return wait;
            }
        }
    }

    /// <summary>
    /// Unlike Unity's AsyncOperation, this one has only isDone, with no progress, completed event,
    /// priority or allowSceneActivation.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        // Areas that derive from it call Finish() once done.
        internal bool _isDone;
        public bool isDone { get { return _isDone; } }
        internal void Finish() { _isDone = true; }
    }
}
