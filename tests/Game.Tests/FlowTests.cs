/*
 * Tests of the level flow, each building a small scene or loading a registered one, advancing
 * simulated time with EngineLoop.Run or Step, and then asserting overlay alphas, the active scene,
 * load counts or animator states at chosen moments. Most timings bracket a transition: one run
 * stops just before an expected change and the next stops just after it. The Alpha and Overlay
 * helpers read the fade images by name or from LevelManager's children, and IntroLevel builds the
 * scene that the two intro tests share.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// The level flow through LevelManager, ScreenFader and SceneFadeIn, the level
    /// exits, and the intro cinematic, on the example's scenes (GameScenes) or pieces built here.
    /// </summary>
    public class FlowTests
    {
        /// <summary>
        /// xUnit creates a fresh instance for each test, so every test starts from a reset loop
        /// with the example scenes registered again.
        /// </summary>
        public FlowTests()
        {
            EngineLoop.Reset();
            GameScenes.Register();
        }

        /// <summary>Alpha of the first active Image on a GameObject of this name (null when none is active).</summary>
        private static float? Alpha(string name) => GameObject.Find(name)?.GetComponent<Image>().color.a;

        /// <summary>LevelManager's own full-screen overlay.</summary>
        private static float Overlay => LevelManager.Instance.GetComponentInChildren<Image>().color.a;

        /// <summary>A trigger box at <paramref name="center"/> carrying T (LevelExit, LevelExitTrigger).</summary>
        private static T Zone<T>(Vector3 center) where T : Component =>
            TestWorld.TriggerBox<T>(center, new Vector3(3f, 3f, 4f));

        // ── Level exits ───────────────────────────────────────────────────────

        [Fact]
        public void LevelExitWithoutALevelManagerFadesToBlackLoadsItsSceneAndLeavesNoCoverBehind()
        {
            // The character stands at the origin and the exit box is centred one unit above it, so
            // the box (1.5 units of half-height) already contains the character on the first
            // frame.
            EngineLoop.Build(() =>
            {
                TestWorld.Ground();
                TestWorld.Character(Vector3.zero);
                Zone<LevelExit>(new Vector3(0f, 1f, 0f));
            });
            // The runs add up: the panel is still absent at 0.4 s, partly dark at 0.9 s, and by
            // 1.7 s the main menu has loaded.
            EngineLoop.Run(0.4f);
            Assert.Null(Alpha("FadePanel"));            // the 0.5 s hold has not passed yet

            EngineLoop.Run(0.5f);
            Assert.InRange(Alpha("FadePanel").Value, 0.1f, 0.9f);
            EngineLoop.Run(0.8f);
            Assert.Equal(GameScenes.MainMenu, TestWorld.ActiveScene);
            Assert.Null(GameObject.Find("LevelExitFade"));
        }

        [Fact]
        public void LinkedLevelExitsWithoutALevelManagerLoadTheirSceneOnce()
        {
            int loads = 0;
            // Counts every scene load raised after this subscription, which includes the one the
            // linked exits start.
            SceneManager.sceneLoaded += (s, m) => loads++;
            EngineLoop.Build(() =>
            {
                TestWorld.Ground();
                TestWorld.Character(Vector3.zero);
                // Both exits share a centre and name each other as partners, so the character is
                // inside both at once. Over 2 s this must still produce a single load.
                var a = Zone<LevelExit>(new Vector3(0f, 1f, 0f));
                var b = Zone<LevelExit>(new Vector3(0f, 1f, 0f));
                TestWorld.Set(a, "partnerExits", new[] { b });
                TestWorld.Set(b, "partnerExits", new[] { a });
            });
            EngineLoop.Run(2f);
            Assert.Equal(1, loads);
        }

        [Fact]
        public void LinkedLevelExitsWaitForBothAndLoadTheNextLevelOnceThroughTheLevelManager()
        {
            // Loading the level and running a second first lets its LevelManager and the two
            // characters exist before the exits are added.
            SceneManager.LoadScene(GameScenes.Level);
            EngineLoop.Run(1f);
            int loads = 0;
            SceneManager.sceneLoaded += (s, m) => loads++;
            LevelExit top = null, bottom = null;
            EngineLoop.Build(() =>
            {
                top = Zone<LevelExit>(new Vector3(-10f, 3f, 0f));          // around Divided Black
                bottom = Zone<LevelExit>(new Vector3(10f, -19f, 0f));      // away from Divided White
                TestWorld.Set(top, "partnerExits", new[] { bottom });
                TestWorld.Set(bottom, "partnerExits", new[] { top });
            });
            // With only the top exit occupied, a second of running leaves the overlay clear,
            // because the partnered exit is still empty.
            EngineLoop.Run(1f);
            Assert.Equal(0f, Overlay);

            // Moving the bottom exit to x −10 puts it under the top one. Within 0.9 s the overlay
            // is darkening but the scene has not changed yet.
            bottom.transform.position = new Vector3(-10f, -19f, 0f);
            EngineLoop.Run(0.9f);
            Assert.InRange(Overlay, 0.3f, 1f);
            Assert.Equal(GameScenes.Level, TestWorld.ActiveScene);
            // By 1.5 s after the move the next scene is active and only one load was counted. A
            // further second later the overlay has cleared again.
            EngineLoop.Run(0.6f);
            Assert.Equal(GameScenes.MainMenu, TestWorld.ActiveScene);    // the level is the build's last scene
            Assert.Equal(1, loads);
            EngineLoop.Run(1f);
            Assert.Equal(0f, Overlay);
        }

        [Fact]
        public void LevelExitTriggerIgnoresUntaggedBodiesAndLoadsTheNextLevelForThePlayer()
        {
            SceneManager.LoadScene(GameScenes.Level);
            EngineLoop.Run(1f);
            EngineLoop.Build(() =>
            {
                // The box spans y 1.5 to 4.5, and the crate starts at y 6 with a Rigidbody, so
                // gravity drops it through the box. It carries no tag, so the overlay stays clear.
                Zone<LevelExitTrigger>(new Vector3(20f, 3f, 0f));
                var crate = new GameObject("Crate");
                crate.transform.position = new Vector3(20f, 6f, 0f);
                crate.AddComponent<BoxCollider>();
                crate.AddComponent<Rigidbody>();
            });
            EngineLoop.Run(1f);
            Assert.Equal(0f, Overlay);

            // At y 2 the player character is inside the box, and within 1.2 s the next scene is
            // active.
            GameObject.Find("Divided Black").transform.position = new Vector3(20f, 2f, 0f);
            EngineLoop.Run(1.2f);
            Assert.Equal(GameScenes.MainMenu, TestWorld.ActiveScene);
        }

        // ── LevelManager ──────────────────────────────────────────────────────

        [Fact]
        public void OutroHoldsTheBlackScreenThenLoadsWhatFollows()
        {
            SceneManager.LoadScene(GameScenes.Level);
            EngineLoop.Run(1f);
            // SetFadeOpaque makes the overlay fully black at once, with no frame advanced.
            LevelManager.Instance.SetFadeOpaque();
            Assert.Equal(1f, Overlay);
            LevelManager.Instance.PlayOutroCutsceneThenLoad();
            LevelManager.Instance.LoadNextLevel();       // ignored: a load is already under way
            // The scene is still Level at 2.6 s and has become the main menu by 3.0 s, so the
            // black hold ends somewhere in that window.
            EngineLoop.Run(2.6f);
            Assert.Equal(GameScenes.Level, TestWorld.ActiveScene);
            Assert.Equal(1f, Overlay);
            EngineLoop.Run(0.4f);
            Assert.Equal(GameScenes.MainMenu, TestWorld.ActiveScene);
        }

        // ── ScreenFader and SceneFadeIn ───────────────────────────────────────

        [Fact]
        public void ScreenFaderFadesTheWholeScreenAHalfAndFlashesOnUnscaledTime()
        {
            ScreenFader fader = null;
            EngineLoop.Build(() => fader = new GameObject("ScreenFader").AddComponent<ScreenFader>());
            Image full = GameObject.Find("FadePanel_Full").GetComponent<Image>();
            Image top = GameObject.Find("FadePanel_Top").GetComponent<Image>();
            Image bot = GameObject.Find("FadePanel_Bot").GetComponent<Image>();
            // With the time scale at zero, every change the fader makes below has to come from
            // unscaled time, or the alphas would never move.
            Time.timeScale = 0f;

            // The fade runs from 0 to 1 over 0.5 s, so after 0.25 s the alpha sits near the
            // midpoint. By 0.55 s it is fully opaque.
            fader.StartCoroutine(fader.Fade(0f, 1f, 0.5f));
            EngineLoop.Run(0.25f);
            Assert.InRange(full.color.a, 0.4f, 0.6f);
            EngineLoop.Run(0.3f);
            Assert.Equal(1f, full.color.a);
            Assert.True(full.raycastTarget);             // a black screen blocks clicks

            // The colour takes effect before any step. The asserted (1, 0.5) fits dividing each
            // channel by the largest one, 4, rather than clamping, which would give (1, 1).
            fader.StartCoroutine(fader.FlashScreen(new Color(4f, 2f, 0f), 1f, 0.5f));
            Assert.Equal((1f, 0.5f), (full.color.r, full.color.g));   // (4, 2, 0) brought into range
            // Once the 0.5 s flash is over, the full panel is opaque black again.
            EngineLoop.Run(0.6f);
            Assert.Equal(new Color(0f, 0f, 0f, 1f), full.color);

            // The two coroutines run side by side, the top half fading in while the full panel
            // fades out. After 0.3 s the full panel no longer blocks raycasts.
            fader.StartCoroutine(fader.FadeHalf(true, 0f, 1f, 0.2f));
            fader.StartCoroutine(fader.Fade(1f, 0f, 0.2f));
            EngineLoop.Run(0.3f);
            Assert.Equal((1f, 0f, 0f), (top.color.a, bot.color.a, full.color.a));
            Assert.False(full.raycastTarget);
        }

        [Fact]
        public void CircularRevealOpensAHalfThroughItsShaderAndFallsBackToAFadeWithoutIt()
        {
            // The shipped shader in Resources: the half opens through the reveal material.
            ScreenFader fader = null;
            EngineLoop.Build(() => fader = new GameObject("ScreenFader").AddComponent<ScreenFader>());
            Image top = GameObject.Find("FadePanel_Top").GetComponent<Image>();
            top.color = Color.black;
            // Starting the reveal hides the top image straight away and moves the effect to a
            // RawImage named RevealPanel_Top.
            fader.StartCoroutine(fader.CircularRevealHalf(true, 0.5f, new Vector2(0.5f, 0.5f)));
            RawImage reveal = GameObject.Find("RevealPanel_Top").GetComponent<RawImage>();
            Assert.Equal(0f, top.color.a);
            EngineLoop.Run(0.25f);
            // Sampled at 0.25 s, the shader's _Progress has to lie at least 0.1 above zero and at
            // least 0.1 below its value at 0.55 s, which shows it rose steadily.
            float midway = reveal.material.GetFloat("_Progress");
            EngineLoop.Run(0.3f);
            Assert.InRange(midway, 0.1f, reveal.material.GetFloat("_Progress") - 0.1f);
            // Two more frames are enough for the finished reveal to switch its panel off.
            EngineLoop.Step(2);
            Assert.False(reveal.gameObject.activeSelf);

            // Without it, a plain fade.
            EngineLoop.Reset();
            // The shader file is renamed only while the fader is built, so it starts up without
            // the shader. The finally block renames the file back even if Build throws, so later
            // tests still find it.
            string file = Path.Combine(System.AppContext.BaseDirectory, "Resources", "Shaders", "CircularReveal.shader");
            File.Move(file, file + ".off");
            try { EngineLoop.Build(() => fader = new GameObject("ScreenFader").AddComponent<ScreenFader>()); }
            finally { File.Move(file + ".off", file); }
            Image bot = GameObject.Find("FadePanel_Bot").GetComponent<Image>();
            // Without the shader, the bottom half falls back to a plain alpha fade, halfway at
            // 0.25 s and at zero by 0.55 s.
            fader.StartCoroutine(fader.CircularRevealHalf(false, 0.5f, new Vector2(0.5f, 0.5f)));
            EngineLoop.Run(0.25f);
            Assert.InRange(bot.color.a, 0.3f, 0.7f);
            EngineLoop.Run(0.3f);
            Assert.Equal(0f, bot.color.a);
        }

        [Fact]
        public void SceneFadeInFadesTheSceneInUnlessALevelManagerOwnsTheFade()
        {
            // Alone, SceneFadeIn is nearly opaque after one frame, about half at 0.4 s, and has
            // removed its canvas by 0.9 s.
            EngineLoop.Build(() => new GameObject("SceneFadeIn").AddComponent<SceneFadeIn>());
            EngineLoop.Step();
            Assert.True(Alpha("FadePanel") > 0.95f);
            EngineLoop.Run(0.4f);
            Assert.InRange(Alpha("FadePanel").Value, 0.4f, 0.6f);
            EngineLoop.Run(0.5f);
            Assert.Null(GameObject.Find("SceneFadeInCanvas"));

            // With a LevelManager in the scene, no SceneFadeIn canvas appears at all.
            EngineLoop.Build(() =>
            {
                new GameObject("LevelManager").AddComponent<LevelManager>();
                new GameObject("SceneFadeIn").AddComponent<SceneFadeIn>();
            });
            EngineLoop.Step();
            Assert.Null(GameObject.Find("SceneFadeInCanvas"));
        }

        // ── Intro cinematic ───────────────────────────────────────────────────

        /// <summary>
        /// A level with an intro: the two characters (Black above, White below) with their animator
        /// states, the split cameras, a ScreenFader, and the IntroCinematic with its two cameras.
        /// </summary>
        private static void IntroLevel()
        {
            // White is the bottom character and Black the top one. The controller holds the four
            // state names that the InState checks below look for.
            var (_, black, white) = TestWorld.TwoCharacters();
            var states = new RuntimeAnimatorController(new[] { "Idle", "SleepLoop", "SleepingFinished", "TopStartAnimationFinished" }
                .Select(n => new AnimationClip { name = n }).ToArray());
            // Rigs one character, gives its Animator the shared controller, and adds the
            // LumoAnimator that the intro drives.
            LumoAnimator Lumo(Movement m)
            {
                TestWorld.Rig(m);
                m.GetComponent<Animator>().runtimeAnimatorController = states;
                return m.gameObject.AddComponent<LumoAnimator>();
            }
            new GameObject("ScreenFader").AddComponent<ScreenFader>();
            var intro = new GameObject("IntroCinematic").AddComponent<IntroCinematic>();
            // The fields are set by name. The cinematic cameras sit at y 1 for Black and y −9 for
            // White.
            TestWorld.Set(intro, "cinematicCamWhite", TestWorld.Cam("CinematicCamWhite", 0f, -9f));
            TestWorld.Set(intro, "cinematicCamBlack", TestWorld.Cam("CinematicCamBlack", 0f, 1f));
            TestWorld.Set(intro, "whiteAnimator", Lumo(white));
            TestWorld.Set(intro, "blackAnimator", Lumo(black));
            TestWorld.Set(intro, "cameraManager", TestWorld.SplitScreen(black.transform, white.transform));
            // Black starts its intro walk at x −2 and stops at x 0.
            TestWorld.Set(intro, "blackIntroStartX", -2f);
            TestWorld.Set(intro, "blackIntroEndX", 0f);
        }

        /// <summary>
        /// Checks only animator layer 0 of the object with this exact name.
        /// </summary>
        private static bool InState(string character, string state) =>
            GameObject.Find(character).GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).IsName(state);

        [Fact]
        public void IntroShowsWhiteAsleepWaitsForTabPansToBlackAndBackThenHandsOverPlay()
        {
            EngineLoop.Build(IntroLevel);
            // The startup cover is already opaque before any frame runs.
            Assert.Equal(1f, Alpha("StartupCover"));
            EngineLoop.Step(2);
            Transform cam = GameObject.Find("CinematicCamWhite").transform;
            Transform black = GameObject.Find("Top Character").transform;
            Assert.True(InState("Bottom Character", "SleepLoop"));

            // D is held for 7 s while the intro waits, and no character moves.
            InputHost.Press("d");
            EngineLoop.Run(7f);                           // cover fades, White sleeps on, the prompt breathes
            InputHost.Release("d");
            Assert.Equal(0f, black.position.x);           // frozen: D did not move anyone
            Assert.Null(GameObject.Find("StartupCover"));
            Assert.InRange(GameObject.Find("SwitchPrompt").GetComponent<CanvasGroup>().alpha, 0.3f, 1f);
            Assert.True(InState("Bottom Character", "SleepLoop"));

            // Tab is held for a single frame so that it registers as one press.
            InputHost.Press("tab");
            EngineLoop.Step();
            InputHost.Release("tab");
            // About 2 s after Tab, the camera has panned up to Black's height, Black has finished
            // its walk, and both characters have left their start states.
            EngineLoop.Run(2.05f);
            Assert.Equal(1f, cam.position.y, 2);          // up at Black's level
            Assert.Equal(0f, black.position.x, 2);        // Black walked in from -2
            Assert.True(InState("Top Character", "TopStartAnimationFinished"));
            Assert.True(InState("Bottom Character", "SleepingFinished"));
            EngineLoop.Run(3.1f);
            Assert.Equal(-9f, cam.position.y, 2);         // back down at White's

            bool revealed = false;                        // the view opens by the circular reveal, not a fade
            // The reveal panel can exist for only a few frames, so it is polled on each of 150
            // steps instead of being checked once.
            for (int i = 0; i < 150; i++) { EngineLoop.Step(); revealed |= GameObject.Find("RevealPanel_Bot") != null; }
            Assert.True(revealed);
            Assert.False(cam.gameObject.activeSelf);
            Assert.Null(GameObject.Find("IntroCinematicCanvas"));
            // Once control is handed over, D moves the active character more than one unit within
            // 0.5 s.
            InputHost.Press("d");
            EngineLoop.Run(0.5f);
            Assert.True(CharacterSwitchManager.Instance.ActiveCharacter.transform.position.x > 1f);
        }

        [Fact]
        public void WithALevelManagerTheIntroStartsOnceTheLevelHasLoaded()
        {
            // Registering IntroLevel as the Level scene's builder means loading the level builds
            // the intro scene.
            SceneManager.RegisterScene(GameScenes.Level, IntroLevel);
            SceneManager.LoadScene(GameScenes.MainMenu);
            EngineLoop.Run(0.5f);
            // The level is reached through LevelManager from the main menu, so both the manager
            // and the intro are involved in the start.
            LevelManager.Instance.LoadNextLevel();
            EngineLoop.Run(1f);
            Assert.Equal(GameScenes.Level, TestWorld.ActiveScene);
            Assert.True(Alpha("StartupCover") > 0.5f);

            // Seven seconds on, the overlay and the cover are gone and the prompt shows, but White
            // is still asleep, because the intro waits for Tab.
            EngineLoop.Run(7f);
            Assert.Equal(0f, Overlay);
            Assert.Null(GameObject.Find("StartupCover"));
            Assert.True(GameObject.Find("SwitchPrompt").GetComponent<CanvasGroup>().alpha >= 0.3f);
            Assert.True(InState("Bottom Character", "SleepLoop"));
        }
    }
}
