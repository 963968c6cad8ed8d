/*
 * Tests drive the two-character level end to end: TestWorld assembles each scene inside
 * EngineLoop.Build, EngineLoop.Run and Step advance time, and InputHost or TestWorld.Tap feed
 * keys. They cover tab switching and what follows it (listeners, the hub, sound), the gates that
 * block switching or input, freezing, and the split-screen cameras with cinematic overrides. They
 * also cover the divider fade and ceiling clinging. References to scene objects are captured from
 * inside Build and read only after it returns.
 */
using System.Collections.Generic;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>CharacterSwitchManager, the split-screen cameras and divider, and what follows the switch.</summary>
    public class SwitchTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so this Reset runs before every test and no
        /// scene or input state carries over from the previous one.
        /// </summary>
        public SwitchTests() => EngineLoop.Reset();

        /// <summary>
        /// Builds the standard level and runs 0.2 s so both characters settle on their ground (top
        /// at y 0, bottom at y −10) before a test acts; the tuple goes through a local because
        /// Build takes a lambda.
        /// </summary>
        private static (CharacterSwitchManager manager, Movement top, Movement bottom) Level()
        {
            (CharacterSwitchManager, Movement, Movement) level = default;
            EngineLoop.Build(() => level = TestWorld.TwoCharacters());
            EngineLoop.Run(0.2f);
            return level;
        }

        [Fact]
        public void TabHandsControlAndInputToTheOtherCharacter()
        {
            var (manager, top, bottom) = Level();
            Assert.Same(top, manager.ActiveCharacter);
            var seen = new List<Movement>();
            // The handler records who is active when the event fires, so the list checks both how
            // many switches happened and which character each one chose.
            manager.OnCharacterSwitched += () => seen.Add(manager.ActiveCharacter);

            // Press without Release keeps d held for the rest of the test, so whichever character
            // reads input keeps walking right; after 0.3 s only the top one has moved.
            InputHost.Press("d");
            EngineLoop.Run(0.3f);
            Assert.True(top.transform.position.x > 1f);
            Assert.Equal(0f, bottom.transform.position.x, 3);

            // Tap spends two frames. The first 0.4 s lets the top character's momentum die out
            // before topX is sampled; the second shows the top one no longer moves while the
            // bottom one, now reading the still-held d, passes x 2.
            TestWorld.Tap("tab");
            EngineLoop.Run(0.4f);
            float topX = top.transform.position.x;
            EngineLoop.Run(0.4f);

            Assert.Equal(new[] { bottom }, seen);
            Assert.True(bottom.transform.position.x > 2f, $"bottom x = {bottom.transform.position.x}");
            Assert.Equal(topX, top.transform.position.x, 3);
            Assert.False(top.inputEnabled);
        }

        [Fact]
        public void SoundListenerAndHubFollowTheSwitch()
        {
            (CharacterSwitchManager, Movement, Movement) level = default;
            AudioListener topListener = null, bottomListener = null;
            Transform hub = null;
            // Listeners, switcher and hub get their serialized fields through TestWorld.Set, as
            // the Inspector would. AudioManager names every clip after its sound's field, so
            // PlayingClips can show that "characterSwitch" played.
            EngineLoop.Build(() =>
            {
                level = TestWorld.TwoCharacters();
                var (manager, top, bottom) = level;
                TestWorld.AudioManager();
                topListener    = new GameObject("CameraTop").AddComponent<AudioListener>();
                bottomListener = new GameObject("CameraBottom").AddComponent<AudioListener>();
                var listeners = new GameObject("Listeners").AddComponent<AudioListenerSwitcher>();
                TestWorld.Set(listeners, "topListener", topListener);
                TestWorld.Set(listeners, "bottomListener", bottomListener);
                // The test adds no children to this object, so the SwitchHub_Root paths looked up
                // below come from CharacterSwitchHub itself.
                var follower = new GameObject("GameplayCanvas", typeof(RectTransform)).AddComponent<Canvas>()
                    .gameObject.AddComponent<CharacterSwitchHub>();
                TestWorld.Set(follower, "switchManager", manager);
                TestWorld.Set(follower, "topCharacter", top);
                TestWorld.Set(follower, "bottomCharacter", bottom);
                hub = follower.transform;
            });
            EngineLoop.Run(0.2f);
            Assert.True(topListener.enabled);
            Assert.False(bottomListener.enabled);
            var arrow = (RectTransform)hub.Find("SwitchHub_Root/SwitchHub_Arrow");
            Assert.True(arrow.anchoredPosition.y < 0f);

            TestWorld.Tap("tab");
            // Half a second gives the hub's arrow and the bottom abilities group time to reach
            // their end values after the switch.
            EngineLoop.Run(0.5f);

            Assert.Contains("characterSwitch", TestWorld.PlayingClips());
            Assert.False(topListener.enabled);
            Assert.True(bottomListener.enabled);
            Assert.True(arrow.anchoredPosition.y > 0f);
            Assert.Equal(1f, hub.Find("SwitchHub_Root/SwitchHub_Abilities_Bottom").GetComponent<CanvasGroup>().alpha, 3);
        }

        [Fact]
        public void TabDoesNothingWhileSwitchingIsDisabledOrTheGameIsPaused()
        {
            var (manager, top, bottom) = Level();
            int switches = 0;
            manager.OnCharacterSwitched += () => switches++;

            // Both gates are tested separately: first switching is disabled, then it is enabled
            // again while time is paused, and a tap under either condition must leave the top
            // character active.
            manager.SetSwitchingEnabled(false);
            TestWorld.Tap("tab");
            Time.timeScale = 0f;
            manager.SetSwitchingEnabled(true);
            TestWorld.Tap("tab");
            Assert.Equal(0, switches);
            Assert.Same(top, manager.ActiveCharacter);

            // With time running again, one Tap's two frames are enough for the switch; no Run is
            // needed.
            Time.timeScale = 1f;
            TestWorld.Tap("tab");
            Assert.Equal(1, switches);
            Assert.Same(bottom, manager.ActiveCharacter);
        }

        [Fact]
        public void FrozenCharactersHoldStillAndUnfreezingGivesTheActiveOneItsInputBackAtOnce()
        {
            (CharacterSwitchManager, Movement, Movement) level = default;
            // topFeetY 3 leaves the top character in the air above its ground at y 0. One Step
            // lets the components start before the test freezes anything.
            EngineLoop.Build(() => level = TestWorld.TwoCharacters(topFeetY: 3f));
            var (manager, top, bottom) = level;
            EngineLoop.Step();
            // LeverInteractable freezes the top character on its own before the cutscene freezes both.
            top.FreezeInPlace();
            // The top character is now frozen twice over. The checks after unfreezing show that
            // one SetCharactersFrozen(false) still restores input.
            manager.SetCharactersFrozen(true);

            InputHost.Press("d");
            TestWorld.Tap("tab");
            EngineLoop.Run(0.5f);
            // An exact match shows that while frozen, gravity, the held d and the tab all had no
            // effect.
            Assert.Equal(new Vector3(0f, 3f, 0f), top.transform.position);
            Assert.Same(top, manager.ActiveCharacter);

            // The assertions follow with no Step in between, so input must be handed back inside
            // this call, and only to the active character.
            manager.SetCharactersFrozen(false);
            Assert.True(top.inputEnabled);
            Assert.False(bottom.inputEnabled);
            // RedirectAbility launches its character right after unfreezing.
            top.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 6f, 0f);
            EngineLoop.Run(0.2f);
            // y above 3.5 shows the launch velocity was not overwritten after unfreezing; x above
            // 0.3 shows the held d is read again within 0.2 s.
            Assert.True(top.transform.position.y > 3.5f, $"y = {top.transform.position.y}");
            Assert.True(top.transform.position.x > 0.3f, $"x = {top.transform.position.x}");
        }

        [Fact]
        public void InputOffStopsBothAndSwitchingAndTheInactiveOneNeverTakesInput()
        {
            var (manager, top, bottom) = Level();
            manager.SetAllInputEnabled(false);
            InputHost.Press("d");
            TestWorld.Tap("tab");
            EngineLoop.Run(0.3f);
            Assert.Equal(0f, top.transform.position.x, 3);
            Assert.Same(top, manager.ActiveCharacter);

            // Like AbilityUnlockPopup and the cinematics, something hands input back to both.
            manager.SetAllInputEnabled(true);
            // Setting the inactive character's flag directly stands for code that re-enables both;
            // after the run the flag must be false again and the bottom character must not have
            // moved, even though d is held.
            bottom.inputEnabled = true;
            EngineLoop.Run(0.3f);
            Assert.True(top.transform.position.x > 1f);
            Assert.Equal(0f, bottom.transform.position.x, 3);
            Assert.False(bottom.inputEnabled);
        }

        [Fact]
        public void EachHalfFollowsItsCharacterAndACinematicCameraTakesOnlyItsHalf()
        {
            (CharacterSwitchManager manager, Movement top, Movement bottom) level = default;
            DividedCameraManager cameras = null;
            CinemachineCamera cinematic = null;
            EngineLoop.Build(() =>
            {
                level = TestWorld.TwoCharacters();
                // SplitScreen gives each half a brain camera and a virtual camera following that
                // half's character, with impulse channel 1 for the top and 2 for the bottom.
                cameras = TestWorld.SplitScreen(level.top.transform, level.bottom.transform);
                cinematic = new GameObject("BottomCinematicCamera").AddComponent<CinemachineCamera>();
                cinematic.transform.position = new Vector3(30f, -5f, -20f);
                // Channel02 reaches only the bottom brain, and priority 100 outranks the follow
                // camera once the object is activated later.
                cinematic.OutputChannel = OutputChannels.Channel02;
                cinematic.Priority = 100;
                cinematic.gameObject.SetActive(false);
            });
            var (_, top, bottom) = level;
            InputHost.Press("d");
            EngineLoop.Run(0.5f);

            Camera topCam = cameras.TopPhysicalCamera, bottomCam = cameras.BottomPhysicalCamera;
            // Viewport rects are normalized (x, y, width, height): the top camera draws the upper
            // half and the bottom camera the lower half.
            Assert.Equal(new Rect(0f, 0.5f, 1f, 0.5f), topCam.rect);
            Assert.Equal(new Rect(0f, 0f, 1f, 0.5f), bottomCam.rect);
            Assert.Equal(top.transform.position.x, topCam.transform.position.x, 3);
            Assert.Equal(bottom.transform.position.y, bottomCam.transform.position.y, 3);

            cinematic.gameObject.SetActive(true);
            // 2.5 s covers the blend into the cinematic. Afterwards the bottom camera sits exactly
            // on it while the top one still tracks its character.
            EngineLoop.Run(2.5f);
            Assert.Equal(cinematic.transform.position, bottomCam.transform.position);
            Assert.Equal(top.transform.position.x, topCam.transform.position.x, 3);
        }

        [Fact]
        public void CutsceneModeCutsBetweenCamerasAndGivesTheBlendBack()
        {
            DividedCameraManager cameras = null;
            CinemachineCamera cinematic = null;
            EngineLoop.Build(() =>
            {
                var (_, top, bottom) = TestWorld.TwoCharacters();
                cameras = TestWorld.SplitScreen(top.transform, bottom.transform);
                cinematic = new GameObject("TopCinematicCamera").AddComponent<CinemachineCamera>();
                cinematic.transform.position = new Vector3(20f, 5f, -20f);
                cinematic.OutputChannel = OutputChannels.Channel01;
                cinematic.Priority = 100;
                cinematic.gameObject.SetActive(false);
            });
            EngineLoop.Step();
            Transform topCam = cameras.TopPhysicalCamera.transform;

            // The repeated call checks that entering cutscene mode twice is harmless; a single
            // SetCutsceneMode(false) must still restore the normal blend later.
            cameras.SetCutsceneMode(true);
            cameras.SetCutsceneMode(true);
            cinematic.gameObject.SetActive(true);
            EngineLoop.Step();
            // After one Step the camera already sits on the cinematic, so the change was a cut,
            // not a blend.
            Assert.Equal(cinematic.transform.position, topCam.position);

            cameras.SetCutsceneMode(false);
            cinematic.gameObject.SetActive(false);
            EngineLoop.Step();
            // One frame after the cinematic ends, the camera is still near x 20, so it blends
            // back; after 2.5 s it reaches the character at x 0.
            Assert.True(topCam.position.x > 15f, $"x = {topCam.position.x}");
            EngineLoop.Run(2.5f);
            Assert.Equal(0f, topCam.position.x, 3);
        }

        [Fact]
        public void DividerHidesInTheSameFrameAndFadesBackToItsAlpha()
        {
            SplitScreenEffect effect = null;
            Image line = null;
            EngineLoop.Build(() =>
            {
                effect = new GameObject("GameplayCanvas").AddComponent<SplitScreenEffect>();
                line = new GameObject("Divider").AddComponent<Image>();
                line.color = new Color(1f, 1f, 1f, 0.8f);
                TestWorld.Set(effect, "divider", line);
            });
            EngineLoop.Step();

            // A zero duration must hide the divider within the call itself, without a Step.
            effect.FadeDivider(false, 0f);
            Assert.Equal(0f, line.color.a);

            // The fade returns to the 0.8 alpha set at build time, not to 1. Halfway through the
            // 0.6 s it lies between 0.2 and 0.6, and by 0.7 s it has arrived.
            effect.FadeDivider(true, 0.6f);
            EngineLoop.Run(0.3f);
            Assert.InRange(line.color.a, 0.2f, 0.6f);
            EngineLoop.Run(0.4f);
            Assert.Equal(0.8f, line.color.a, 3);
        }

        [Fact]
        public void ActiveTopCharacterClingsWithUpWalksTheCeilingAndLeavesWithJump()
        {
            GravityShiftAbility shift = null;
            EngineLoop.Build(() =>
            {
                var (_, top, _) = TestWorld.TwoCharacters();
                shift = TestWorld.GravityShift(top);
                TestWorld.ClingCeiling(undersideY: 3.5f);
            });
            Transform body = shift.transform;
            EngineLoop.Run(0.2f);

            // With the ceiling's underside at 3.5, tapping up pulls the character's position to y
            // 3.5. Holding d then walks it along the ceiling, and it stays there after release.
            TestWorld.Tap("w");
            EngineLoop.Run(0.4f);
            Assert.True(shift.IsClinging);
            Assert.Equal(3.5f, body.position.y, 2);

            InputHost.Press("d");
            EngineLoop.Run(0.5f);
            InputHost.Release("d");
            EngineLoop.Run(0.3f);
            Assert.True(shift.IsClinging);
            Assert.True(body.position.x > 1f, $"x = {body.position.x}");
            Assert.Equal(3.5f, body.position.y, 2);

            // Jump lets go; 1.5 s is enough to fall 3.5 units and land on the ground at y 0.
            TestWorld.Tap("space");
            EngineLoop.Run(1.5f);
            Assert.False(shift.IsClinging);
            Assert.True(shift.GetComponent<Movement>().isGrounded);
            Assert.Equal(0f, body.position.y, 1);
        }

        [Fact]
        public void ClingTakesTheNearestSurfaceEvenWithAnotherInRange()
        {
            GravityShiftAbility shift = null;
            EngineLoop.Build(() =>
            {
                var (_, top, _) = TestWorld.TwoCharacters();
                shift = TestWorld.GravityShift(top);
                // Nearest: a mesh-conform overhang up and to the right (x 1–5, underside at 1.5).
                var overhang = new GameObject("Overhang");
                overhang.transform.position = new Vector3(3f, 2f, 0f);
                overhang.AddComponent<BoxCollider>().size = new Vector3(4f, 1f, 4f);
                TestWorld.Set(overhang.AddComponent<ClingingSurface>(), "useMeshConform", true);
                // Farther: a flat wall whose face lies 2 units to the left.
                var wall = new GameObject("Wall");
                wall.transform.position = new Vector3(-2.5f, 2f, 0f);
                wall.AddComponent<BoxCollider>().size = new Vector3(1f, 4f, 4f);
                TestWorld.Set(wall.AddComponent<ClingingSurface>(), "surfaceNormal", Vector3.right);
            });
            EngineLoop.Run(0.2f);

            TestWorld.Tap("w");
            EngineLoop.Run(0.5f);
            Assert.True(shift.IsClinging);
            // Landing inside the overhang's x range at its underside height shows that the nearer
            // surface won.
            Assert.InRange(shift.transform.position.x, 1f, 5f);
            Assert.Equal(1.5f, shift.transform.position.y, 2);
        }

        [Fact]
        public void ClingRingNearACeilingLightsTheColourItsUnlitShaderReads()
        {
            Movement top = null;
            EngineLoop.Build(() =>
            {
                (_, top, _) = TestWorld.TwoCharacters();
                TestWorld.GravityShift(top);
                top.gameObject.AddComponent<ProximityIndicator>();
                TestWorld.ClingCeiling(undersideY: 2.5f);
            });
            // The ring child is looked up straight after Build, before any Run. A ceiling at 2.5
            // lies close enough to light it.
            var ring = top.transform.Find("ProxRing").GetComponent<LineRenderer>();
            EngineLoop.Run(0.5f);
            Assert.True(ring.enabled);
            Assert.Equal("Universal Render Pipeline/Unlit", ring.sharedMaterial.shader.name);
            // The colour is read from _BaseColor, the property the URP Unlit shader uses, and its
            // blue channel must be above zero.
            Assert.True(ring.sharedMaterial.GetColor("_BaseColor").b > 0f);
        }

        [Fact]
        public void InactiveTopCharacterIgnoresTheClingKeys()
        {
            GravityShiftAbility shift = null;
            EngineLoop.Build(() =>
            {
                var (_, top, _) = TestWorld.TwoCharacters();
                shift = TestWorld.GravityShift(top);
                TestWorld.ClingCeiling(undersideY: 3.5f);
            });
            EngineLoop.Run(0.2f);
            TestWorld.Tap("w");
            EngineLoop.Run(0.4f);
            Assert.True(shift.IsClinging);

            // After the tab the bottom character is active. The held d and the jump must neither
            // move the clinging top character nor make it let go.
            TestWorld.Tap("tab");
            float x = shift.transform.position.x;
            InputHost.Press("d");
            TestWorld.Tap("space");
            EngineLoop.Run(0.5f);
            Assert.True(shift.IsClinging);
            Assert.Equal(x, shift.transform.position.x, 3);

            InputHost.Release("d");
            // Switching back to the top character lets Jump release the cling. After switching
            // away again, tapping up must not re-cling the now inactive top character.
            TestWorld.Tap("tab");
            TestWorld.Tap("space");
            EngineLoop.Run(1.5f);
            Assert.False(shift.IsClinging);
            TestWorld.Tap("tab");
            TestWorld.Tap("w");
            EngineLoop.Run(0.4f);
            Assert.False(shift.IsClinging);
        }
    }
}
