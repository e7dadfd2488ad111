// Stand-in hook for the Player (stubs/Player), not Unity API: the frame loop that Unity's player
// runs (messages, coroutines, the main-thread SynchronizationContext, delayed destroys, pacing).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine;

public static class StandInLoop
{
    internal static readonly List<GameObject> GameObjects = new List<GameObject>();
    private static readonly List<Behaviour> Behaviours = new List<Behaviour>();
    private static readonly List<Object> DestroyQueue = new List<Object>();
    private static readonly List<(Object obj, float at)> Timed = new List<(Object, float)>();
    private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
    private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static MainThreadContext _context;
    private static Thread _mainThread;
    private static double _lastFrame;

    internal static bool QuitRequested;
    internal static double Realtime => Clock.Elapsed.TotalSeconds;
    internal static bool OnMainThread => Thread.CurrentThread == _mainThread;

    /// <summary>True once Application.Quit was called and the quit was carried out.</summary>
    public static bool Ended { get; private set; }

    /// <summary>The exit code given to Application.Quit.</summary>
    public static int QuitCode { get; internal set; }

    /// <summary>Sets the command line, the game's version, the data folders and the main thread's SynchronizationContext.</summary>
    public static void Start(string[] commandLine, string version)
    {
        _mainThread = Thread.CurrentThread;
        _context = new MainThreadContext();
        SynchronizationContext.SetSynchronizationContext(_context);
        Application.Init(commandLine, version);
        _lastFrame = Realtime;
    }

    /// <summary>Runs one frame, then waits out the rest of its time (targetFrameRate; batch mode 30).</summary>
    public static void RunFrame()
    {
        if (Ended) return;
        var now = Realtime;
        Time.Advance((float)(now - _lastFrame));
        _lastFrame = now;
        Input.BeginFrame();

        foreach (var b in Snapshot())
        {
            if (!b._started && b._live)
            {
                b._started = true;
                if (Send(b, "Start") is IEnumerator e && b is MonoBehaviour mb) StartCoroutine(mb, e);
            }
        }
        foreach (var b in Snapshot()) if (b._live && b._started) Send(b, "Update");
        StepCoroutines(endOfFrame: false);
        foreach (var b in Snapshot()) if (b._live && b._started) Send(b, "LateUpdate");
        StepCoroutines(endOfFrame: true);
        _context.RunPending();
        DestroyPending();
        Input.EndFrame();

        if (QuitRequested)
        {
            foreach (var b in Snapshot()) if (b._live) Send(b, "OnApplicationQuit");
            Application.RaiseQuitting();
            PlayerPrefs.Save();
            Ended = true;
            return;
        }
        Pace();
    }

    private static void Pace()
    {
        // Without a target (Unity's default is -1) this paces to 60 frames a second, while Unity
        // renders at the platform's default rate.
        var fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
        var wait = _lastFrame + 1.0 / fps - Realtime;
        if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
    }

    private static Behaviour[] Snapshot() => Behaviours.ToArray();

    internal static void ComponentAdded(Component c)
    {
        if (!(c is Behaviour b)) return;
        var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(c.GetType(), typeof(DefaultExecutionOrder));
        b._order = attr?.order ?? 0;
        var i = Behaviours.Count;
        while (i > 0 && Behaviours[i - 1]._order > b._order) i--;
        Behaviours.Insert(i, b);
    }

    // A component's end: OnDisable if it was live, OnDestroy if it had woken.
    internal static void ComponentGoing(Component c)
    {
        if (!(c is Behaviour b)) return;
        if (b._live)
        {
            b._live = false;
            if (b is MonoBehaviour m) StopCoroutines(m, deactivated: true);
            Send(b, "OnDisable");
        }
        if (b._awoken) Send(b, "OnDestroy");
        if (b is MonoBehaviour mb) StopCoroutines(mb, deactivated: false);
        Behaviours.Remove(b);
    }

    internal static void QueueDestroy(Object o) => DestroyQueue.Add(o);
    internal static void DestroyLater(Object o, float t) => Timed.Add((o, Time.time + t));

    private static void DestroyPending()
    {
        for (var i = Timed.Count - 1; i >= 0; i--)
        {
            if (Timed[i].at > Time.time) continue;
            Object.Destroy(Timed[i].obj);
            Timed.RemoveAt(i);
        }
        while (DestroyQueue.Count > 0)
        {
            var batch = DestroyQueue.ToArray();
            DestroyQueue.Clear();
            foreach (var o in batch) o.DestroyNow();
        }
    }

