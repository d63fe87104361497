// Stand-in for the Unity engine's coroutines and their yield instructions (WaitForSeconds,
// WaitForSecondsRealtime, WaitForEndOfFrame, Coroutine): the frame driver of Engine/Frames.cs resumes them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public class YieldInstruction { }

    // A running coroutine: a stack of enumerators (a yielded IEnumerator runs to its end before its
    // parent goes on) and what the top one waits for.
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { NextFrame, Seconds, Realtime, EndOfFrame, Other }
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new();
        internal Wait wait;
        internal double until;
        internal int frame;
        internal Coroutine other;
        internal bool done;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float waitTime;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    internal static class Scheduler
    {
        static readonly List<Coroutine> running = new();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            running.Add(c);
            Advance(c);
            return c;
        }

        // Runs the coroutine until it yields something to wait for, ends, or throws (logged; it ends).
        static void Advance(Coroutine c)
        {
            while (!c.done)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, c.owner); Stop(c); return; }
                if (c.done) return;
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) { Stop(c); return; }
                    continue;
                }
                c.frame = Time.frameCount;
                switch (top.Current)
                {
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    case Coroutine other when other.done: continue;
                    case Coroutine other: c.wait = Coroutine.Wait.Other; c.other = other; return;
                    case WaitForSeconds w: c.wait = Coroutine.Wait.Seconds; c.until = FrameDriver.Now + w.seconds; return;
                    case WaitForSecondsRealtime w: c.wait = Coroutine.Wait.Realtime; c.until = FrameDriver.unscaledTime + w.waitTime; return;
                    case WaitForEndOfFrame: c.wait = Coroutine.Wait.EndOfFrame; return;
                    default: c.wait = Coroutine.Wait.NextFrame; return;
                }
            }
        }

        // After Update: coroutines waiting for a later frame or for their time; at the end of the frame:
        // those waiting for it.
        internal static void Resume(bool endOfFrame)
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (c.done) continue;
                bool go = endOfFrame ? c.wait == Coroutine.Wait.EndOfFrame : c.frame < Time.frameCount && c.wait switch
                {
                    Coroutine.Wait.NextFrame => true,
                    Coroutine.Wait.Seconds => FrameDriver.Now >= c.until,
                    Coroutine.Wait.Realtime => FrameDriver.unscaledTime >= c.until,
                    _ => false,
                };
                if (go) Advance(c);
            }
        }

        // Ends the coroutine; coroutines that waited for it go on.
        internal static void Stop(Coroutine c)
        {
            if (c.done) return;
            c.done = true;
            running.Remove(c);
            foreach (Coroutine w in running.ToArray())
                if (!w.done && w.wait == Coroutine.Wait.Other && w.other == c) { w.other = null; Advance(w); }
        }
        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in running.Where(c => ReferenceEquals(c.owner, owner)).ToArray()) Stop(c);
        }
        internal static void Clear() { foreach (Coroutine c in running) c.done = true; running.Clear(); }
    }
}
