// Stand-in for Unity's coroutine types: Coroutine and the yield instructions src/ uses.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float m_End;
        /// <summary>
        /// The end time is fixed at construction here, and Reset does not re-arm it, so a reused
        /// instance stays finished; Unity's version starts timing at its first keepWaiting check
        /// and re-arms after completing.
        /// </summary>
        public WaitForSecondsRealtime(float time) { m_End = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < m_End;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool m_Done;
        internal float m_Progress;
        public bool isDone => m_Done;
        public float progress => m_Done ? 1f : m_Progress;
        /// <summary>
        /// This class only stores the value; in Unity, setting it to false keeps a scene load at
        /// progress 0.9, with isDone false, until it is set back to true.
        /// </summary>
        public bool allowSceneActivation { get; set; } = true;
        internal void Complete() { m_Done = true; m_Progress = 1f; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal int m_YieldFrame;
        internal float m_WaitUntil;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_Owner = owner; m_Root = routine; m_Stack.Push(routine); }

        internal void Stop() { m_Done = true; m_Stack.Clear(); m_Owner.m_Coroutines.Remove(this); }

        // Is the current wait over, at the given point of the frame?
        internal bool Ready(EngineLoop.Phase phase)
        {
            switch (m_Wait)
            {
                case WaitForEndOfFrame _: return phase == EngineLoop.Phase.EndOfFrame;
                case var _ when phase != EngineLoop.Phase.Update: return false;
                case null: return Time.frameCount > m_YieldFrame;
                case WaitForSeconds _: return Time.frameCount > m_YieldFrame && Time.time >= m_WaitUntil;
                case Coroutine c: return c.m_Done;
                case AsyncOperation op: return op.isDone;
                case CustomYieldInstruction cy: return !cy.keepWaiting;
                default: return Time.frameCount > m_YieldFrame;
            }
        }

        // Runs the routine until its next yield; nested enumerators run in place.
        internal void Step()
        {
            while (!m_Done)
            {
                if (m_Stack.Count == 0) { Finish(); return; }
                var top = m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { EngineLoop.ReportException(e, m_Owner); Finish(); return; }
                if (m_Done) return;
                if (!more) { m_Stack.Pop(); m_Wait = null; m_YieldFrame = -1; continue; }
                var yielded = top.Current;
                if (yielded is IEnumerator nested && !(yielded is CustomYieldInstruction)) { m_Stack.Push(nested); continue; }
                m_Wait = yielded;
                m_YieldFrame = Time.frameCount;
                if (yielded is WaitForSeconds w) m_WaitUntil = Time.time + w.m_Seconds;
                if (yielded is CustomYieldInstruction cy && !cy.keepWaiting) { m_Wait = null; }
                return;
            }
        }

        void Finish() { m_Done = true; m_Owner.m_Coroutines.Remove(this); }
    }
}