    // Calls a message method (private or public, declared anywhere up the class chain) if it exists.
    internal static object Send(Object target, string message)
    {
        var type = target.GetType();
        if (!Methods.TryGetValue((type, message), out var method))
        {
            for (var t = type; t != null && method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            Methods[(type, message)] = method;
        }
        if (method == null) return null;
        try
        {
            return method.Invoke(target, null);
        }
        catch (TargetInvocationException e)
        {
            Debug.LogException(e.InnerException ?? e);
            return null;
        }
    }

    // Coroutines: each keeps a stack of nested enumerators and what its top one waits for.
    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        var c = new Coroutine { Owner = owner, Root = routine };
        c.Stack.Push(routine);
        // On an inactive GameObject, Unity logs an error and starts nothing; here the coroutine
        // comes back already marked done and never runs, with no log.
        if (!owner.gameObject.activeInHierarchy) { c.Done = true; return c; }
        Coroutines.Add(c);
        Advance(c);
        return c;
    }

    internal static void StopCoroutine(Coroutine c)
    {
        if (c == null) return;
        c.Done = true;
        Coroutines.Remove(c);
    }

    internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        foreach (var c in Coroutines.Where(c => c.Owner == (object)owner && c.Root == routine).ToArray()) StopCoroutine(c);
    }

    internal static void StopCoroutines(MonoBehaviour owner, bool deactivated)
    {
        if (deactivated && owner._gameObject != null && owner._gameObject.activeInHierarchy && !owner._destroyed && !owner._destroyPending) return;
        foreach (var c in Coroutines.Where(c => c.Owner == (object)owner).ToArray()) StopCoroutine(c);
    }

    private static void StepCoroutines(bool endOfFrame)
    {
        foreach (var c in Coroutines.ToArray())
        {
            if (c.Done || !Ready(c, endOfFrame)) continue;
            Advance(c);
        }
        Coroutines.RemoveAll(c => c.Done);
    }

    private static bool Ready(Coroutine c, bool endOfFrame)
    {
        switch (c.Wait)
        {
            case WaitForEndOfFrame _: return endOfFrame;
            case WaitForSeconds _: return !endOfFrame && Time.time >= c.ResumeAt;
            case WaitForSecondsRealtime _: return !endOfFrame && Time.realtimeSinceStartup >= c.ResumeAt;
            case Coroutine other: return !endOfFrame && other.Done;
            case AsyncOperation op: return !endOfFrame && op.isDone;
            default: return !endOfFrame && c.WaitFrame < Time.frameCount;
        }
    }

    private static void Advance(Coroutine c)
    {
        while (true)
        {
            if (c.Owner._destroyed) { c.Done = true; return; }
            var top = c.Stack.Peek();
            bool more;
            try
            {
                more = top.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                c.Done = true;
                return;
            }
            if (!more)
            {
                c.Stack.Pop();
                if (c.Stack.Count == 0) { c.Done = true; return; }
                continue;
            }
            var cur = top.Current;
            if (cur is IEnumerator nested) { c.Stack.Push(nested); continue; }
            c.Wait = cur;
            c.WaitFrame = Time.frameCount;
            if (cur is WaitForSeconds w) c.ResumeAt = Time.time + w.Seconds;
            else if (cur is WaitForSecondsRealtime wr) c.ResumeAt = Time.realtimeSinceStartup + wr.waitTime;
            return;
        }
    }

    // Continuations of `await` on the main thread are queued here and run once a frame.
    private sealed class MainThreadContext : SynchronizationContext
    {
        private readonly Queue<(SendOrPostCallback, object)> _queue = new Queue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (_queue) _queue.Enqueue((d, state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (OnMainThread) { d(state); return; }
            using (var done = new ManualResetEventSlim())
            {
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        // Runs what was queued before this call; what those queue runs next frame.
        public void RunPending()
        {
            int count;
            lock (_queue) count = _queue.Count;
            for (var i = 0; i < count; i++)
            {
                (SendOrPostCallback d, object state) item;
                lock (_queue) item = _queue.Dequeue();
                try
                {
                    item.d(item.state);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}

public class YieldInstruction { }

public sealed class Coroutine : YieldInstruction
{
    internal MonoBehaviour Owner;
    internal IEnumerator Root;
    internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
    internal object Wait;
    internal int WaitFrame;
    internal float ResumeAt;
    internal bool Done;
}

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float Seconds;
    public WaitForSeconds(float seconds) { Seconds = seconds; }
}

public sealed class WaitForSecondsRealtime
{
    public float waitTime { get; set; }
    public WaitForSecondsRealtime(float time) { waitTime = time; }
}

public sealed class WaitForEndOfFrame : YieldInstruction { }
