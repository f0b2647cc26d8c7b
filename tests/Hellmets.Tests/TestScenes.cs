global using System.Collections.Generic;
global using System.Linq;
global using UnityEngine;
global using Xunit;
global using static Hellmets.Tests.TestScenes;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Hellmets.Services.Exceptions;
using Hellmets.Host;
using Reflex.Core;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace Hellmets.Tests;

// Shared steps: the host's game scenes, frame pumping and UI lookups.
internal static class TestScenes
{
    public static Container StartHost(bool loadGame = true)
    {
        Container container = HostScenes.CreateRoot();
        HostScenes.RegisterAll();
        if (loadGame) HostScenes.LoadGame();
        return container;
    }

    // Sets a serialized field, as the inspector does.
    public static T Set<T>(this T target, string field, object value)
    {
        for (Type type = target.GetType(); ; type = type.BaseType)
            if (type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) is FieldInfo info) { info.SetValue(target, value); return target; }
    }

    public static T First<T>() where T : Object => Object.FindFirstObjectByType<T>();

    public static T[] All<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None);

    public static VisualElement Root(Component screen) => screen.GetComponent<UIDocument>().rootVisualElement;

    public static bool Shown(VisualElement element) => element.resolvedStyle.display == DisplayStyle.Flex;

    public static Button ButtonOf(VisualElement root, string text) => root.Query<Button>().ToList().Single(b => b.text == text);

    public static string[] Texts(VisualElement root, string className) => root.Query<Label>(className: className).ToList().Select(l => l.text).ToArray();

    // Pumps frames (or the given pump) until done; never blocks on a task.
    public static void Until(Func<bool> done, Action pump = null)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed.TotalSeconds < 15, "timed out");
            if (pump == null) EngineLoop.RunFrame();
            else pump();
            Thread.Sleep(10);
        }
    }

    // A service call on the engine's main thread, pumping frames until it is done.
    public static void Run(Func<Task> call)
    {
        EngineLoop.RunFrame();
        Task task = call();
        Until(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

    public static T Run<T>(Func<Task<T>> call)
    {
        T result = default;
        Run(async () => { result = await call(); });
        return result;
    }

    public static int Refused(Func<Task> call) => Assert.Throws<ApiException>(() => Run(call)).StatusCode;

    // The call throws at once instead of returning a faulted task.
    public static T ThrowsAtCall<T>(Func<Task> call) where T : Exception => Assert.IsType<T>(Record.Exception(() => { call(); }));
}
