/*
 * Checks the plugin end to end through the stubs: each test clears the world, points the config
 * folder at a fresh temp directory and captures console output, then adds canvases, starts the
 * plugin as the loader would and drives frames, key presses, scene loads and file edits.
 * Assertions read back the CanvasScaler on each canvas, the saved .cfg text, the captured log and
 * the text GUI drew. The engine stubs and the plugin keep static state, so every test begins by
 * destroying all live objects and the assembly turns off parallel runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

// The plugin's state is static, so its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindowCanvasScaler.Tests
{
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// A fresh folder for each test, since xUnit builds a new instance per test; Dispose
        /// deletes it with everything the plugin wrote.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("canvas-scaler-").FullName;
        /// <summary>
        /// Receives all console output once the constructor redirects it, which is where the logger
        /// stub writes; tests search it for log lines.
        /// </summary>
        private readonly StringWriter _log = new();

        public PluginTests()
        {
            CleanWorld();
            // Must be set before any plugin is made, because the plugin base reads
            // Paths.ConfigPath in its constructor to place the .cfg.
            BepInEx.Paths.ConfigPath = _dir;
            Console.SetOut(_log);
        }

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Matches the name the plugin base builds: the GUID plus ".cfg" in the config folder.
        /// </summary>
        private string CfgPath => Path.Combine(_dir, Plugin.PluginGuid + ".cfg");
        private string Cfg => File.ReadAllText(CfgPath);

        // Destroys what the test before left, the plugin's host object among it.
        private static void CleanWorld()
        {
            // Loading a scene destroys every object of the scene active before it; the loop then
            // removes what is left, such as objects kept in DontDestroyOnLoad.
            SceneManager.LoadScene("Main");
            foreach (var o in Resources.FindObjectsOfTypeAll<UnityEngine.Object>()) UnityEngine.Object.DestroyImmediate(o);
        }

        // As BepInEx does, with the .cfg that the user left, if any.
        private void Start(string cfg = null)
        {
            // Written before the plugin is made, because the config stub reads the file only once,
            // in its constructor.
            if (cfg != null) File.WriteAllText(CfgPath, cfg);
            new Plugin().Load();
        }

        private static Canvas AddCanvas(string name, RenderMode mode = RenderMode.ScreenSpaceOverlay)
        {
            var canvas = new GameObject(name).AddComponent<Canvas>();
            canvas.renderMode = mode;
            return canvas;
        }

        private static void Press(KeyCode key)
        {
            Engine.Press(key);
            Engine.Frame();
        }

        // Runs frames in real time until the watcher's reload has been applied.
        private static void FramesUntil(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            // Stops after 10 seconds of real time and asserts, so a reload that never lands fails
            // the test instead of hanging it.
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                Engine.Frame();
                // The pause lets real time pass between frames, which the file watcher needs to
                // see the edit.
                Thread.Sleep(10);
            }
            Assert.True(done());
        }

        private static void AssertScaled(Canvas canvas, int width, int height)
        {
            var cs = canvas.GetComponent<CanvasScaler>();
            Assert.Equal(CanvasScaler.ScaleMode.ScaleWithScreenSize, cs.uiScaleMode);
            Assert.Equal((width, height), ((int)cs.referenceResolution.x, (int)cs.referenceResolution.y));
            Assert.Equal(0.5f, cs.matchWidthOrHeight);
        }

        private static void AssertUntouched(Canvas canvas) => Assert.Null(canvas.GetComponent<CanvasScaler>());

        [Fact]
        public void Start_LeavesDescribedConfigWithHeaderOnce_AndUsesItsValues()
        {
            Start();
            // Each setting must be saved with at least one comment line directly above it.
            foreach (var key in new[] { "Enabled", "Verbose", "LogTicks", "ReferenceWidth", "ReferenceHeight",
                "MatchWidthOrHeight", "UiScaleMultiplier", "IncludeWorldSpaceCanvases", "ActiveSceneOnly",
                "CanvasInclude", "CanvasExclude", "RescanEveryMilliseconds", "Toggle", "ScaleUp", "ScaleDown" })
                Assert.Matches($"# .*\n{key} = ", Cfg);
            Assert.Single(Regex.Matches(Cfg, "# Version: "));

            // Only the value changes; after a second start reads it, 1920/1.25 = 1536 by 1080/1.25
            // = 864 is expected.
            File.WriteAllText(CfgPath, Cfg.Replace("UiScaleMultiplier = 1", "UiScaleMultiplier = 1.25"));
            CleanWorld();
            var canvas = AddCanvas("HUD");
            Start();

            // Starting over an existing file must not add a second header.
            Assert.Single(Regex.Matches(Cfg, "# Version: "));
            AssertScaled(canvas, 1536, 864);
        }

        [Fact]
        public void Scaling_ReachesEveryCanvas_LaterOnes_AndANewScenes()
        {
            var bare = AddCanvas("HUD");
            var own = AddCanvas("Menu");
            own.gameObject.AddComponent<CanvasScaler>();
            Start();
            // A canvas without a scaler gets one, and a canvas with its own scaler has it
            // rewritten.
            AssertScaled(bare, 1920, 1080);
            AssertScaled(own, 1920, 1080);

            var later = AddCanvas("Popup");
            // 2.1 s of game time must be enough for the periodic rescan to reach a canvas created
            // after Load.
            Engine.Run(2.1f);
            AssertScaled(later, 1920, 1080);

            SceneManager.LoadScene("Level");
            var inLevel = AddCanvas("LevelHUD");
            // A canvas in a newly loaded scene is expected to be scaled after a single frame.
            Engine.Frame();
            AssertScaled(inLevel, 1920, 1080);
            Assert.Contains("[SceneChange] 'Main' -> 'Level'", _log.ToString());
            // Verbose and LogTicks are off by default.
            Assert.DoesNotContain("Configured CanvasScaler", _log.ToString());
            Assert.DoesNotContain("[Tick]", _log.ToString());
        }

        [Fact]
        public void Filters_RenderModeSceneAndNameTokens()
        {
            var world = AddCanvas("WorldHUD", RenderMode.WorldSpace);
            var kept = AddCanvas("KeptMenu");
            UnityEngine.Object.DontDestroyOnLoad(kept.gameObject);
            Start();
            // By default, world-space canvases and those moved to DontDestroyOnLoad stay
            // untouched.
            AssertUntouched(world);
            AssertUntouched(kept);

            CleanWorld();
            world = AddCanvas("WorldHUD", RenderMode.WorldSpace);
            kept = AddCanvas("KeptMenu");
            UnityEngine.Object.DontDestroyOnLoad(kept.gameObject);
            var debug = AddCanvas("MenuDebug");
            var other = AddCanvas("Other");
            // Include tokens are split on ';' and ',' and compared with case ignored, so HUD
            // matches "hud" and KeptMenu "MENU"; MenuDebug also matches "MENU", but the exclude
            // token "debug" wins, and Other matches no include token.
            Start("[Filter]\nIncludeWorldSpaceCanvases = true\nActiveSceneOnly = false\n" +
                  "CanvasInclude = hud; MENU,\nCanvasExclude = debug\n");
            AssertScaled(world, 1920, 1080);
            AssertScaled(kept, 1920, 1080);
            AssertUntouched(debug);
            AssertUntouched(other);
        }

        [Fact]
        public void ToggleKey_RevertsAndSavesOff_ThenAppliesAgain()
        {
            var bare = AddCanvas("HUD");
            var own = AddCanvas("Menu");
            own.gameObject.AddComponent<CanvasScaler>();
            Start();

            // F9 is the default toggle: the scaler the plugin added goes, the canvas's own scaler
            // returns to its earlier values, here the stub's 800x600 with match 0, and Enabled =
            // false is saved.
            Press(KeyCode.F9);
            AssertUntouched(bare);
            var cs = own.GetComponent<CanvasScaler>();
            Assert.Equal(CanvasScaler.ScaleMode.ConstantPixelSize, cs.uiScaleMode);
            Assert.Equal((800f, 600f, 0f), (cs.referenceResolution.x, cs.referenceResolution.y, cs.matchWidthOrHeight));
            Assert.Matches("(?m)^Enabled = false$", Cfg);

            // A second press applies scaling again to both canvases.
            Press(KeyCode.F9);
            AssertScaled(bare, 1920, 1080);
            AssertScaled(own, 1920, 1080);
        }

        [Fact]
        public void ScaleKeys_StepOnTheGrid_SaveAndApply()
        {
            var canvas = AddCanvas("HUD");
            // 1.03 lies off the 0.05 grid that the scale keys step on.
            Start("[CanvasScaler]\nUiScaleMultiplier = 1.03\n");

            // F11 is expected to land on 1.1, not 1.08, giving 1920/1.1 ≈ 1745 by 1080/1.1 ≈ 982.
            Press(KeyCode.F11);
            Assert.Matches("(?m)^UiScaleMultiplier = 1.1$", Cfg);
            AssertScaled(canvas, 1745, 982);

            // F10 goes one step down to 1.05, giving 1920/1.05 ≈ 1829 by 1080/1.05 ≈ 1029.
            Press(KeyCode.F10);
            Assert.Matches("(?m)^UiScaleMultiplier = 1.05$", Cfg);
            AssertScaled(canvas, 1829, 1029);
        }

        [Fact]
        public void ScaleKeys_AtTheBounds_ChangeAndSaveNothing()
        {
            // At the upper bound 5, F11, and at the lower bound 0.1, F10, must leave the file
            // unchanged byte for byte and the width at 1920/5 = 384 or 1920/0.1 = 19200.
            foreach (var (multiplier, key, width, height) in new[] { ("5", KeyCode.F11, 384, 216), ("0.1", KeyCode.F10, 19200, 10800) })
            {
                CleanWorld();
                var canvas = AddCanvas("HUD");
                Start($"[CanvasScaler]\nUiScaleMultiplier = {multiplier}\n");
                var before = Cfg;

                Press(key);
                Assert.Equal(before, Cfg);
                AssertScaled(canvas, width, height);
            }
        }

        [Fact]
        public void KeysPressedInAFrameWhereTheTimerIsDue_AreHandledOnce()
        {
            var canvas = AddCanvas("HUD");
            Start();

            Engine.Press(KeyCode.F9);
            Engine.Press(KeyCode.F11);
            // A frame this long makes the 0.25 s timer run Tick beside Update.
            Engine.Frame(0.25f);

            // Each key must take effect once even though Input.Down holds both for the whole
            // frame: a second toggle would turn scaling back on, and a second step would give 1.1.
            Assert.Matches("(?m)^Enabled = false$", Cfg);
            Assert.Matches("(?m)^UiScaleMultiplier = 1.05$", Cfg);
            AssertUntouched(canvas);
        }

        [Fact]
        public void EditedConfig_IsReloadedWhileFramesRun()
        {
            var canvas = AddCanvas("HUD");
            Start();

            // Written straight to disk while the plugin runs; a multiplier of 2 halves the
            // reference to 960x540 once the reload lands.
            File.WriteAllText(CfgPath, Cfg.Replace("UiScaleMultiplier = 1", "UiScaleMultiplier = 2"));
            FramesUntil(() => canvas.GetComponent<CanvasScaler>().referenceResolution.x == 960);
            AssertScaled(canvas, 960, 540);

            // Turning Enabled off in the file must remove the scaler the plugin added.
            File.WriteAllText(CfgPath, Cfg.Replace("Enabled = true", "Enabled = false"));
            FramesUntil(() => canvas.GetComponent<CanvasScaler>() == null);
            Assert.Contains("Config file changed on disk; reloading...", _log.ToString());
        }

        [Fact]
        public void HotkeysFromConfig_IgnoreCase_AndUnknownNamesFallBack()
        {
            var canvas = AddCanvas("HUD");
            // "backquote" must match KeyCode.BackQuote with case ignored, and the unknown ScaleUp
            // name must fall back to F11.
            Start("[Hotkeys]\nToggle = backquote\nScaleUp = NoSuchKey\n");

            // Once Toggle is rebound, F9 does nothing, so scaling stays on.
            Press(KeyCode.F9);
            AssertScaled(canvas, 1920, 1080);
            Press(KeyCode.BackQuote);
            AssertUntouched(canvas);
            Press(KeyCode.F11);
            Assert.Matches("(?m)^UiScaleMultiplier = 1.05$", Cfg);
        }

        [Fact]
        public void Logging_VerboseCanvasLines_AndHeartbeat()
        {
            AddCanvas("HUD");
            Start("[Logging]\nVerbose = true\nLogTicks = true\n");
            // 1.1 s of game time must be enough for at least one heartbeat line.
            Engine.Run(1.1f);

            Assert.Contains("Configured CanvasScaler on 'HUD' (mode=ScreenSpaceOverlay, ref=(1920.0, 1080.0), match=0.50)", _log.ToString());
            Assert.Contains("[Tick] scene='Main' buildIndex=0 configured=1", _log.ToString());
        }

        [Fact]
        public void Toast_ShowsTheKeyPress_ThenGoes()
        {
            Start();
            Press(KeyCode.F9);
            // In the frame of the key press, the toast is the only text drawn.
            Assert.Equal(new[] { "UI Scaler: Disabled (reverted)" }, GUI.Drawn);

            // After 1.6 s of frames, the toast must be gone.
            Engine.Run(1.6f);
            Assert.Empty(GUI.Drawn);
        }

        [Fact]
        public void Config_ClampsOutOfRangeValues_AndKeepsDefaultsForUnreadableOnes()
        {
            var canvas = AddCanvas("HUD");
            // "wide" can't be parsed, so ReferenceWidth keeps 1920; 9 is clamped to the upper
            // bound 5, giving 1920/5 = 384 by 1080/5 = 216, and both resulting values are saved.
            Start("[CanvasScaler]\nReferenceWidth = wide\nUiScaleMultiplier = 9\n");

            AssertScaled(canvas, 384, 216);
            Assert.Matches("(?m)^ReferenceWidth = 1920$", Cfg);
            Assert.Matches("(?m)^UiScaleMultiplier = 5$", Cfg);
        }

        [Fact]
        public void RevertAll_CleansEntriesOfCanvasesUnloadedWithTheirScene()
        {
            AddCanvas("HUD");
            Start();
            // Loading Level destroys HUD along with Main, so the plugin's record of it is stale
            // when F9 reverts.
            SceneManager.LoadScene("Level");

            Press(KeyCode.F9);
            Assert.Contains("Reverted 0 canvases; cleaned 1 stale entries.", _log.ToString());
        }
    }
}
