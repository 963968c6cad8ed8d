/*
 * Drives the main menu and the pause menu through simulated keys, gamepad buttons and mouse
 * pointing, then steps the engine loop by set amounts of time and asserts on scene objects found
 * by name. xUnit makes a new instance for every test, so the constructor's EngineLoop.Reset and
 * scene registration run before each one. Helpers put the pointer over a named RectTransform,
 * click it, read a button's label colour, and open the main menu or the level and wait out their
 * intros. Most assertions depend on how many seconds the loop has run since the last input, so
 * changing a wait can change what is seen.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// The main menu and the pause menu, on the example's scenes (GameScenes), driven by
    /// keys, the gamepad and mouse clicks through the EventSystem.
    /// </summary>
    public class MenuTests
    {
        public MenuTests()
        {
            EngineLoop.Reset();
            GameScenes.Register();
        }

        /// <summary>
        /// The colour of the selected button's label. The main-menu tests compare labels against it
        /// after a key move or a mouse hover.
        /// </summary>
        private static readonly Color Hovered = new Color(1f, 0.6f, 0.12f, 1f);

        /// <summary>Puts the mouse over the named UI element, at its middle unless <paramref name="along"/> says how far from its left.</summary>
        private static void Point(string name, float along = 0.5f)
        {
            // GameObject.Find returns null when no active object has the name, and the cast throws
            // if the transform is not a RectTransform. Either way the test fails here rather than
            // later.
            Rect r = EventSystem.ScreenRect((RectTransform)GameObject.Find(name).transform);
            // along is a fraction of the width, while the height is always the middle. On a rect
            // at x 100 and 200 wide, along 0.3 gives x 160.
            InputHost.SetMousePosition(new Vector2(r.x + r.width * along, r.y + r.height * 0.5f));
            // One step lets the UI see the new pointer position, so hover state is current before
            // the caller presses anything.
            EngineLoop.Step();
        }

        private static void Click(string name)
        {
            Point(name);
            // The tap lands on whatever is under the pointer, which is why Point runs first.
            TestWorld.Tap("<Mouse>/leftButton");
        }

        /// <summary>
        /// Reads the first TextMeshProUGUI under the button, which is its label.
        /// </summary>
        private static Color Label(string button) =>
            GameObject.Find(button).GetComponentInChildren<TextMeshProUGUI>().color;

        /// <summary>Loads the main menu, presses a key and waits out the reveal.</summary>
        private static void OpenMainMenu()
        {
            SceneManager.LoadScene(GameScenes.MainMenu);
            // One second after the load a key starts the reveal, and six more seconds let it
            // finish with the buttons in place.
            EngineLoop.Run(1f);
            TestWorld.Tap("k");
            EngineLoop.Run(6f);
        }

        // ── Main menu ─────────────────────────────────────────────────────────

        [Fact]
        public void AnyKeyRevealsTheMenuArrowsMoveTheSelectionAndEnterOnPlayLoadsTheFirstLevel()
        {
            SceneManager.LoadScene(GameScenes.MainMenu);
            EngineLoop.Run(1f);
            var buttons = (RectTransform)GameObject.Find("ButtonsContainer").transform;
            TestWorld.Tap("enter");                         // not a menu yet: any key only starts the reveal
            EngineLoop.Run(0.5f);
            // Half a second after Enter the scene has not changed, so the key only started the
            // reveal and did not press Play.
            Assert.Equal(GameScenes.MainMenu, TestWorld.ActiveScene);
            EngineLoop.Run(5.5f);
            Assert.Equal(0f, buttons.anchoredPosition.y);
            Assert.Equal(-10f, GameObject.Find("TitleLogo").transform.position.y, 2);
            // Once the reveal ends, Play is selected by default.
            Assert.Equal(Hovered, Label("PlayButton"));

            TestWorld.Tap("downArrow");
            EngineLoop.Run(0.2f);
            Assert.Equal(Hovered, Label("QuitButton"));
            // The deselected label dims to alpha 0.55, checked to two decimals.
            Assert.Equal(0.55f, Label("PlayButton").a, 2);
            // W moves the selection back up to Play, like the up arrow, and Enter then activates
            // it.
            TestWorld.Tap("w");
            TestWorld.Tap("enter");
            // Checked with no step after Enter: the press itself makes the button emit particles.
            Assert.True(GameObject.Find("PlayButton").GetComponentInChildren<ParticleSystem>().particleCount > 0);
            // The level loads only after a delay, and 1.5 s is enough for it.
            EngineLoop.Run(1.5f);
            Assert.Equal(GameScenes.Level, TestWorld.ActiveScene);
        }

        [Fact]
        public void HoveringQuitWithTheMouseSelectsItAndEnterQuitsTheApplication()
        {
            OpenMainMenu();
            // Hovering alone, with no click, moves the selection to Quit.
            Point("QuitButton");
            EngineLoop.Run(0.2f);
            Assert.Equal(Hovered, Label("QuitButton"));
            Assert.Equal(0.55f, Label("PlayButton").a, 2);
            TestWorld.Tap("enter");
            EngineLoop.Run(0.3f);
            // The quit is observed through EngineLoop.QuitRequested rather than by the application
            // closing.
            Assert.True(EngineLoop.QuitRequested);
        }

        [Fact]
        public void EscapeGoesBackToThePressAnyKeyScreen()
        {
            OpenMainMenu();
            var buttons = (RectTransform)GameObject.Find("ButtonsContainer").transform;
            TestWorld.Tap("escape");
            EngineLoop.Run(2.5f);
            // 2.5 s after Escape the buttons are back down at -1200, the logo is up at y 4, and
            // the prompt is showing again.
            Assert.Equal(-1200f, buttons.anchoredPosition.y);
            Assert.Equal(4f, GameObject.Find("TitleLogo").transform.position.y, 2);
            Assert.True(GameObject.Find("PressAnyKey").GetComponent<TextMeshProUGUI>().color.a > 0.1f);
        }

        [Fact]
        public void AClickOnTheMenuVolumeSliderSetsTheMasterVolume()
        {
            OpenMainMenu();
            // A point 30% along the slider sets master volume to 0.3 with no step after the tap.
            // The slider therefore runs from 0 at its left to 1 at its right.
            Point("VolumeSlider", 0.3f);
            TestWorld.Tap("<Mouse>/leftButton");
            Assert.Equal(0.3f, GameAudioManager.Instance.MasterVolume, 4);
        }

        // ── Pause menu ────────────────────────────────────────────────────────

        /// <summary>Loads the example's level and waits out its fade-in.</summary>
        private static Transform OpenLevel()
        {
            // One second covers the level's fade-in. The returned transform is the black
            // character, which later checks use to tell whether the game is moving.
            SceneManager.LoadScene(GameScenes.Level);
            EngineLoop.Run(1f);
            return GameObject.Find("Divided Black").transform;
        }

        /// <summary>
        /// The canvas is reached through PauseMenu.Instance, because GameObject.Find only sees
        /// active objects and the canvas is inactive while unpaused.
        /// </summary>
        private static GameObject PauseCanvas => PauseMenu.Instance.transform.Find("PauseMenuCanvas").gameObject;

        [Fact]
        public void GamepadStartPausesTheGameAndResumeLetsItRunAgain()
        {
            Transform black = OpenLevel();
            TestWorld.Tap("<Gamepad>/start");
            // Time stops on the tap itself, with no step in between.
            Assert.Equal(0f, Time.timeScale);
            Assert.True(PauseCanvas.activeSelf);
            // D stays held through the pause. With timeScale at 0 the character cannot move, so x
            // stays at its start of -10.
            InputHost.Press("d");
            EngineLoop.Run(0.5f);
            // The canvas reaches full alpha while timeScale is 0, so its fade runs on unscaled
            // time.
            Assert.Equal(1f, PauseCanvas.GetComponent<CanvasGroup>().alpha);
            Assert.Equal(-10f, black.position.x, 2);       // the game stands still

            // Resume restores timeScale at once. Half a second later the canvas is hidden, and the
            // still-held D has moved the character past -9.
            Click("Resume");
            Assert.Equal(1f, Time.timeScale);
            EngineLoop.Run(0.5f);
            Assert.False(PauseCanvas.activeSelf);
            Assert.True(black.position.x > -9f);
        }

        [Fact]
        public void EscapePausesAndQuitFadesBackToTheMainMenu()
        {
            OpenLevel();
            TestWorld.Tap("escape");
            EngineLoop.Run(0.5f);
            // The pause also pauses all audio.
            Assert.True(AudioListener.pause);
            Click("Quit");
            // Quit restores time and audio before the fade, so the fade and the scene load below
            // can advance.
            Assert.Equal(1f, Time.timeScale);
            Assert.False(AudioListener.pause);
            // The first Image under LevelManager is the fade overlay, and the same reference is
            // read again after the scene change.
            var overlay = LevelManager.Instance.GetComponentInChildren<Image>();
            EngineLoop.Run(0.4f);
            // At 0.4 s into the fade the overlay is partly opaque. By 0.9 s the main menu is
            // active, and a second later the overlay is fully clear.
            Assert.InRange(overlay.color.a, 0.3f, 0.7f);
            EngineLoop.Run(0.5f);
            Assert.Equal(GameScenes.MainMenu, TestWorld.ActiveScene);
            EngineLoop.Run(1f);
            Assert.Equal(0f, overlay.color.a);
        }

        [Fact]
        public void UnstuckClosesTheMenuAndRespawnsBothCharacters()
        {
            Transform black = OpenLevel();
            Transform white = GameObject.Find("Divided White").transform;
            // Both characters are moved away from their starts, the white one far below, before
            // the pause.
            black.position = new Vector3(15f, 2f, 0f);
            white.position = new Vector3(15f, -20f, 0f);
            EngineLoop.Run(0.2f);
            TestWorld.Tap("escape");
            EngineLoop.Run(0.5f);
            Click("Unstuck");
            EngineLoop.Run(2f);
            Assert.False(PauseMenu.Instance.IsPaused);
            // Two seconds after Unstuck the pause has ended and both characters are back at x -10.
            Assert.Equal((-10f, -10f), (black.position.x, white.position.x));
        }

        [Fact]
        public void EscapeDoesNotPauseWhileAnAbilityPopupShows()
        {
            Transform black = OpenLevel();
            AbilityUnlockPopup popup = null;
            // The popup is built inside EngineLoop.Build and given both characters' Movement
            // components.
            EngineLoop.Build(() => popup = TestWorld.AbilityPopup(
                black.GetComponent<Movement>(), GameObject.Find("Divided White").GetComponent<Movement>()));
            popup.ShowPopup(AbilityUnlockStone.AbilityType.Dash, true);
            // While the popup shows, Escape is ignored: nothing pauses and time runs on.
            TestWorld.Tap("escape");
            Assert.False(PauseMenu.Instance.IsPaused);
            Assert.Equal(1f, Time.timeScale);

            // The test waits 2 s before space dismisses the popup and 1.5 s after it. Only then
            // does Escape pause again.
            EngineLoop.Run(2f);
            TestWorld.Tap("space");                         // dismisses the popup
            EngineLoop.Run(1.5f);
            TestWorld.Tap("escape");
            Assert.True(PauseMenu.Instance.IsPaused);
        }
    }
}
