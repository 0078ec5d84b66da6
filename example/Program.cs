// The project's start. It plays BepInEx's part (it creates the plugin and calls Load) and the
// game's part (canvases, scenes, key presses and frames), through the stand-ins in stubs/, driven
// by one command a line on standard input.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace WindowCanvasScaler.Example
{
    internal static class Program
    {
        private const string Usage =
            "usage: canvas NAME [world|camera] [scaler] [keep] | scene NAME | key NAME | wait SECONDS | show";

        private static void Main(string[] args)
        {
            BepInEx.Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
            Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            new Plugin().Load();

            string line;
            while ((line = Console.ReadLine()) != null) Run(line);
        }

        // Frames run only where a command says so: the game stands still while a line is typed.
        private static void Run(string command)
        {
            var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var options = words.Skip(2).ToArray();
            switch (words.FirstOrDefault())
            {
                case null:
                    break;
                case "canvas" when words.Length >= 2 && options.All(o => o is "world" or "camera" or "scaler" or "keep"):
                    AddCanvas(words[1], options);
                    break;
                case "scene" when words.Length == 2:
                    SceneManager.LoadScene(words[1]);
                    Engine.Frame();
                    break;
                case "key" when words.Length == 2 && Enum.TryParse<KeyCode>(words[1], true, out var key) && Enum.IsDefined(key):
                    Engine.Press(key);
                    Engine.Frame();
                    break;
                case "wait" when words.Length == 2 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && seconds >= 0:
                    Wait(seconds);
                    break;
                case "show" when words.Length == 1:
                    Show();
                    break;
                default:
                    Console.WriteLine(Usage);
                    break;
            }
        }

        // Frames in real time, about 60 a second, so that the plugin's file watcher sees edits.
        private static void Wait(float seconds)
        {
            var clock = Stopwatch.StartNew();
            var last = TimeSpan.Zero;
            while (last.TotalSeconds < seconds)
            {
                Thread.Sleep(16);
                var now = clock.Elapsed;
                Engine.Frame((float)(now - last).TotalSeconds);
                last = now;
            }
        }

        private static void AddCanvas(string name, string[] options)
        {
            var canvas = new GameObject(name).AddComponent<Canvas>();
            canvas.renderMode = options.Contains("world") ? RenderMode.WorldSpace
                : options.Contains("camera") ? RenderMode.ScreenSpaceCamera
                : RenderMode.ScreenSpaceOverlay;
            // A new scaler holds the engine's defaults: ConstantPixelSize, 800x600, match 0.
            if (options.Contains("scaler")) canvas.gameObject.AddComponent<CanvasScaler>();
            if (options.Contains("keep")) UnityEngine.Object.DontDestroyOnLoad(canvas.gameObject);
        }

        private static void Show()
        {
            foreach (var canvas in Resources.FindObjectsOfTypeAll<Canvas>())
            {
                var cs = canvas.GetComponent<CanvasScaler>();
                var scaler = cs == null
                    ? "no CanvasScaler"
                    : FormattableString.Invariant($"{cs.uiScaleMode} {cs.referenceResolution.x}x{cs.referenceResolution.y}, match {cs.matchWidthOrHeight:0.00}");
                Console.WriteLine($"canvas {canvas.name}: scene {canvas.gameObject.scene.name}, {canvas.renderMode}, {scaler}");
            }
            Console.WriteLine("on screen: " + (GUI.Drawn.Count == 0 ? "nothing" : string.Join(" | ", GUI.Drawn)));
        }
    }
}
