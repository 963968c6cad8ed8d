/*
 * Tests for the level's mechanisms (the co-op doors and their exits, the end sequence, lever doors
 * and their cinematics, stone pistons and the sand fall) run scenes through EngineLoop and check
 * what the player would see. Each test builds its objects inside EngineLoop.Build, or through
 * LoadLevel when a scene change must be observed. It then advances simulated time with Run or Step
 * and asserts on positions, playing clips, recorded camera impulses and the characters' input
 * flags. Private serialized fields are wired by name through TestWorld.Set. Helpers keep scene
 * references in small holder classes or captured locals that are filled when the build callback
 * runs.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.U2D;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// The level's mechanisms: the co-op door (CoopDoorSystem, DoorExitSystem), the end sequence,
    /// lever doors and their cinematics, stone pistons, the sand fall and tree.
    /// </summary>
    public class MechanismTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for every test, so this reset runs before each
        /// one. The tests assume the loop, scenes and recorders start from the reset state.
        /// </summary>
        public MechanismTests() => EngineLoop.Reset();

        /// <summary>Strengths of the camera shakes fired so far, oldest first.</summary>
        private static List<float> Shakes() =>
            CinemachineImpulseSource.Recorded.Select(i => (float)System.Math.Round(i.Velocity.magnitude, 2)).ToList();

        // ── Levels ────────────────────────────────────────────────────────────

        /// <summary>Loads <paramref name="content"/> as "02 Level" of the build, with a LevelManager.</summary>
        private static void LoadLevel(System.Action content)
        {
            // "02 Level" is placed directly before "03 Next", which is the scene the exit and
            // end-sequence tests expect to become active once the level is finished.
            SceneManager.SetBuildScenes("01 MainMenu", "02 Level", "03 Next");
            SceneManager.RegisterScene("02 Level", content);
            // The LevelManager is built in the world before the level loads. The content callback
            // only runs when the registered scene is loaded.
            EngineLoop.Build(() => new GameObject("LevelManager").AddComponent<LevelManager>());
            SceneManager.LoadScene("02 Level");
            // One frame is stepped so the scene content exists and has woken before the caller
            // subscribes to its events. For example, s.System is only assigned inside the content.
            EngineLoop.Step();
        }

        /// <summary>A 1×2 trigger box standing on <paramref name="feet"/>.</summary>
        private static GameObject TriggerBox(string name, Vector3 feet) =>
            TestWorld.TriggerBox(name, feet + Vector3.up, new Vector3(1f, 2f, 4f));

        // ── Co-op door ────────────────────────────────────────────────────────

        private sealed class CoopScene
        {
            /// <summary>
            /// All fields stay null until the CoopDoorLevel callback runs inside the scene load or
            /// build.
            /// </summary>
            public CoopDoorSystem System;
            public PressurePlate TopPlate, BottomPlate;
            public Transform TopDoor, BottomDoor;
            public Light TopLight;
            public Movement Top, Bottom;
        }

        /// <summary>A thin solid plate on the ground; a character standing on it has its feet at y + 0.2.</summary>
        private static PressurePlate Plate(string name, Vector3 at)
        {
            var go = new GameObject(name);
            // The 0.2-high box is centred 0.1 above the given point, so it spans y to y + 0.2. The
            // bottom plate at y -10 spans -10 to -9.8, which is why the bottom character is placed
            // with its feet at -9.8.
            go.transform.position = at + new Vector3(0f, 0.1f, 0f);
            go.AddComponent<BoxCollider>().size = new Vector3(2f, 0.2f, 4f);
            return go.AddComponent<PressurePlate>();
        }

        /// <summary>
        /// Each glow renderer gets its own Standard material. The top and bottom emission colours
        /// can then change independently and be read apart by Emission.
        /// </summary>
        private static MeshRenderer Glow(string name)
        {
            var r = new GameObject(name).AddComponent<MeshRenderer>();
            r.sharedMaterial = new Material(Shader.Find("Standard"));
            return r;
        }

        /// <summary>
        /// The two characters at x = 0 in the top (y 0) and bottom (y -10) worlds; in each a plate at
        /// x = 5, a door and, at x = 12, the exit trigger of a DoorExitSystem. The setup is built
        /// before the system, so its own hand-over finds no instance and the system looks it up.
        /// </summary>
        private static System.Action CoopDoorLevel(CoopScene s) => () =>
        {
            (_, s.Top, s.Bottom) = TestWorld.TwoCharacters();
            TestWorld.AudioManager();
            new GameObject("ScreenShakeManager").AddComponent<ScreenShakeManager>();
            s.TopPlate    = Plate("TopPlate", new Vector3(5f, 0f, 0f));
            s.BottomPlate = Plate("BottomPlate", new Vector3(5f, -10f, 0f));
            s.TopDoor     = new GameObject("TopDoor").transform;
            s.BottomDoor  = new GameObject("BottomDoor").transform;
            s.BottomDoor.position = new Vector3(10f, -10f, 0f);
            s.TopLight = new GameObject("TopLight").AddComponent<Light>();
            // 3 is the authored brightness. The first test expects it to be 0 while the doors are
            // locked and back at 3 once they are fully open.
            s.TopLight.intensity = 3f;

            // The setup is created and fully wired before the CoopDoorSystem exists, matching the
            // wake order described in the summary.
            var setup = new GameObject("Setup").AddComponent<CoopDoorSceneSetup>();
            TestWorld.Set(setup, "topPlate", s.TopPlate);
            TestWorld.Set(setup, "bottomPlate", s.BottomPlate);
            TestWorld.Set(setup, "topDoor", s.TopDoor);
            TestWorld.Set(setup, "bottomDoor", s.BottomDoor);
            TestWorld.Set(setup, "topGlowRenderers", new[] { Glow("TopGlow") });
            TestWorld.Set(setup, "bottomGlowRenderers", new[] { Glow("BottomGlow") });
            TestWorld.Set(setup, "topDoorPointLight", s.TopLight);
            s.System = new GameObject("CoopDoorSystem").AddComponent<CoopDoorSystem>();

            var exit = new GameObject("DoorExit").AddComponent<DoorExitSystem>();
            // One exit trigger is made per world, 2 units past its door at x 10. The flag tells
            // the shared DoorExitSystem which character's trigger fired.
            foreach (bool top in new[] { true, false })
            {
                var relay = TriggerBox("Exit", new Vector3(12f, top ? 0f : -10f, 0f)).AddComponent<DoorExitTriggerRelay>();
                TestWorld.Set(relay, "exitSystem", exit);
                TestWorld.Set(relay, "isTopCharacterTrigger", top);
            }
        };

        /// <summary>
        /// Returns the largest channel of the emission colour. 0 means the glow is off, and a value
        /// above 1 means it is lit beyond plain white.
        /// </summary>
        private static float Emission(string glow) =>
            GameObject.Find(glow).GetComponent<MeshRenderer>().sharedMaterial.GetColor("_EmissionColor").maxColorComponent;

        private static void MoveTo(Movement character, float x, float feetY)
        {
            // The character is teleported to its feet position, and 0.2 s is then run so plates
            // and triggers register the new overlap before the caller asserts.
            character.transform.position = new Vector3(x, feetY, 0f);
            EngineLoop.Run(0.2f);
        }

        [Fact]
        public void CoopDoor_BothPlatesOpenBothDoorsOnceAndBothExitsLoadTheNextLevel()
        {
            var s = new CoopScene();
            LoadLevel(CoopDoorLevel(s));
            // The counter shows how many times the fully-open event fires over the whole test; the
            // test expects exactly one.
            int opened = 0;
            s.System.OnDoorsFullyOpen += () => opened++;
            EngineLoop.Run(0.3f);
            // After 0.3 s with nobody on the plates, the door light has been turned off.
            Assert.Equal(0f, s.TopLight.intensity);

            // Both plates span x 4 to 6; each character stands on the top face of its own plate.
            MoveTo(s.Top, 5f, 0.2f);
            MoveTo(s.Bottom, 5f, -9.8f);
            Assert.True(s.TopPlate.IsOccupied && s.BottomPlate.IsOccupied);
            Assert.True(s.System.IsUnlocked);
            Assert.Contains("doorSlideLoop", TestWorld.PlayingClips());
            MoveTo(s.Top, 12f, 0f);             // through its exit under the still-rising door: that counts

            // 3.3 s lets both doors finish. Each rises 4 units: the top one from 0 to 4, and the
            // bottom one from -10 to -6.
            EngineLoop.Run(3.3f);
            Assert.Equal(1, opened);
            Assert.Equal(4f, s.TopDoor.position.y, 3);
            Assert.Equal(-6f, s.BottomDoor.position.y, 3);
            Assert.Equal(3f, s.TopLight.intensity, 3);
            Assert.DoesNotContain("doorSlideLoop", TestWorld.PlayingClips());
            List<float> shakes = Shakes();
            // Expected shake pattern: one 0.4 jolt when the doors start, many 0.08 pulses while
            // they slide, and a 0.3 thump as the last impulse.
            Assert.Equal(0.4f, shakes[0]);
            Assert.True(shakes.Count(v => v == 0.08f) > 10);
            Assert.Equal(0.3f, shakes.Last());

            // Off the plates the doors stay open; one exit alone waits for the other.
            EngineLoop.Run(3f);
            // The top character left the plate when it walked to the exit at x 12. The door is
            // expected to stay at its open height regardless.
            Assert.False(s.TopPlate.IsOccupied);
            Assert.Equal(4f, s.TopDoor.position.y, 3);
            // Only the top character has passed its exit, so the level is not left yet.
            Assert.Equal("02 Level", SceneManager.GetActiveScene().name);

            // Once the bottom character also reaches its exit, the next build scene is expected
            // within 3 s.
            MoveTo(s.Bottom, 12f, -10f);
            EngineLoop.Run(3f);
            Assert.Equal("03 Next", SceneManager.GetActiveScene().name);
            // The fully-open event did not fire again during the exits.
            Assert.Equal(1, opened);
        }

        [Fact]
        public void CoopDoor_PlatesHeldOneAtATimeGlowTheirOwnDoorsButNeverUnlock()
        {
            var s = new CoopScene();
            // Built directly rather than through LoadLevel, because this test never changes scene.
            EngineLoop.Build(CoopDoorLevel(s));
            EngineLoop.Run(0.3f);

            // x 5.5 is still within the plate's 4 to 6 span.
            MoveTo(s.Top, 5.5f, 0.2f);
            Assert.Contains("pressurePlateDown", TestWorld.PlayingClips());
            EngineLoop.Run(1f);
            Assert.True(s.TopPlate.IsOccupied);
            // Only the held plate's own glow lights up.
            Assert.True(Emission("TopGlow") > 1f);
            Assert.Equal(0f, Emission("BottomGlow"));

            MoveTo(s.Top, 0f, 0f);
            MoveTo(s.Bottom, 5f, -9.8f);
            EngineLoop.Run(1f);
            Assert.False(s.TopPlate.IsOccupied);
            Assert.True(s.BottomPlate.IsOccupied);
            Assert.Equal(0f, Emission("TopGlow"));
            Assert.True(Emission("BottomGlow") > 1f);
            Assert.False(s.System.IsUnlocked);
            // The door has not moved at all, since the plates were never held together.
            Assert.Equal(0f, s.TopDoor.position.y);
        }

        // ── End sequence ──────────────────────────────────────────────────────

        [Fact]
        public void EndSequence_BothCharactersAtTheEndFadeOutAndTheOutroLoadsTheNextLevel()
        {
            Movement top = null, bottom = null;
            Canvas overlay = null;
            LoadLevel(() =>
            {
                (_, top, bottom) = TestWorld.TwoCharacters();
                TestWorld.AudioManager();
                var end = new GameObject("EndSequence").AddComponent<EndSequenceTrigger>();
                TestWorld.Set(end, "topCharacter", top);
                TestWorld.Set(end, "bottomCharacter", bottom);
                TestWorld.Set(end, "topEndReceiver", TriggerBox("TopEnd", new Vector3(15f, 0f, 0f)).AddComponent<EndTriggerReceiver>());
                TestWorld.Set(end, "bottomEndReceiver", TriggerBox("BottomEnd", new Vector3(15f, -10f, 0f)).AddComponent<EndTriggerReceiver>());
            });
            // The full second lets the trigger create its own overlay canvas, which is then found
            // by name.
            EngineLoop.Run(1f);
            overlay = GameObject.Find("EndSequenceCanvas").GetComponent<Canvas>();

            MoveTo(top, 15f, 0f);
            // While only the top character is at its end trigger, a waiting message is shown for
            // it, and it keeps its input.
            var waiting = GameObject.Find("WaitingText_Top").GetComponent<TMPro.TMP_Text>();
            Assert.StartsWith("Waiting for Umbra", waiting.text);
            Assert.True(top.inputEnabled);

            MoveTo(bottom, 15f, -10f);
            // When both have arrived, the top character loses input and its rigidbody turns
            // kinematic, freezing it in place.
            Assert.False(top.inputEnabled);
            Assert.True(top.GetComponent<Rigidbody>().isKinematic);

            // 1.5 s after both arrive, the overlay is inactive and the global listener volume is
            // 0, but the scene has not changed yet.
            EngineLoop.Run(1.5f);
            Assert.False(overlay.gameObject.activeSelf);
            Assert.Equal(0f, AudioListener.volume, 3);
            Assert.Equal("02 Level", SceneManager.GetActiveScene().name);

            // A further 3 s is enough for the next build scene to become active.
            EngineLoop.Run(3f);
            Assert.Equal("03 Next", SceneManager.GetActiveScene().name);
        }

        // ── Lever doors ───────────────────────────────────────────────────────

        private static LeverDoorController Lever(Vector3 at, Transform door,
            LeverDoorController.CharacterSide side = LeverDoorController.CharacterSide.Top)
        {
            var lever = new GameObject("Lever").AddComponent<LeverDoorController>();
            lever.transform.position = at;
            // The side defaults to Top, so only the character named here can pull this lever.
            TestWorld.Set(lever, "allowedCharacter", side);
            TestWorld.Set(lever, "targetDoor", door);
            return lever;
        }

        private static Transform Door(Vector3 at)
        {
            var door = new GameObject("Door").transform;
            door.position = at;
            return door;
        }

        [Fact]
        public void LeverDoor_WPullsTheLeverWhichSlidesItsDoorOpenAndHandsControlBack()
        {
            Movement top = null;
            LeverDoorController lever = null;
            Transform door = null;
            EngineLoop.Build(() =>
            {
                (_, top, _) = TestWorld.TwoCharacters();
                TestWorld.AudioManager();
                new GameObject("ScreenShakeManager").AddComponent<ScreenShakeManager>();
                door  = Door(new Vector3(6f, 0f, 0f));
                // The lever sits 1.5 units from the top character at x 0, near enough for the W
                // press to reach it.
                lever = Lever(new Vector3(1.5f, 0f, 0f), door);
            });
            EngineLoop.Run(0.3f);

            // A single tap pulls the lever and takes input away from the puller straight away.
            TestWorld.Tap("w");
            Assert.True(lever.IsPulled);
            Assert.False(top.inputEnabled);
            Assert.Contains("leverPull", TestWorld.PlayingClips());

            // Input returns after 0.2 s while the door keeps moving.
            EngineLoop.Run(0.2f);
            Assert.True(top.inputEnabled);
            Assert.Contains("doorOpen", TestWorld.PlayingClips());

            EngineLoop.Run(3.5f);
            // After 3.5 s the door has risen 3 units, and its shakes open with 0.4 and end with
            // 0.3.
            Assert.Equal(3f, door.position.y, 3);
            Assert.Equal(0.4f, Shakes()[0]);
            Assert.Equal(0.3f, Shakes().Last());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]     // no overview camera: the sequence still runs on and hands control back
        public void LeverOverview_UpShowsTheDoorOpeningAndGivesInputBackOnlyAtTheEnd(bool withCamera)
        {
            Movement top = null, bottom = null;
            LeverDoorController lever = null;
            Transform door = null;
            CinemachineCamera overview = null;
            EngineLoop.Build(() =>
            {
                (_, top, bottom) = TestWorld.TwoCharacters();
                // Both characters are placed in a split-screen camera setup, and a ScreenFader is
                // added for the overview.
                TestWorld.SplitScreen(top.transform, bottom.transform);
                new GameObject("ScreenFader").AddComponent<ScreenFader>();
                door  = Door(new Vector3(20f, 0f, 0f));
                lever = Lever(new Vector3(1.5f, 0f, 0f), door);
                overview = new GameObject("OverviewCam").AddComponent<CinemachineCamera>();
                // The overview camera looks at the door from 20 units away, out of both
                // characters' positions.
                overview.transform.position = new Vector3(20f, 2f, -10f);
                var sequence = new GameObject("Overview").AddComponent<LeverDoorOverviewSequence>();
                TestWorld.Set(sequence, "lever", lever);
                if (withCamera) TestWorld.Set(sequence, "overviewCamera", overview);
                TestWorld.Set(sequence, "isTopCamera", true);
            });
            EngineLoop.Run(0.3f);

            // The top character pulls its lever with the up arrow here, not W.
            TestWorld.Tap("upArrow");
            // Every frame before the top character regains input is checked, and no frame may have
            // either character controllable.
            Assert.DoesNotContain(true, InputUntil(() => top.inputEnabled, top, bottom));
            // With a camera, the overview is switched off at the end. Without one, the object was
            // never given to the sequence and stays active as created.
            Assert.Equal(!withCamera, overview.gameObject.activeSelf);
            Assert.Equal(3f, door.position.y, 3);
            // Input is handed back to the top character only.
            Assert.False(bottom.inputEnabled);
        }

        /// <summary>A single-shot turret in the bottom world firing right at a breakable door 5 units away.</summary>
        private static (TurretController turret, BreakableDoor door) TurretAndDoor()
        {
            var turret = new GameObject("Turret").AddComponent<TurretController>();
            turret.transform.position = new Vector3(3f, -9f, 0f);
            TestWorld.Set(turret, "singleShot", true);
            // The projectile prefab is parked at y 50, far above both worlds.
            TestWorld.Set(turret, "projectilePrefab", new GameObject("ShotPrefab") { transform = { position = new Vector3(0f, 50f, 0f) } });
            var door = GameObject.CreatePrimitive(PrimitiveType.Cube);
            door.name = "BreakableDoor";
            // The cube spans y -9 to -8, covering the turret's height of -9, and sits 5 units to
            // its right (8 - 3).
            door.transform.position = new Vector3(8f, -8.5f, 0f);
            return (turret, door.AddComponent<BreakableDoor>());
        }

        /// <summary>Steps until <paramref name="done"/>, listing before each frame whether either character has input.</summary>
        private static List<bool> InputUntil(System.Func<bool> done, Movement top, Movement bottom)
        {
            var input = new List<bool>();
            while (!done())
            {
                // 15 × 60 = 900 frames. This fails the test with a message instead of looping
                // forever if done never turns true.
                Assert.True(input.Count < 15 * 60, "never done");
                // The flag is recorded before each step, so the frame on which done turns true is
                // not included.
                input.Add(top.inputEnabled || bottom.inputEnabled);
                EngineLoop.Step();
            }
            return input;
        }

        [Fact]
        public void CinematicDoor_BottomLeverByEShowsTheTurretBreakingTheDoorThenHandsControlBack()
        {
            Movement top = null, bottom = null;
            CinematicDoorSequence sequence = null;
            CinemachineCamera cam = null;
            BreakableDoor door = null;
            EngineLoop.Build(() =>
            {
                (_, top, bottom) = TestWorld.TwoCharacters();
                // The bottom-side lever gets no door: in this scene the sequence's job is to have
                // the turret break the breakable door.
                Lever(new Vector3(1.5f, -10f, 0f), null, LeverDoorController.CharacterSide.Bottom);
                TurretController turret;
                (turret, door) = TurretAndDoor();
                cam = new GameObject("CinematicOverviewCam").AddComponent<CinemachineCamera>();
                sequence = new GameObject("Cinematic").AddComponent<CinematicDoorSequence>();
                TestWorld.Set(sequence, "turret", turret);
                TestWorld.Set(sequence, "breakableDoor", door);
            });
            EngineLoop.Run(0.3f);
            // Subscribing before any input guarantees the destroyed and completed events cannot be
            // missed.
            bool broken = false, complete = false;
            door.OnDoorDestroyed += () => broken = true;
            sequence.OnSequenceComplete += () => complete = true;

            // Tab is pressed before E, and the test expects the bottom-side lever to have been
            // pulled.
            TestWorld.Tap("tab");
            TestWorld.Tap("e");
            EngineLoop.Run(1f);
            // One second in, the cinematic camera is active.
            Assert.True(cam.gameObject.activeSelf);

            // Control stays off for the whole cinematic until its completion event. By then the
            // door is broken, the camera is off and the bottom character has input again.
            Assert.DoesNotContain(true, InputUntil(() => complete, top, bottom));
            Assert.True(broken);
            Assert.False(cam.gameObject.activeSelf);
            Assert.True(bottom.inputEnabled);
        }

        [Fact]
        public void DualLever_OnePullPlaysBothHalvesAndHandsControlBackWhenBothEnd()
        {
            Movement top = null, bottom = null;
            Transform exitDoor = null;
            CinemachineCamera topCam = null, bottomCam = null;
            BreakableDoor door = null;
            EngineLoop.Build(() =>
            {
                (_, top, bottom) = TestWorld.TwoCharacters();
                exitDoor = Door(new Vector3(20f, 0f, 0f));
                LeverDoorController lever = Lever(new Vector3(1.5f, 0f, 0f), exitDoor);
                TurretController turret;
                (turret, door) = TurretAndDoor();
                topCam    = new GameObject("TopCinematicCam").AddComponent<CinemachineCamera>();
                bottomCam = new GameObject("BottomCinematicCam").AddComponent<CinemachineCamera>();
                var sequence = new GameObject("DualLever").AddComponent<DualLeverCinematicSequence>();
                TestWorld.Set(sequence, "lever", lever);
                TestWorld.Set(sequence, "topCinematicCamera", topCam);
                TestWorld.Set(sequence, "bottomCinematicCamera", bottomCam);
                TestWorld.Set(sequence, "turret", turret);
                TestWorld.Set(sequence, "breakableDoor", door);
            });
            EngineLoop.Run(0.3f);
            bool broken = false;
            door.OnDoorDestroyed += () => broken = true;

            TestWorld.Tap("w");
            // After 4 s both halves are showing on their own cameras, but the exit door has not
            // moved yet.
            EngineLoop.Run(4f);
            Assert.True(topCam.gameObject.activeSelf && bottomCam.gameObject.activeSelf);
            Assert.Equal(0f, exitDoor.position.y);

            // Input comes back only after both halves end; by then the door is broken and the exit
            // door has risen 3.
            Assert.DoesNotContain(true, InputUntil(() => top.inputEnabled, top, bottom));
            Assert.True(broken);
            Assert.Equal(3f, exitDoor.position.y, 3);
            Assert.False(topCam.gameObject.activeSelf || bottomCam.gameObject.activeSelf);
            Assert.False(bottom.inputEnabled);
        }

        // ── Stone pistons ─────────────────────────────────────────────────────

        /// <summary>
        /// A group at x = 0 in the bottom world (detection radius 20 by default) holding one piston
        /// with its sounds and shakes; its slab is a 1×1 box 4 above the ground, slamming 3 down.
        /// The bottom character stands at <paramref name="characterX"/>.
        /// </summary>
        private static (StonePistonTrap trap, Movement bottom) BuildPistons(float characterX, bool startActive = false)
        {
            StonePistonTrap trap = null;
            Movement bottom = null;
            EngineLoop.Build(() =>
            {
                TestWorld.Ground(-10f, 200f);
                TestWorld.AudioManager();
                new GameObject("ScreenShakeManager").AddComponent<ScreenShakeManager>();
                new GameObject("CharacterRespawnManager").AddComponent<CharacterRespawnManager>();
                var group = new GameObject("PistonGroup").AddComponent<PistonGroupActivator>();
                // The group sits on the bottom world's ground at y -10, which is built 200 units
                // wide.
                group.transform.position = new Vector3(0f, -10f, 0f);
                TestWorld.Set(group, "startActive", startActive);
                var piston = new GameObject("Piston");
                piston.transform.SetParent(group.transform, false);
                // Local 4.5 puts the slab centre at world y -5.5. Its 1×1 box spans -6 to -5, so
                // its underside is 4 above the ground.
                piston.transform.localPosition = new Vector3(0f, 4.5f, 0f);
                piston.AddComponent<BoxCollider>();
                trap = piston.AddComponent<StonePistonTrap>();
                piston.AddComponent<StonePistonSFX>();
                piston.AddComponent<StonePistonShake>();
                // With the default radius of 20, characterX 40 is out of range and 10 or 0 is in
                // range.
                bottom = TestWorld.Character(new Vector3(characterX, -10f, 0f), "Bottom Character");
            });
            return (trap, bottom);
        }

        /// <summary>Runs the loop for <paramref name="seconds"/> and lists the trap's phases in the order they came.</summary>
        private static List<StonePistonTrap.Phase> Watch(StonePistonTrap trap, float seconds)
        {
            var seen = new List<StonePistonTrap.Phase>();
            // Steps = seconds / frame time, rounded to the nearest whole frame.
            for (int i = 0; i < Mathf.RoundToInt(seconds / EngineLoop.FrameTime); i++)
            {
                EngineLoop.Step();
                // A phase is added only when it differs from the last one seen, so the list shows
                // transitions and not frames.
                if (seen.Count == 0 || seen[seen.Count - 1] != trap.CurrentPhase) seen.Add(trap.CurrentPhase);
            }
            return seen;
        }

        [Fact]
        public void Pistons_ActivateAsTheCharacterComesNearAndCycleWithTheirSounds()
        {
            var (trap, bottom) = BuildPistons(characterX: 40f);
            // For 2 s with the character 40 away, the trap never leaves Idle.
            Assert.Equal(new[] { StonePistonTrap.Phase.Idle }, Watch(trap, 2f));

            bottom.transform.position = new Vector3(10f, -10f, 0f);
            // Three frames after the character comes within 10 units, the trap is already
            // extending.
            EngineLoop.Step(3);
            Assert.Equal(StonePistonTrap.Phase.Extending, trap.CurrentPhase);
            Assert.Contains("stonePistonLoop", TestWorld.PlayingClips());

            // Extending: light rumble pulses, no rumble sound.
            EngineLoop.Run(0.15f);
            // Every impulse so far is the 0.03 rumble pulse, and at least two have fired.
            Assert.All(Shakes(), v => Assert.Equal(0.03f, v));
            Assert.True(Shakes().Count >= 2);
            Assert.DoesNotContain("screenShakeRumble", TestWorld.PlayingClips());

            // Holding: the heavy downward thud, with the rumble sound.
            EngineLoop.Run(0.15f);
            Assert.Equal(StonePistonTrap.Phase.Holding, trap.CurrentPhase);
            // The slab has slammed 3 down, from -5.5 to -8.5, bringing its underside to -9.
            Assert.Equal(-8.5f, trap.transform.position.y, 3);
            Assert.Contains("stonePistonImpact", TestWorld.PlayingClips());
            Assert.Contains("screenShakeRumble", TestWorld.PlayingClips());
            // The last impulse is the thud, pointing straight down at strength 0.45.
            Assert.Equal(new Vector3(0f, -0.45f, 0f), CinemachineImpulseSource.Recorded[^1].Velocity);

            // 3.35 s covers the rest of one cycle and the start of the next, since the character
            // is still near.
            Assert.Equal(new[]
            {
                StonePistonTrap.Phase.Holding, StonePistonTrap.Phase.Retracting,
                StonePistonTrap.Phase.Idle, StonePistonTrap.Phase.Extending,
            }, Watch(trap, 3.35f));
            Assert.Contains(0.1f, Shakes());   // the small reset thump back at rest
        }

        [Fact]
        public void Pistons_FinishTheirStrokeAndRestWhenTheCharacterLeaves()
        {
            var (trap, bottom) = BuildPistons(characterX: 10f);
            // Five frames in, the character at x 10 has the trap extending.
            EngineLoop.Step(5);
            Assert.Equal(StonePistonTrap.Phase.Extending, trap.CurrentPhase);

            // The character leaves mid-stroke; the current cycle completes before the trap stops.
            bottom.transform.position = new Vector3(40f, -10f, 0f);

            Assert.Equal(new[]
            {
                StonePistonTrap.Phase.Extending, StonePistonTrap.Phase.Holding,
                StonePistonTrap.Phase.Retracting, StonePistonTrap.Phase.Idle,
            }, Watch(trap, 6f));
            // After the cycle the slab is back at its starting height of -5.5.
            Assert.Equal(-5.5f, trap.transform.position.y, 3);
        }

        [Fact]
        public void Pistons_RespawnACharacterTheSlabSlamsInto()
        {
            // The character stands at x 0, directly under the slab.
            var (trap, bottom) = BuildPistons(characterX: 0f);
            // This is the bottom character's checkpoint; false selects the bottom side.
            CharacterRespawnManager.Instance.SetCheckpoint(false, new Vector3(-15f, -10f, 0f));

            EngineLoop.Run(0.5f);

            // Within 0.5 s the slab has hit the character, and it has been moved to the checkpoint
            // at x -15.
            Assert.Equal(-15f, bottom.transform.position.x, 3);
            Assert.NotEqual(StonePistonTrap.Phase.Idle, trap.CurrentPhase);
        }

        [Fact]
        public void Pistons_StartActiveRunWithNobodyNear()
        {
            // startActive makes the trap cycle even though the only character is 40 away, outside
            // the radius.
            var (trap, _) = BuildPistons(characterX: 40f, startActive: true);

            Assert.Contains(StonePistonTrap.Phase.Holding, Watch(trap, 1f));
        }

        // ── Sand fall ─────────────────────────────────────────────────────────

        private sealed class SandScene
        {
            public SandFallMechanic Mechanic;
            public MeshRenderer TopWall, BottomWall;
            public GameObject BottomColliders;
            public SpriteShapeRenderer FadeIn;
            public Transform Piston, Tree;
            public Movement Top, Bottom;
        }

        private static MeshRenderer Wall(string name, Vector3 at)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.position = at;
            return go.GetComponent<MeshRenderer>();
        }

        /// <summary>
        /// The sand fall level: the top character at a LeverInteractable with a pivot tree (a trunk
        /// 3 above its base at x 10), the level's setup wired to its parts, and the mechanic; with the
        /// cutscene, the mechanic and cutscene wake before the setup, without it after.
        /// </summary>
        private static SandScene BuildSandFall(bool cutscene)
        {
            var s = new SandScene();
            EngineLoop.Build(() =>
            {
                CharacterSwitchManager switcher;
                (switcher, s.Top, s.Bottom) = TestWorld.TwoCharacters();
                // Each clip is made to last 3 seconds.
                TestWorld.AudioManager(clipSeconds: 3f);
                // With the cutscene, the mechanic and cutscene are created before the setup.
                // Without it, the mechanic comes last.
                if (cutscene)
                {
                    s.Mechanic = new GameObject("SandFallMechanic").AddComponent<SandFallMechanic>();
                    var cut = new GameObject("SandFallCutscene").AddComponent<SandFallCutscene>();
                    TestWorld.Set(cut, "sandFallMechanic", s.Mechanic);
                    TestWorld.Set(cut, "characterSwitchManager", switcher);
                }
                s.Tree = new GameObject("Tree").transform;
                // The trunk starts 3 units straight above its pivot at x 10.
                s.Tree.position = new Vector3(10f, 3f, 0f);
                var pivot = new GameObject("TreeBase").transform;
                pivot.position = new Vector3(10f, 0f, 0f);
                var tree = s.Tree.gameObject.AddComponent<PivotTreeFall>();
                TestWorld.Set(tree, "pivot", pivot);
                var lever = new GameObject("SandLever").AddComponent<LeverInteractable>();
                // The lever is 1.5 from the top character at x 0, so a W press reaches it.
                lever.transform.position = new Vector3(1.5f, 0f, 0f);
                TestWorld.Set(lever, "pivotTree", tree);

                s.TopWall         = Wall("TopSand", new Vector3(20f, 3f, 0f));
                // The two sand walls are 10 apart, matching the top (y 0) and bottom (y -10)
                // worlds.
                s.BottomWall      = Wall("BottomSand", new Vector3(20f, -7f, 0f));
                s.BottomColliders = new GameObject("BottomSandColliders");
                s.Piston          = new GameObject("Piston").transform;
                s.FadeIn          = new GameObject("FadeIn").AddComponent<SpriteShapeRenderer>();
                var debris = new GameObject("Debris").AddComponent<SandDebrisSpawner>();
                TestWorld.Set(debris, "sprites", new[] { TestWorld.Sprite("DebrisArt").sprite });
                var setup = new GameObject("SandFallLevel").AddComponent<SandFallSceneSetup>();
                TestWorld.Set(setup, "topSandWallRenderer", s.TopWall);
                TestWorld.Set(setup, "topSandWallSolidCollider", s.TopWall.GetComponent<Collider>());
                TestWorld.Set(setup, "bottomSandWallRenderer", s.BottomWall);
                TestWorld.Set(setup, "bottomSandWallColliderRoot", s.BottomColliders);
                TestWorld.Set(setup, "pistonTransform", s.Piston);
                TestWorld.Set(setup, "fadeInRenderers", new[] { s.FadeIn });
                TestWorld.Set(setup, "debrisSpawner", debris);

                // Without the cutscene, the mechanic is created after the setup so it wakes later.
                if (!cutscene) s.Mechanic = new GameObject("SandFallMechanic").AddComponent<SandFallMechanic>();
            });
            EngineLoop.Run(0.3f);
            return s;
        }

        /// <summary>
        /// Reads _Fill from the renderer's property block, so the value is per renderer and not
        /// from the shared material.
        /// </summary>
        private static float Fill(Renderer r) => TestWorld.Block(r).GetFloat("_Fill");

        private static void AssertSandFallen(SandScene s)
        {
            // Fallen state: the top wall is empty and hidden, the bottom wall is full with its
            // colliders on, the fade-in is fully opaque, and the piston is at local y 2.
            Assert.Equal(0f, Fill(s.TopWall));
            Assert.False(s.TopWall.enabled);
            Assert.Equal(1f, Fill(s.BottomWall));
            Assert.True(s.BottomColliders.activeSelf);
            Assert.True(s.FadeIn.enabled);
            Assert.Equal(1f, s.FadeIn.color.a);
            Assert.Equal(2f, s.Piston.localPosition.y, 3);
            // The tree lies about its base, its trunk turned 85° toward +x.
            Assert.Equal(10f + 3f * Mathf.Sin(85f * Mathf.Deg2Rad), s.Tree.position.x, 3);
            Assert.Equal(3f * Mathf.Cos(85f * Mathf.Deg2Rad), s.Tree.position.y, 3);
            Assert.True(s.Top.inputEnabled);
        }

        [Fact]
        public void SandFall_LeverByWPlaysTheCutsceneThatDrainsTheTopWallIntoTheBottomOneAndFellsTheTree()
        {
            SandScene s = BuildSandFall(cutscene: true);
            // Before the lever, the bottom wall, its colliders and the fade-in are all off.
            Assert.False(s.BottomWall.enabled);
            Assert.False(s.BottomColliders.activeSelf);
            Assert.False(s.FadeIn.enabled);
            int dissolves = 0;
            s.Mechanic.OnDissolveStarted += () => dissolves++;

            TestWorld.Tap("w");
            // 1.6 s in, the top character has no input, the top wall is still solid and the tree
            // has not moved from y 3.
            EngineLoop.Run(1.6f);
            Assert.False(s.Top.inputEnabled);
            Assert.True(s.TopWall.GetComponent<Collider>().enabled);
            Assert.Equal(3f, s.Tree.position.y);

            // Two more seconds and the dissolve has started exactly once. The top wall is no
            // longer solid, the bottom wall is partway filled, and debris pieces and the tree-fall
            // sound exist.
            EngineLoop.Run(2f);
            Assert.Equal(1, dissolves);
            Assert.False(s.TopWall.GetComponent<Collider>().enabled);
            Assert.True(s.BottomWall.enabled);
            Assert.InRange(Fill(s.BottomWall), 0.1f, 0.9f);
            Assert.NotNull(GameObject.Find("SandDebrisPiece"));
            Assert.Contains("treeFall", TestWorld.PlayingClips());

            // After a further 6.5 s the sand has settled, the top character has input and its
            // rigidbody is no longer kinematic.
            EngineLoop.Run(6.5f);
            AssertSandFallen(s);
            Assert.False(s.Top.GetComponent<Rigidbody>().isKinematic);
        }

        [Fact]
        public void SandFall_TheCutscenesUnusedFadeLetsClicksThroughToTheGamesUi()
        {
            BuildSandFall(cutscene: true);
            int clicks = 0;
            new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
            // A Canvas defaults to a screen-space overlay. The button's default-sized rect sits at
            // the screen centre, where the mouse is placed.
            var hud = new GameObject("Hud", typeof(RectTransform)).AddComponent<Canvas>();
            var button = new GameObject("Button", typeof(RectTransform)).AddComponent<UnityEngine.UI.Button>();
            button.transform.SetParent(hud.transform, false);
            button.gameObject.AddComponent<UnityEngine.UI.Image>();
            button.onClick.AddListener(() => clicks++);

            UnityEngine.InputSystem.InputHost.SetMousePosition(new Vector2(Screen.width / 2f, Screen.height / 2f));
            TestWorld.Tap("<Mouse>/leftButton");
            // Exactly one click reaches the button, so nothing left by the cutscene blocks the
            // centre of the screen.
            Assert.Equal(1, clicks);
        }

        [Fact]
        public void SandFall_WithoutACutsceneTheLeverRunsTheMechanicAndControlComesBackWhenTheSandSettles()
        {
            SandScene s = BuildSandFall(cutscene: false);
            Assert.False(s.BottomWall.enabled);

            TestWorld.Tap("w");
            // Without the cutscene, 3 s after W the top character still has no input, the bottom
            // wall is showing, and the tree has dropped below 1.
            EngineLoop.Run(3f);
            Assert.False(s.Top.inputEnabled);
            Assert.True(s.BottomWall.enabled);
            Assert.True(s.Tree.position.y < 1f);

            // 3.5 s more brings the same fully settled state as with the cutscene.
            EngineLoop.Run(3.5f);
            AssertSandFallen(s);
        }
    }
}
