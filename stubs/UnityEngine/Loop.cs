// Stand-in for the Unity engine: player loop, Time, coroutines, main-thread SynchronizationContext.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public static class EngineLoop
{
    public static Action<GameObject> BeforeAwake;
    public static bool QuitRequested;
    internal static event Action<float> AfterLateUpdate;
    internal static event Action Resetting;
    internal static readonly List<GameObject> gameObjects = new();
    internal static int deferDepth;
    static readonly List<Component> looping = new();
    static readonly List<(Object target, float time)> pendingDestroys = new();
    static readonly MainThreadContext context = new();

    internal static void Register(GameObject go) { gameObjects.Add(go); go.scene = SceneManager.SceneForNewObjects(go); }
    internal static void Track(Component component) { if (Messages.For(component.GetType()).Loops) looping.Add(component); }
    internal static void ScheduleDestroy(Object target, float delay) => pendingDestroys.Add((target, delay > 0 ? Time.time + delay : float.NegativeInfinity));

    internal static void Call(Object target, MethodInfo method)
    {
        try { if (method?.Invoke(target, null) is IEnumerator routine && target is MonoBehaviour behaviour) behaviour.StartCoroutine(routine); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
    }

    internal static void Wake(GameObject go)
    {
        if (deferDepth > 0 || !go.activeInHierarchy) return;
        foreach (var component in go.components.ToArray()) WakeComponent(component);
        foreach (var child in go.transform.children.ToArray()) Wake(child.gameObject);
    }

    internal static void WakeComponent(Component component)
    {
        if (deferDepth > 0 || component.destroyed || !component.owner.activeInHierarchy) return;
        var messages = Messages.For(component.GetType());
        if (!component.awoken) { component.awoken = true; Call(component, messages.Awake); }
        if (!component.destroyed && !component.enableCalled && component.owner.activeInHierarchy) { component.enableCalled = true; Call(component, messages.OnEnable); }
    }

    internal static void Sleep(Component component)
    {
        if (component is MonoBehaviour behaviour && !behaviour.gameObject.activeInHierarchy) Coroutine.StopAll(behaviour);
        if (!component.enableCalled) return;
        component.enableCalled = false;
        Call(component, Messages.For(component.GetType()).OnDisable);
    }

    internal static void ActiveChanged(GameObject go, bool wasActive)
    {
        if (go.activeInHierarchy == wasActive) return;
        if (wasActive) foreach (var g in go.Hierarchy().ToArray()) foreach (var c in g.components.ToArray()) Sleep(c);
        else Wake(go);
    }

    public static void RunFrame(float deltaTime = 1f / 60f)
    {
        context.Install();
        Time.Advance(deltaTime);
        Input.BeginFrame();
        context.RunPending();
        looping.RemoveAll(c => c.destroyed);
        var frame = looping.ToArray();
        foreach (var c in frame) if (!c.destroyed && c.enableCalled && !c.started) { c.started = true; Call(c, Messages.For(c.GetType()).Start); }
        foreach (var c in frame) if (!c.destroyed && c.enableCalled && c.started) Call(c, Messages.For(c.GetType()).Update);
        Coroutine.ResumeAll();
        foreach (var c in frame) if (!c.destroyed && c.enableCalled && c.started) Call(c, Messages.For(c.GetType()).LateUpdate);
        AfterLateUpdate?.Invoke(deltaTime);
        for (int i = 0; i < pendingDestroys.Count; i++)
            if (pendingDestroys[i].time <= Time.time) { var target = pendingDestroys[i].target; pendingDestroys.RemoveAt(i--); target.DestroyNow(); }
        Input.EndFrame();
    }

    public static void RunSeconds(float seconds, float deltaTime = 1f / 60f) { for (float elapsed = 0; elapsed < seconds - deltaTime * 0.001f; elapsed += deltaTime) RunFrame(deltaTime); }

    public static void Reset()
    {
        Resetting?.Invoke();
        deferDepth = 0;
        foreach (var go in gameObjects.ToArray()) if (go.transform.parent is null) go.DestroyNow();
        gameObjects.Clear(); looping.Clear(); pendingDestroys.Clear();
        Coroutine.StopAll(null);
        SceneManager.Reset(); Input.Reset(); Time.Reset(); Resources.Clear();
        BeforeAwake = null;
        QuitRequested = false;
        context.Clear();
        context.Install();
    }
}

sealed class MainThreadContext : SynchronizationContext
{
    readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> queue = new();
    internal void Install() => SetSynchronizationContext(this);
    internal void Clear() => queue.Clear();
    public override SynchronizationContext CreateCopy() => this;
    public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
    internal void RunPending()
    {
        for (int count = queue.Count; count > 0 && queue.TryDequeue(out var work); count--)
            try { work.callback(work.state); } catch (Exception e) { Debug.LogException(e); }
    }
}

public static class Time
{
    public static float deltaTime { get; private set; }
    public static float time { get; private set; }
    public static int frameCount { get; private set; }
    internal static void Advance(float delta) { deltaTime = delta; time += delta; frameCount++; }
    internal static void Reset() { deltaTime = time = 0; frameCount = 0; }
}

public class YieldInstruction { }
public class AsyncOperation : YieldInstruction { }

public sealed class Coroutine : YieldInstruction
{
    static readonly List<Coroutine> running = new();
    readonly Stack<IEnumerator> stack = new();
    MonoBehaviour owner;
    object waitingFor;
    int steppedFrame;
    internal bool done;

    internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
    {
        var coroutine = new Coroutine { owner = owner };
        coroutine.stack.Push(routine);
        running.Add(coroutine);
        coroutine.Step();
        return coroutine;
    }

    internal static void StopAll(MonoBehaviour owner) { foreach (var c in running) if (owner is null || c.owner == (object)owner) c.done = true; }

    internal static void ResumeAll()
    {
        foreach (var c in running.ToArray())
        {
            if (c.done || c.steppedFrame == Time.frameCount) continue;
            if (!c.owner || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
            if (c.waitingFor is not Coroutine other || other.done) c.Step();
        }
        running.RemoveAll(c => c.done);
    }

    void Step()
    {
        steppedFrame = Time.frameCount;
        waitingFor = null;
        while (stack.Count > 0 && !done)
        {
            var top = stack.Peek();
            bool moved;
            try { moved = top.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); done = true; return; }
            if (!moved) { stack.Pop(); continue; }
            if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
            // Any yielded value other than a nested routine or an unfinished Coroutine resumes on
            // the next frame, unlike Unity, where an AsyncOperation holds the coroutine until the
            // operation completes.
            waitingFor = top.Current;
            return;
        }
        done = true;
    }
}
