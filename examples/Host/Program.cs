// Host example: plays the Unity engine's part (boot, scenes built in code, frame loop, typed input) for the game's scripts.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace Hellmets.Host
{
    /// <summary>
    /// Loads the scene from `--scene NAME` (default: the game), then reads one command per line
    /// from standard input and runs one frame after each, until the input ends or the game quits.
    /// </summary>
    public static class Program
    {
        private const float FrameTime = 1f / 60f;

        public static int Main(string[] args)
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            int index = Array.IndexOf(args, "--scene");
            string scene = index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
            HostScenes.CreateRoot();
            HostScenes.RegisterAll();
            if (scene == null) HostScenes.LoadGame();
            else SceneManager.LoadScene(scene);
            EngineLoop.RunFrame(FrameTime);

            string line;
            while (!EngineLoop.QuitRequested && (line = Console.ReadLine()) != null)
            {
                if (!Execute(line.Trim())) break;
                EngineLoop.RunFrame(FrameTime);
            }

            if (EngineLoop.QuitRequested) Console.WriteLine("[Host] Application.Quit: the host stops.");
            EngineLoop.Reset();
            return 0;
        }

        private static bool Execute(string line)
        {
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space);
            string argument = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (command.ToLowerInvariant())
            {
                case "": break;
                case "press": WithKey(argument, Input.PressKey); break;
                case "hold": WithKey(argument, key => Input.SetKey(key, true)); break;
                case "release": WithKey(argument, key => Input.SetKey(key, false)); break;
                case "click": Click(argument); break;
                case "type": Type(argument); break;
                case "run": Run(float.TryParse(argument, out float seconds) ? seconds : 1f); break;
                case "ui": PrintUi(); break;
                case "objects": PrintObjects(); break;
                case "quit": return false;
                default: Console.WriteLine($"[Host] unknown command '{command}' (press, hold, release, click, type, run, ui, objects, quit)"); break;
            }
            return true;
        }

        /// <summary>
        /// Key names as in KeyCode, case-insensitive; digits and "enter" also work (1 = Alpha1).
        /// </summary>
        private static void WithKey(string name, Action<KeyCode> action)
        {
            string code = name.Length == 1 && char.IsDigit(name[0]) ? "Alpha" + name : name.Equals("enter", StringComparison.OrdinalIgnoreCase) ? "Return" : name;
            if (!int.TryParse(code, out _) && Enum.TryParse(code, true, out KeyCode key) && key != KeyCode.None) action(key);
            else Console.WriteLine($"[Host] unknown key '{name}'");
        }

        /// <summary>
        /// Frames at 60 fps in real time (the network needs the time to pass); the command's own frame is the last.
        /// </summary>
        private static void Run(float seconds)
        {
            var clock = Stopwatch.StartNew();
            int frames = (int)Math.Round(seconds / FrameTime);
            for (int frame = 1; frame < frames && !EngineLoop.QuitRequested; frame++)
            {
                EngineLoop.RunFrame(FrameTime);
                int wait = (int)(frame * FrameTime * 1000f - clock.ElapsedMilliseconds);
                if (wait > 0) Thread.Sleep(wait);
            }
        }

        /// <summary>
        /// A mouse click reaches the input first (one frame), then the UI button with that text.
        /// </summary>
        private static void Click(string text)
        {
            Input.ClickMouse(0);
            EngineLoop.RunFrame(FrameTime);
            if (text.Length == 0) return;
            Button button = Documents().SelectMany(Visible<Button>)
                .FirstOrDefault(b => b.enabledInHierarchy && string.Equals(b.text, text, StringComparison.OrdinalIgnoreCase));
            if (button == null) Console.WriteLine($"[Host] no visible, enabled button '{text}'");
            else button.Click();
        }

        /// <summary>
        /// `type TEXT` fills the focused (else the first) visible text field; `type LABEL=TEXT` the one with that label or name.
        /// </summary>
        private static void Type(string argument)
        {
            List<TextField> fields = Documents().SelectMany(Visible<TextField>).ToList();
            int equals = argument.IndexOf('=');
            TextField field = equals > 0 ? fields.FirstOrDefault(f => f.label == argument.Substring(0, equals) || f.name == argument.Substring(0, equals)) : null;
            string text = field != null ? argument.Substring(equals + 1) : argument;
            field ??= fields.FirstOrDefault(f => f.focusController?.focusedElement == f) ?? fields.FirstOrDefault();
            if (field == null) Console.WriteLine("[Host] no visible text field");
            else field.value = text;
        }

        private static UIDocument[] Documents() => Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.InstanceID);

        private static IEnumerable<T> Visible<T>(UIDocument document) where T : VisualElement =>
            document.rootVisualElement.Query<T>().ToList().Where(e => e.resolvedStyle.display == DisplayStyle.Flex && e.visible);

        private static void PrintUi()
        {
            foreach (UIDocument document in Documents())
            {
                List<string> lines = Visible<VisualElement>(document).Select(Describe).Where(text => text != null).ToList();
                if (lines.Count == 0) continue;
                Console.WriteLine($"[{document.name}]");
                foreach (string text in lines) Console.WriteLine("  " + text);
            }
        }

        private static string Describe(VisualElement element)
        {
            string focus = element.focusController?.focusedElement == element ? " (focused)" : "";
            switch (element)
            {
                case Button button: return $"[{button.text}]{(button.enabledInHierarchy ? "" : " (disabled)")}{focus}";
                case TextElement label: return string.IsNullOrEmpty(label.text) ? null : label.text;
                case TextField field: return $"{field.label ?? field.name}: \"{field.value}\"{focus}";
                default: return null;
            }
        }

        private static void PrintObjects()
        {
            foreach (Transform root in Object.FindObjectsByType<Transform>(FindObjectsSortMode.InstanceID).Where(t => !t.parent))
                PrintObject(root, 0);
        }

        private static void PrintObject(Transform transform, int depth)
        {
            GameObject go = transform.gameObject;
            IEnumerable<string> components = go.GetComponentsInChildren<Component>()
                .Where(c => c.gameObject == go && !(c is Transform)).Select(c => c.GetType().Name);
            Vector3 p = transform.position, r = transform.eulerAngles;
            Console.WriteLine($"{new string(' ', depth * 2)}{go.name} [{string.Join(", ", components)}] " +
                $"pos ({p.x:0.##}, {p.y:0.##}, {p.z:0.##}) rot ({r.x:0.#}, {r.y:0.#}, {r.z:0.#})");
            foreach (Transform child in transform)
                if (child.gameObject.activeInHierarchy) PrintObject(child, depth + 1);
        }
    }
}
