/*
 * Checks GameAudioManager and the components that play through it. This covers the one-shots and
 * loops it parents under its own object or a given transform, MasterVolume scaling of each source,
 * fades of AudioListener.volume, and survival across a scene load. It also covers AmbientZone,
 * WorldSFX, CharacterSFX and SwingingPlatform playback. Sounds are observed through
 * TestWorld.PlayingClips, compared as name lists in alphabetical order, and through Count and
 * Sources, the latter also finding stopped sources. The constructor resets the static world, and
 * scenes are built inside EngineLoop.Build before time is driven.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    /// <summary>GameAudioManager and the scripts that play through it.</summary>
    public class AudioTests
    {
        /// <summary>
        /// Runs before each test method, so every test starts with no manager, no sources and a
        /// listener at its default volume.
        /// </summary>
        public AudioTests() => EngineLoop.Reset();

        /// <summary>
        /// Counts entries rather than checking membership, so two sources of one clip count as two.
        /// </summary>
        private static int Count(string clip) => TestWorld.PlayingClips().Count(n => n == clip);

        /// <summary>Sources of a clip in the scene, playing or not.</summary>
        private static AudioSource[] Sources(string clip) =>
            Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Where(s => s.clip.name == clip).ToArray();

        /// <summary>
        /// Both characters with the switch manager, the audio manager, and a Cave zone (a 6-unit
        /// trigger box) around the top character. Call inside EngineLoop.Build.
        /// </summary>
        private static AmbientZone CaveAroundTop(out GameAudioManager mgr)
        {
            mgr = TestWorld.AudioManager();
            TestWorld.TwoCharacters();
            // The box centred at (0, 1, 0) with size 6×6×4 spans x −3..3, y −2..4 and z −2..2;
            // only the top character stands inside it.
            return TestWorld.TriggerBox("CaveZone", new Vector3(0f, 1f, 0f), new Vector3(6f, 6f, 4f)).AddComponent<AmbientZone>();
        }

        // ── UISFX, MasterVolume, scenes, intro mode ───────────────────────────

        [Fact]
        public void UISFX_PauseSoundIsHeardWhileTheGameIsPaused_WorldSoundsWait()
        {
            GameScenes.Register();
            // Loading the level through the registered scene gives the level its own pause menu
            // and its own manager, reached below through GameAudioManager.Instance.
            SceneManager.LoadScene(GameScenes.Level);
            EngineLoop.Run(1f);
            GameAudioManager mgr = TestWorld.Clips(GameAudioManager.Instance);
            // The lever pull is started before the pause, so it is already playing when
            // AudioListener.pause takes effect.
            mgr.Play(mgr.leverPull, new Vector3(3f, 1f, 0f));

            TestWorld.Tap("escape");            // the level's pause menu
            // Escape opens the pause menu, and its uiPause clip starts while the lever pull is
            // still listed as playing.
            Assert.Equal(new[] { "leverPull", "uiPause" }, TestWorld.PlayingClips());

            // The 1 s UI clip plays out during the pause and its object is released; the lever
            // sound is held by AudioListener.pause.
            EngineLoop.Run(1.2f);
            Assert.Equal(new[] { "leverPull" }, TestWorld.PlayingClips());
            // After the pause clip ends, only the lever's source remains under the manager.
            Assert.Single(mgr.GetComponentsInChildren<AudioSource>());
        }

        [Fact]
        public void MasterVolume_ReachesPlayingOneShotsAndLoops()
        {
            GameAudioManager mgr = null;
            var door = new GameObject("Door");
            EngineLoop.Build(() => mgr = TestWorld.AudioManager());
            // Each source's volume is its entry volume times MasterVolume, which is still 1 here,
            // so the shot starts at 0.8.
            mgr.turretFire.volume = 0.8f;
            mgr.doorSlideLoop.volume = 0.5f;
            mgr.Play(mgr.turretFire, Vector3.zero);
            AudioSource loop = mgr.PlayLoop(mgr.doorSlideLoop, door.transform);
            AudioSource shot = mgr.GetComponentsInChildren<AudioSource>().Single();
            Assert.Equal(0.8f, shot.volume, 3);

            // What the menus' volume sliders do.
            mgr.MasterVolume = 0.25f;

            // The setter rescales sources already playing: 0.8 × 0.25 = 0.2 for the one-shot and
            // 0.5 × 0.25 = 0.125 for the loop.
            Assert.Equal(0.2f, shot.volume, 3);
            Assert.Equal(0.125f, loop.volume, 3);
            // A sound started afterwards starts at the new level.
            mgr.PlayCharacter(mgr.jump);
            // The jump entry's volume is left untouched, and the result 0.25 at master 0.25 shows
            // it is 1.
            Assert.Equal(0.25f, mgr.GetComponentsInChildren<AudioSource>().Single(s => s.clip.name == "jump").volume, 3);
        }

        [Fact]
        public void Manager_SurvivesTheSceneLoadWithItsVolume_FadeOutAllEndsWithTheScene()
        {
            GameAudioManager first = null;
            // Menu and Level are the build scenes, and each registration's callback runs when its
            // scene loads; both create an audio manager.
            SceneManager.SetBuildScenes("Menu", "Level");
            SceneManager.RegisterScene("Menu", () => first = TestWorld.AudioManager());
            SceneManager.RegisterScene("Level", () => TestWorld.AudioManager());
            SceneManager.LoadScene("Menu");
            EngineLoop.Step();
            first.MasterVolume = 0.3f;

            // FadeOutAll moves AudioListener.volume from 1 to 0 over the given second: about half
            // at 0.5 s, exactly 0 after 1.1 s.
            first.FadeOutAll(1f);
            EngineLoop.Run(0.5f);
            Assert.InRange(AudioListener.volume, 0.4f, 0.6f);
            EngineLoop.Run(0.6f);
            Assert.Equal(0f, AudioListener.volume);

            // Two steps after loading Level, only the Menu's manager exists, still at 0.3, and the
            // listener volume faded to 0 has been put back to 1.
            SceneManager.LoadScene("Level");
            EngineLoop.Step(2);
            Assert.Same(first, GameAudioManager.Instance);
            Assert.Single(Object.FindObjectsByType<GameAudioManager>(FindObjectsSortMode.None));
            Assert.Equal(0.3f, GameAudioManager.Instance.MasterVolume);
            Assert.Equal(1f, AudioListener.volume);
        }

        [Fact]
        public void IntroMode_LowersTheWholeMixAndRestoresItOverTheGivenFades()
        {
            GameAudioManager mgr = null;
            EngineLoop.Build(() => mgr = TestWorld.AudioManager());
            // Intro mode lowers AudioListener.volume to 0.4 over 1 s. Turning it off raises it
            // back to 1 over 0.5 s, passing 0.4 + 0.6 × 0.5 = 0.7 at the quarter-second midpoint.
            mgr.SetIntroMode(true, 1f);
            EngineLoop.Run(1.1f);
            Assert.Equal(0.4f, AudioListener.volume, 3);

            mgr.SetIntroMode(false, 0.5f);
            EngineLoop.Run(0.25f);
            Assert.InRange(AudioListener.volume, 0.6f, 0.8f);
            EngineLoop.Run(0.3f);
            Assert.Equal(1f, AudioListener.volume);
        }

        // ── Loops and empty entries ───────────────────────────────────────────

        [Fact]
        public void StopLoop_FadesOutThenDestroys_HarmlessTwiceOrOnASourceGoneWithItsParent()
        {
            GameAudioManager mgr = null;
            // The piston and projectile exist before Build so the two loops have parents to
            // follow.
            var piston = new GameObject("Piston");
            var projectile = new GameObject("Projectile");
            EngineLoop.Build(() => mgr = TestWorld.AudioManager());
            AudioSource loop = mgr.PlayLoop(mgr.stonePistonLoop, piston.transform);
            AudioSource flight = mgr.PlayLoop(mgr.projectileLoop, projectile.transform);
            Assert.True(loop.loop);
            // PlayLoop parents the new source to the given transform, so destroying that object
            // takes the source with it.
            Assert.Same(piston.transform, loop.transform.parent);
            EngineLoop.Run(2f);
            Assert.Equal(new[] { "projectileLoop", "stonePistonLoop" }, TestWorld.PlayingClips());

            // The repeated StopLoop on one source, and the StopLoop on a source whose parent was
            // destroyed a step earlier, must raise nothing; EngineLoop.Exceptions is checked at
            // the end.
            mgr.StopLoop(loop, 0.3f);
            mgr.StopLoop(loop, 0.3f);
            Object.Destroy(projectile);
            EngineLoop.Step();
            mgr.StopLoop(flight, 0.3f);
            EngineLoop.Run(0.15f);
            // Halfway through the 0.3 s fade the loop is at about half volume.
            Assert.InRange(loop.volume, 0.3f, 0.7f);
            EngineLoop.Run(0.25f);

            // Unity's overloaded == reports a destroyed object as null even though the reference
            // is still held; the piston it was attached to is left alive.
            Assert.True(loop == null);
            Assert.True(piston != null);
            Assert.Empty(TestWorld.PlayingClips());
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void EntryWithoutClips_PlaysNothingAndGivesNoLoop()
        {
            GameAudioManager mgr = null;
            EngineLoop.Build(() => mgr = TestWorld.AudioManager());
            // An empty clip array and a null clip array both count as nothing to play, and a null
            // entry passed to PlayCharacter is accepted too.
            mgr.doorOpen.clips = new AudioClip[0];
            mgr.waterEnter.clips = null;

            mgr.Play(mgr.doorOpen, Vector3.zero);
            mgr.Play2D(mgr.waterEnter);
            mgr.PlayCharacter(null);
            // PlayLoop returns null instead of a source, and none of the four calls creates any
            // AudioSource.
            Assert.Null(mgr.PlayLoop(mgr.doorOpen, mgr.transform));

            Assert.Empty(mgr.GetComponentsInChildren<AudioSource>());
        }

        // ── AmbientZone ───────────────────────────────────────────────────────

        [Fact]
        public void AmbientZone_ActiveCharactersLoopFadesInAndOut_FollowsMaster_ScattersOneShots()
        {
            GameAudioManager mgr = null;
            AmbientZone zone = null;
            EngineLoop.Build(() =>
            {
                zone = CaveAroundTop(out mgr);
                mgr.ambientCave.volume = 0.8f;
                // Equal minimum and maximum intervals of 2 s make the first scattered one-shot
                // come exactly 2 s after the loop started.
                TestWorld.Set(zone, "oneShotIntervalMin", 2f);
                TestWorld.Set(zone, "oneShotIntervalMax", 2f);
            });

            // At 0.75 s the loop is 2D (spatialBlend 0) and still fading in, at roughly half of
            // its 0.8 target.
            EngineLoop.Run(0.75f);
            AudioSource loop = Sources("ambientCave").Single();
            Assert.True(loop.isPlaying && loop.loop);
            Assert.Equal(0f, loop.spatialBlend);
            Assert.InRange(loop.volume, 0.35f, 0.45f);
            EngineLoop.Run(1f);
            Assert.Equal(0.8f, loop.volume, 3);
            // The master change reaches the zone's loop within one step: 0.8 × 0.5 = 0.4.
            mgr.MasterVolume = 0.5f;
            EngineLoop.Step();
            Assert.Equal(0.4f, loop.volume, 3);

            // A drip 2 s after the loop started, somewhere in the play plane within 15 units.
            EngineLoop.Run(0.5f);
            // Sources finds the drip whether or not it is still playing, so the check does not
            // depend on the drip clip's length.
            Transform drip = Sources("ambientCaveOneShots").Single().transform;
            Assert.True(Vector3.Distance(drip.position, zone.transform.position) <= 15f);
            Assert.Equal(zone.transform.position.z, drip.position.z);

            // Control goes to the bottom character, outside the zone: the loop fades over 2 s and is gone.
            TestWorld.Tap("tab");
            EngineLoop.Run(1f);
            Assert.InRange(loop.volume, 0.15f, 0.25f);
            EngineLoop.Run(1.1f);
            Assert.True(loop == null);
            Assert.DoesNotContain("ambientCave", TestWorld.PlayingClips());

            // Tabbing back to the top character starts exactly one new cave loop at once.
            TestWorld.Tap("tab");
            Assert.Equal(1, Count("ambientCave"));
        }

        [Fact]
        public void AmbientZone_ReenteredDuringTheFadeOut_OldLoopEndsAndNewOneFadesInFromSilence()
        {
            // The manager is discarded; only the loops the zone starts are inspected.
            EngineLoop.Build(() => CaveAroundTop(out _));
            EngineLoop.Run(2f);
            AudioSource first = Sources("ambientCave").Single();

            // Leaving and re-entering 1 s apart catches the first loop halfway through its
            // fade-out.
            TestWorld.Tap("tab");
            EngineLoop.Run(1f);
            TestWorld.Tap("tab");
            EngineLoop.Step();
            // The re-entry makes a different source that starts near silence, not the old one
            // faded back up.
            AudioSource second = Sources("ambientCave").Single(s => s != first);
            Assert.True(second.volume < 0.05f, $"volume {second.volume}");

            EngineLoop.Run(1.5f);
            // 1.5 s later the old source is destroyed, a single cave loop plays, and the new one
            // is at full volume 1.
            Assert.True(first == null);
            Assert.Equal(1, Count("ambientCave"));
            Assert.Equal(1f, second.volume, 3);
        }

        [Fact]
        public void AmbientZone_TurnedOffDuringTheFadeOut_LeavesNoLoopBehind()
        {
            AmbientZone zone = null;
            EngineLoop.Build(() => zone = CaveAroundTop(out _));
            EngineLoop.Run(2f);
            TestWorld.Tap("tab");
            EngineLoop.Run(0.5f);

            // The zone's object is disabled for one step in the middle of the fade, then
            // re-enabled while control is still with the bottom character outside it; 2.5 s later
            // no cave source exists, playing or stopped.
            zone.gameObject.SetActive(false);
            EngineLoop.Step();
            zone.gameObject.SetActive(true);
            EngineLoop.Run(2.5f);
            Assert.Empty(Sources("ambientCave"));
        }

        // ── WorldSFX ──────────────────────────────────────────────────────────

        [Fact]
        public void WorldSFX_PlaysItsSiblingsEventAndItsPublicSoundsWhereItStands()
        {
            SandFallMechanic sand = null;
            WorldSFX sfx = null;
            EngineLoop.Build(() =>
            {
                // Clips 30 s long keep every one-shot listed as playing when the assertion runs.
                TestWorld.AudioManager(clipSeconds: 30f);
                var go = new GameObject("SandFall");
                go.transform.position = new Vector3(4f, 2f, 0f);
                sand = go.AddComponent<SandFallMechanic>();
                sfx = go.AddComponent<WorldSFX>();
            });

            // TriggerFall raises the sibling SandFallMechanic's event, and the WorldSFX on the
            // same object answers with sandDissolve; the checkpoint sound is called directly.
            sand.TriggerFall();
            EngineLoop.Step(2);
            sfx.PlayCheckpointActivate();

            Assert.Equal(new[] { "checkpointActivate", "sandDissolve" }, TestWorld.PlayingClips());
            foreach (string clip in new[] { "checkpointActivate", "sandDissolve" })
            {
                AudioSource shot = Sources(clip).Single();
                // Both one-shots sit at the object's position, (4, 2, 0), and are fully 3D.
                Assert.Equal(new Vector3(4f, 2f, 0f), shot.transform.position);
                Assert.Equal(1f, shot.spatialBlend);
            }
        }

        [Fact]
        public void WorldSFX_SetToAnotherTypeLeavesTheSiblingsEventSilent()
        {
            SandFallMechanic sand = null;
            EngineLoop.Build(() =>
            {
                TestWorld.AudioManager();
                var go = new GameObject("SandFall");
                sand = go.AddComponent<SandFallMechanic>();
                // soundType is set to Lever through its field, so this WorldSFX does not answer
                // the sand fall.
                TestWorld.Set(go.AddComponent<WorldSFX>(), "soundType", WorldSFX.WorldSoundType.Lever);
            });

            sand.TriggerFall();
            EngineLoop.Step(2);

            Assert.Empty(TestWorld.PlayingClips());
        }

        [Fact]
        public void WorldSFX_DoorSlideLoop_OneAtATime_StoppedOnRequestOrWhenDisabled()
        {
            WorldSFX sfx = null;
            EngineLoop.Build(() =>
            {
                TestWorld.AudioManager();
                sfx = new GameObject("Door").AddComponent<WorldSFX>();
            });

            // Starting twice still leaves one loop, parented to the door object.
            sfx.StartDoorSlideLoop();
            sfx.StartDoorSlideLoop();
            EngineLoop.Run(0.4f);
            AudioSource loop = Sources("doorSlideLoop").Single();
            Assert.Same(sfx.transform, loop.transform.parent);
            Assert.True(loop.isPlaying);

            // Stopping twice is harmless, and the loop is gone within 0.4 s.
            sfx.StopCurrentLoop();
            sfx.StopCurrentLoop();
            EngineLoop.Run(0.4f);
            Assert.Empty(Sources("doorSlideLoop"));

            // Disabling the component also stops a running loop, and none of these calls raises an
            // exception.
            sfx.StartDoorSlideLoop();
            sfx.enabled = false;
            EngineLoop.Run(0.4f);
            Assert.Empty(Sources("doorSlideLoop"));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // ── CharacterSFX ──────────────────────────────────────────────────────

        [Fact]
        public void CharacterSFX_HardLandingJumpDoubleJumpDashLandTurnAndFootsteps()
        {
            Movement m = null;
            CharacterSFX sfx = null;
            EngineLoop.Build(() =>
            {
                TestWorld.AudioManager(clipSeconds: 30f);
                TestWorld.Ground();
                // Dropped from 16 units, it lands at about 17.7 units/s, above the hard-landing threshold.
                m = TestWorld.Character(new Vector3(0f, 16f, 0f));
                m.HasDoubleJump = true;
                m.HasDash = true;
                sfx = m.gameObject.AddComponent<CharacterSFX>();
            });
            // After 2.5 s the drop and the hard landing are over, and landHard is the only sound
            // so far.
            EngineLoop.Run(2.5f);
            Assert.Equal(new[] { "landHard" }, TestWorld.PlayingClips());

            // Footsteps come as animation events: heard on the ground, not well into a jump.
            sfx.OnFootstep();
            TestWorld.Tap("space");
            EngineLoop.Run(0.3f);
            sfx.OnFootstep();
            // The second space in the air is the double jump, and shift dashes; 2 s later the
            // character is down, which plays land.
            TestWorld.Tap("space");
            TestWorld.Tap("leftShift");
            EngineLoop.Run(2f);
            Assert.True(m.isGrounded);

            // Running right, then turning left at speed.
            InputHost.Press("d");
            EngineLoop.Run(0.5f);
            InputHost.Release("d");
            InputHost.Press("a");
            EngineLoop.Step(2);
            InputHost.Release("a");

            // Each sound was heard exactly once; the list is sorted by name, not by play order.
            Assert.Equal(new[] { "dash", "directionChange", "doubleJump", "footstep", "jump", "land", "landHard" },
                         TestWorld.PlayingClips());
        }

        [Fact]
        public void CharacterSFX_BurrowEnterLoopBoostAndLaunch()
        {
            DiggingAbility dig = null;
            EngineLoop.Build(() =>
            {
                TestWorld.AudioManager(clipSeconds: 30f);
                TestWorld.Ground();
                // The wall centred at x 5 with width 5 spans 2.5 to 7.5; HasBurrowBoost lets the
                // second shift inside the sand boost.
                TestWorld.SandWall(new Vector3(5f, 2f, 0f), new Vector3(5f, 4f, 2f));
                dig = TestWorld.Digger(new Vector3(1.5f, 0f, 0f));
                dig.HasBurrowBoost = true;
                dig.gameObject.AddComponent<CharacterSFX>();
            });
            EngineLoop.Run(0.2f);

            // The burrow starts burrowEnter and a looping burrowLoop parented to the digger.
            TestWorld.Tap("leftShift");
            AudioSource loop = Sources("burrowLoop").Single();
            Assert.True(loop.isPlaying && loop.loop);
            Assert.Same(dig.transform, loop.transform.parent);
            EngineLoop.Run(0.2f);
            TestWorld.Tap("leftShift");
            // 0.65 s after the boost the digger has launched out, so burrowLaunch plays and the
            // natural burrowExit does not.
            EngineLoop.Run(0.65f);
            Assert.False(dig.IsBurrowing);

            // The loop fades over 0.3 s once the launch is out, then it is gone.
            EngineLoop.Run(0.4f);
            Assert.True(loop == null);
            foreach (string clip in new[] { "burrowEnter", "burrowBoost", "burrowLaunch" })
                Assert.Equal(1, Count(clip));
            Assert.Equal(0, Count("burrowExit"));
        }

        // ── SwingingPlatform ───────────────────────────────────────────────────────

        [Fact]
        public void SwingingPlatform_CreaksOncePerSwing_NotEveryPhysicsStep()
        {
            GameAudioManager mgr = null;
            EngineLoop.Build(() =>
            {
                mgr = TestWorld.AudioManager(clipSeconds: 30f);
                var platform = new GameObject("SwingingPlatform");
                platform.AddComponent<BoxCollider>().size = new Vector3(4f, 0.5f, 1f);
                platform.AddComponent<SwingingPlatform>();
                // A rider off-centre: the landing nudge swings the platform over to its stop.
                var rider = new GameObject("Rider") { tag = "Player" };
                rider.transform.position = new Vector3(1.5f, 0.75f, 0f);
                rider.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
            });

            // Three seconds cover the landing and one swing to the stop, and 30 s clips keep every
            // creak of that time in the count.
            EngineLoop.Run(3f);

            // The landing creak with its chain clink, then one creak for the swing.
            Assert.Equal(1, Count("chainClink"));
            Assert.Equal(2, Count("swingingPlatformCreak"));
        }
    }
}
