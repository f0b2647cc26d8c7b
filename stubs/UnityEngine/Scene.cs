// Stand-in for the Unity engine: UnityEngine.SceneManagement, plus the one-type namespaces UnityEngine.Audio and UnityEngine.Serialization.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        static readonly Dictionary<string, Action> registered = new();
        static readonly List<string> loaded = new();
        static string active, building;
        static List<GameObject> built;

        public static void RegisterScene(string name, Action build) => registered[name] = build;
        internal static string SceneForNewObjects(GameObject go) { built?.Add(go); return building ?? active; }
        internal static void Reset() { loaded.Clear(); active = building = null; built = null; }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// Loads at once by running the registered build. Unity finishes a LoadScene call on the
        /// next frame.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (!registered.TryGetValue(sceneName, out var build)) { Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been registered."); return; }
            if (mode == LoadSceneMode.Single) foreach (var name in loaded.ToArray()) UnloadSceneAsync(name);
            loaded.Add(sceneName);
            if (mode == LoadSceneMode.Single || active is null) active = sceneName;
            string outerBuilding = building;
            var outerBuilt = built;
            var created = built = new List<GameObject>();
            building = sceneName;
            EngineLoop.deferDepth++;
            try { build(); }
            finally { EngineLoop.deferDepth--; building = outerBuilding; built = outerBuilt; outerBuilt?.AddRange(created); }
            if (EngineLoop.deferDepth > 0) return;
            var roots = created.Where(g => g && g.transform.parent is null).ToArray();
            foreach (var root in roots) EngineLoop.BeforeAwake?.Invoke(root);
            foreach (var root in roots) if (root) EngineLoop.Wake(root);
        }

        /// <summary>
        /// Destroys the scene's root objects at once. Unity unloads over later frames.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            if (!loaded.Remove(sceneName)) return null;
            foreach (var go in EngineLoop.gameObjects.ToArray()) if (go.scene == sceneName && go.transform.parent is null) go.DestroyNow();
            if (active == sceneName) active = loaded.FirstOrDefault();
            return new AsyncOperation();
        }
    }
}

namespace UnityEngine.Audio
{
    public abstract class AudioResource : Object { }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class FormerlySerializedAsAttribute : Attribute { public FormerlySerializedAsAttribute(string oldName) { } }
}
