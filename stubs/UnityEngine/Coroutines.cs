// Stand-in for the engine's coroutine scheduler and yield instructions: a coroutine runs at once
// up to its first yield, then resumes after Update (null, WaitForSeconds, WaitForSecondsRealtime,
// WaitUntil, WaitWhile, nested routines) or at the end of the frame (WaitForEndOfFrame).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly double _until;
        public WaitForSecondsRealtime(float time) { _until = Time.realtimeSinceStartupAsDouble + time; }
        public override bool keepWaiting => Time.realtimeSinceStartupAsDouble < _until;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new();
        internal object Waiting;
        internal double WaitUntilTime;
        internal int YieldFrame;
        internal bool Done;
    }

    internal static class Coroutines
    {
        private static readonly List<Coroutine> Active = new();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { Owner = owner };
            // A null routine gives a Coroutine that is already marked done and is never scheduled,
            // unlike Unity's StartCoroutine, which throws a NullReferenceException for a null
            // routine.
            if (routine == null) { c.Done = true; return c; }
            c.Stack.Push(routine);
            Active.Add(c);
            Step(c);
            return c;
        }

        internal static void Stop(Coroutine c)
        {
            if (c == null) return;
            c.Done = true;
            Active.Remove(c);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var c in Active.ToArray())
                if (c.Owner == owner) Stop(c);
        }

        internal static void Clear() => Active.Clear();

        internal static void Resume(bool endOfFrame)
        {
            foreach (var c in Active.ToArray())
                if (!c.Done && Ready(c, endOfFrame)) Step(c);
        }

        private static bool Ready(Coroutine c, bool endOfFrame)
        {
            switch (c.Waiting)
            {
                case WaitForEndOfFrame:
                    return endOfFrame;
                case Coroutine other:
                    return !endOfFrame && other.Done;
            }
            if (endOfFrame || Time.FrameCountInternal <= c.YieldFrame) return false;
            return c.Waiting switch
            {
                WaitForSeconds => Time.TimeInternal >= c.WaitUntilTime,
                IEnumerator custom => !custom.MoveNext(),
                _ => true,
            };
        }

        /// <summary>Runs the routine until it yields something to wait for, or ends.</summary>
        private static void Step(Coroutine c)
        {
            c.Waiting = null;
            while (c.Stack.Count > 0)
            {
                var top = c.Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop(c);
                    return;
                }
                if (c.Done) return;
                if (!moved)
                {
                    c.Stack.Pop();
                    continue;
                }

                var current = top.Current;
                if (current is IEnumerator nested and not CustomYieldInstruction)
                {
                    c.Stack.Push(nested);
                    continue;
                }

                c.Waiting = current;
                c.YieldFrame = Time.FrameCountInternal;
                if (current is WaitForSeconds w) c.WaitUntilTime = Time.TimeInternal + w.Seconds;
                return;
            }
            Stop(c);
        }
    }
}
