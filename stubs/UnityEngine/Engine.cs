// Stand-in for the game engine: the frame loop, time and coroutines. EngineHost is the stand-in's
// own entry for the program that hosts the game (the example host, the tests); the rest is the
// engine's surface as the game calls it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class EngineHost
    {
        /// <summary>Set by Application.Quit: the host should stop running frames.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>Runs one frame: Start where due, Update, coroutines, LateUpdate, end of frame.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            Input.BeginFrame();
            Microphone.Record(deltaTime);

            // Step sends no FixedUpdate, unlike Unity, which runs it at a fixed time step apart
            // from Update.
            var behaviours = MonoBehaviour.All.ToArray();
            foreach (var behaviour in behaviours.Where(b => !b.Started && b.isActiveAndEnabled))
            {
                behaviour.Started = true;
                behaviour.Send("Start");
            }
            foreach (var behaviour in behaviours.Where(b => b.Started && b.isActiveAndEnabled))
            {
                behaviour.Send("Update");
            }
            Coroutine.Resume(false);
            foreach (var behaviour in behaviours.Where(b => b.Started && b.isActiveAndEnabled))
            {
                behaviour.Send("LateUpdate");
            }
            Coroutine.Resume(true);
        }

        /// <summary>Destroys every object, as unloading the scene does.</summary>
        public static void Unload()
        {
            foreach (var go in GameObject.All.ToArray().Where(g => g.transform.parent == null))
            {
                Object.Destroy(go);
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; }

        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitUntil(Func<bool> predicate)
        {
            _predicate = predicate;
        }

        public override bool keepWaiting => !_predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        private static readonly List<Coroutine> Running = new List<Coroutine>();
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private MonoBehaviour _owner;
        private object _waitingFor;
        private float _resumeAt;
        private int _yieldFrame;
        private bool _done;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { _owner = owner };
            coroutine._stack.Push(routine);
            Running.Add(coroutine);
            coroutine.Run();
            return coroutine;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var coroutine in Running.Where(c => c._owner == (object)owner).ToArray())
            {
                coroutine.Stop();
            }
        }

        /// <summary>Resumes the routines whose wait is over: the update phase, or the end of the frame.</summary>
        internal static void Resume(bool endOfFrame)
        {
            foreach (var coroutine in Running.ToArray())
            {
                if (coroutine._done || coroutine._waitingFor is WaitForEndOfFrame != endOfFrame)
                {
                    continue;
                }
                // Any other yielded object waits exactly one frame here, whereas Unity resumes
                // after WaitForFixedUpdate at the physics step and after an AsyncOperation once it
                // completes.
                var due = endOfFrame || coroutine._yieldFrame < Time.frameCount && coroutine._waitingFor switch
                {
                    WaitForSeconds _ => Time.time >= coroutine._resumeAt,
                    Coroutine other => other._done,
                    _ => true
                };
                if (due)
                {
                    coroutine.Run();
                }
            }
        }

        internal void Stop()
        {
            _done = true;
            Running.Remove(this);
        }

        private void Run()
        {
            while (!_done)
            {
                if (_stack.Count == 0)
                {
                    Stop();
                    return;
                }
                var top = _stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Stop();
                    Debug.LogException(e);
                    return;
                }
                if (_done)
                {
                    return;
                }
                if (!moved)
                {
                    _stack.Pop();
                    continue;
                }
                var current = top is CustomYieldInstruction ? null : top.Current;
                if (current is IEnumerator nested)
                {
                    _stack.Push(nested);
                    continue;
                }
                if (current is Coroutine other && other._done)
                {
                    continue;
                }
                _waitingFor = current;
                _yieldFrame = Time.frameCount;
                if (current is WaitForSeconds wait)
                {
                    _resumeAt = Time.time + wait.Seconds;
                }
                return;
            }
        }
    }
}
