/*
 * Builds small scenes for checkpoints, hazards and camera reactions. Characters are moved by held
 * keys or by setting their transforms, EngineLoop advances time, and the tests check where
 * CharacterRespawnManager puts them back. The checkpoint tests wire a CheckpointManager notice and
 * a popup for each character, and show that a saved point applies only to the character that
 * touched it. The hazard tests cover KillZone, SpikeObstacle and CharacterDeathEffect's hide,
 * flash and burst before the respawn. The camera tests read the recorded impulses and the
 * composer's damping after a landing, and the camera's x after a respawn teleport.
 */
using System.Linq;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// Checkpoints, CharacterRespawnManager and the hazards that call it, the
    /// landing shake with CameraFollowTuner's catch-up burst, and CameraConfinementSmoother's gate.
    /// </summary>
    public class RespawnTests
    {
        public RespawnTests() => EngineLoop.Reset();

        /// <summary>The "Checkpoint Saved" popup under a character (a child above its head).</summary>
        private static AbilityUnlockUI Popup(Movement character)
        {
            var go = new GameObject("CheckpointPopup");
            // worldPositionStays false makes the local offset of 2.5 relative to the character.
            go.transform.SetParent(character.transform, false);
            go.transform.localPosition = new Vector3(0f, 2.5f, 0f);
            return go.AddComponent<AbilityUnlockUI>();
        }

        /// <summary>
        /// Reads the TMP_Text on the popup's own object, which must exist once AbilityUnlockUI is
        /// added.
        /// </summary>
        private static string PopupText(AbilityUnlockUI ui) => ui.GetComponent<TMP_Text>().text;

        // ── Checkpoints ───────────────────────────────────────────────────────

        [Fact]
        public void WalkingIntoACheckpointSavesThatCharactersPointLightsTheTorchAndShowsNoticeAndPopup()
        {
            Movement top = null, bottom = null;
            AbilityUnlockUI topUI = null, bottomUI = null;
            Checkpoint checkpoint = null;
            TextMeshProUGUI notice = null;
            GameObject flame = null;
            Light torch = null;
            EngineLoop.Build(() =>
            {
                TestWorld.AudioManager();
                new GameObject("CharacterRespawnManager").AddComponent<CharacterRespawnManager>();
                var noticeHost = new GameObject("CheckpointManager");
                notice = new GameObject("Notice").AddComponent<TextMeshProUGUI>();
                TestWorld.Set(noticeHost.AddComponent<CheckpointManager>(), "notificationText", notice);
                TestWorld.Ground(0f);
                TestWorld.Ground(-10f);
                top = TestWorld.Character(new Vector3(0f, 0f, 0f));
                bottom = TestWorld.Character(new Vector3(0f, -10f, 0f), "Bottom Character");
                topUI = Popup(top);
                bottomUI = Popup(bottom);

                checkpoint = new GameObject("Checkpoint").AddComponent<Checkpoint>();
                checkpoint.transform.position = new Vector3(8f, 0f, 0f);
                flame = new GameObject("Flame particle");
                flame.AddComponent<ParticleSystem>();
                torch = new GameObject("Point Light").AddComponent<Light>();
                // Checkpoint's private fields are filled by name.
                TestWorld.Set(checkpoint, "flameRoot", flame);
                TestWorld.Set(checkpoint, "torchLight", torch);
                TestWorld.Set(checkpoint, "topCheckpointUI", topUI);
                TestWorld.Set(checkpoint, "bottomCheckpointUI", bottomUI);
            });
            EngineLoop.Run(0.2f);
            // The flame stays inactive until the checkpoint is activated.
            Assert.False(flame.activeSelf);

            InputHost.Press("d");
            // Holding D for 0.8 s walks the top character into the checkpoint at x 8. Only the top
            // character is level with it.
            EngineLoop.Run(0.8f);
            InputHost.Release("d");

            Assert.True(checkpoint.IsActivatedForTop);
            Assert.False(checkpoint.IsActivatedForBottom);
            Assert.True(flame.activeSelf && torch.enabled);
            Assert.Contains("checkpointActivate", TestWorld.PlayingClips());
            // The notice shows at full alpha, and only the top character's popup gets the text.
            Assert.Equal("Checkpoint Saved", notice.text);
            Assert.Equal(1f, notice.alpha);
            Assert.Equal("Checkpoint Saved", PopupText(topUI));
            Assert.Equal("", PopupText(bottomUI));

            // The popup holds, then fades out and clears.
            EngineLoop.Run(2.5f);
            // 2.5 s later the popup is transparent and its text is emptied.
            Assert.Equal(0f, topUI.GetComponent<TMP_Text>().alpha);
            Assert.Equal("", PopupText(topUI));

            // The saved point (checkpoint + offset 0.5 up) is where the top character comes back;
            // the bottom one still comes back where it started.
            top.transform.position = new Vector3(-20f, 5f, 0f);
            bottom.transform.position = new Vector3(-20f, -5f, 0f);
            // RespawnBoth moves both characters at once, with no step.
            CharacterRespawnManager.Instance.RespawnBoth();
            Assert.Equal(new Vector3(8f, 0.5f, 0f), top.transform.position);
            Assert.Equal(new Vector3(0f, -10f, 0f), bottom.transform.position);
        }

        [Fact]
        public void InvisibleCheckpointSavesForItsOwnCharacterOnlyAndPopsTheMessageAboveItsHead()
        {
            Movement bottom = null;
            AbilityUnlockUI bottomUI = null;
            EngineLoop.Build(() =>
            {
                new GameObject("CharacterRespawnManager").AddComponent<CharacterRespawnManager>();
                TestWorld.Ground(-10f);
                bottom = TestWorld.Character(new Vector3(0f, -10f, 0f), "Bottom Character");
                bottomUI = Popup(bottom);
                var cp = new GameObject("InvisibleCheckpoint").AddComponent<InvisibleCheckpoint>();
                cp.transform.position = new Vector3(3f, -10f, 0f);
                TestWorld.Set(cp, "targetCharacter", InvisibleCheckpoint.CharacterTarget.Bottom);
                TestWorld.Set(cp, "message", "Saved!");
            });
            // No input is given, yet within 0.2 s the message shows above the bottom character.
            EngineLoop.Run(0.2f);

            Assert.Equal("Saved!", PopupText(bottomUI));
            bottom.transform.position = new Vector3(-30f, -5f, 0f);
            CharacterRespawnManager.Instance.Respawn(bottom.gameObject);
            // The respawn point is the checkpoint plus 0.5 in y, as for Checkpoint: (3, -10 +
            // 0.5).
            Assert.Equal(new Vector3(3f, -9.5f, 0f), bottom.transform.position);
        }

        // ── Hazards ───────────────────────────────────────────────────────────

        [Fact]
        public void FallingIntoAKillZoneRespawnsAtTheStartWithVelocityClearedAndSounds()
        {
            Movement top = null;
            EngineLoop.Build(() =>
            {
                TestWorld.AudioManager();
                new GameObject("CharacterRespawnManager").AddComponent<CharacterRespawnManager>();
                TestWorld.Ground(0f, width: 6f);
                top = TestWorld.Character(new Vector3(0f, 0f, 0f));
                // The zone spans x 9 to 15 and y -5 to -3, beyond the 6-wide ground.
                TestWorld.TriggerBox<KillZone>(new Vector3(12f, -4f, 0f), new Vector3(6f, 2f, 4f));
            });
            EngineLoop.Run(0.2f);

            // Off the ledge and down into the pit.
            top.transform.position = new Vector3(12f, 2f, 0f);
            bool respawned = false;
            // Up to 120 steps. Any x below 1 means the character was sent back to its start at 0.
            for (int i = 0; i < 120 && !respawned; i++)
            {
                EngineLoop.Step();
                respawned = top.transform.position.x < 1f;
            }

            Assert.True(respawned);
            Assert.Equal(Vector3.zero, top.GetComponent<Rigidbody>().linearVelocity);
            // Velocity is cleared on respawn. The death sound comes first, then the respawn sound.
            Assert.Equal(new[] { "death", "respawn" }, TestWorld.PlayingClips().Where(c => c == "death" || c == "respawn").ToArray());
        }

        [Fact]
        public void TouchingASpikeThroughAChildColliderRespawnsTheCharacter()
        {
            Movement top = null;
            EngineLoop.Build(() =>
            {
                new GameObject("CharacterRespawnManager").AddComponent<CharacterRespawnManager>();
                TestWorld.Ground(0f);
                top = TestWorld.Character(new Vector3(0f, 0f, 0f));
                var spikes = new GameObject("Spikes").AddComponent<SpikeObstacle>();
                var tip = new GameObject("SpikeTip");
                tip.transform.SetParent(spikes.transform, false);
                tip.transform.localPosition = new Vector3(4f, 0.5f, 0f);
                // The collider sits on a child, and SpikeObstacle on the parent has none of its
                // own.
                tip.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 1f);
            });
            EngineLoop.Run(0.2f);

            InputHost.Press("d");
            float furthest = 0f;
            for (int i = 0; i < 60; i++)
            {
                EngineLoop.Step();
                furthest = Mathf.Max(furthest, top.transform.position.x);
                // A drop of more than 1 unit below the furthest x means the character was sent
                // back, which ends the loop early.
                if (top.transform.position.x < furthest - 1f) break;
            }
            InputHost.Release("d");

            // Sent back to the start before passing the spike.
            Assert.InRange(furthest, 2f, 4f);
            Assert.True(top.transform.position.x < 1f);
        }

        /// <summary>The character's body mesh and its CharacterDeathEffect, as the prefab holds them.</summary>
        private static CharacterDeathEffect DeathEffect(Movement character)
        {
            var body = TestWorld.Body(character);
            // The body gets a Lit material with a white _BaseColor, and CharacterDeathEffect is
            // added only after it is in place.
            var mat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            mat.SetColor("_BaseColor", Color.white);
            body.sharedMaterials = new[] { mat };
            return character.gameObject.AddComponent<CharacterDeathEffect>();
        }

        [Fact]
        public void KillZoneDeathFlashesAtTheDeathSpotIgnoresRepeatHitsThenRespawnsVisibleWithABurst()
        {
            Movement top = null;
            CharacterDeathEffect effect = null;
            EngineLoop.Build(() =>
            {
                TestWorld.AudioManager();
                new GameObject("CharacterRespawnManager").AddComponent<CharacterRespawnManager>();
                TestWorld.Ground(0f, width: 6f);
                top = TestWorld.Character(new Vector3(0f, 0f, 0f));
                effect = DeathEffect(top);
                TestWorld.TriggerBox<KillZone>(new Vector3(12f, -4f, 0f), new Vector3(6f, 2f, 4f));
            });
            EngineLoop.Run(0.2f);
            var body = top.GetComponentInChildren<SkinnedMeshRenderer>();
            var rb = top.GetComponent<Rigidbody>();

            top.transform.position = new Vector3(12f, 0f, 0f);
            while (!rb.isKinematic) EngineLoop.Step();
            Vector3 deathSpot = top.transform.position;

            // Dead in the zone: hidden, held still, flash and particles at the death spot; the zone's
            // hits on every physics step change nothing.
            EngineLoop.Run(0.4f);
            Assert.False(body.enabled);
            Assert.Equal(deathSpot, top.transform.position);
            Assert.Equal(deathSpot, effect.DeathWorldPosition);
            Assert.Equal(deathSpot, GameObject.Find("DeathFlashLight").transform.position);
            Assert.Equal(deathSpot, GameObject.Find("DeathParticles_Top Character").transform.position);
            Assert.Single(TestWorld.PlayingClips().Where(c => c == "death"));
            Assert.DoesNotContain("respawn", TestWorld.PlayingClips());

            EngineLoop.Run(0.3f);
            // 0.7 s after death the character is back at x 0, visible and non-kinematic, with a
            // burst and a sound, and time is at normal speed.
            Assert.Equal(0f, top.transform.position.x, 2);
            Assert.True(body.enabled);
            Assert.False(rb.isKinematic);
            Assert.NotNull(GameObject.Find("RespawnBurst"));
            Assert.Contains("respawn", TestWorld.PlayingClips());
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void SlowMotionDeathBurstsItsParticlesWhereTheCharacterDies()
        {
            Movement top = null;
            CharacterDeathEffect effect = null;
            EngineLoop.Build(() =>
            {
                TestWorld.Ground(0f);
                top = TestWorld.Character(new Vector3(0f, 0f, 0f));
                effect = DeathEffect(top);
            });
            EngineLoop.Run(0.2f);
            top.transform.position = new Vector3(7f, 0f, 0f);

            // Called directly, with no hazard or respawn manager. The particles named after the
            // character play at once at its position, (7, 0, 0).
            effect.PlayDeath();

            var particles = GameObject.Find("DeathParticles_Top Character").GetComponent<ParticleSystem>();
            Assert.True(particles.isPlaying);
            Assert.Equal(new Vector3(7f, 0f, 0f), particles.transform.position);
        }

        // ── Shakes ────────────────────────────────────────────────────────────

        [Fact]
        public void HardLandingShakesTheCameraDownAndStartsACatchUpBurstThatEasesBack()
        {
            Movement top = null;
            CinemachinePositionComposer composer = null;
            CinemachineImpulseSource source = null;
            EngineLoop.Build(() =>
            {
                TestWorld.Ground(0f);
                top = TestWorld.Character(new Vector3(0f, 8f, 0f));
                var vcam = new GameObject("TopVirtualCamera").AddComponent<CinemachineCamera>();
                vcam.Follow = top.transform;
                composer = vcam.gameObject.AddComponent<CinemachinePositionComposer>();
                // The authored damping, which the burst lowers and then restores.
                composer.Damping = new Vector3(1f, 0.5f, 1f);
                var tuner = vcam.gameObject.AddComponent<CameraFollowTuner>();
                source = vcam.gameObject.AddComponent<CinemachineImpulseSource>();
                var shakes = vcam.gameObject.AddComponent<CameraImpulseController>();
                // CameraImpulseController's private fields are filled by name.
                TestWorld.Set(shakes, "character", top);
                TestWorld.Set(shakes, "followTuner", tuner);
                TestWorld.Set(shakes, "landImpulseSource", source);
            });

            while (!top.isGrounded) EngineLoop.Step();

            // Falling 8 units lands at about 12.5 u/s: strength 0.4 × (12.5 − 4) / 14.
            var shake = Assert.Single(CinemachineImpulseSource.Recorded);
            // 0.4 × (12.5 − 4) / 14 ≈ 0.243, applied downward, so y falls between -0.3 and -0.2.
            Assert.Equal(0f, shake.Velocity.x);
            Assert.InRange(shake.Velocity.y, -0.3f, -0.2f);
            // The burst starts at a fifth of the authored damping (eased one frame since).
            Assert.InRange(composer.Damping.x, 0.2f, 0.25f);
            // y keeps the authored ratio of half of x.
            Assert.Equal(composer.Damping.x / 2f, composer.Damping.y, 4);

            EngineLoop.Run(0.2f);
            // After 0.2 s the damping is easing back, and by 0.5 s it equals the authored values
            // exactly.
            Assert.InRange(composer.Damping.x, 0.3f, 0.9f);
            EngineLoop.Run(0.3f);
            Assert.Equal(new Vector3(1f, 0.5f, 1f), composer.Damping);

            // A half-unit drop lands too softly for a shake or a burst.
            top.transform.position += new Vector3(0f, 0.5f, 0f);
            EngineLoop.Run(0.6f);
            Assert.True(top.isGrounded);
            // Still only the first impulse is recorded.
            Assert.Single(CinemachineImpulseSource.Recorded);
            Assert.Equal(new Vector3(1f, 0.5f, 1f), composer.Damping);
        }

        [Fact]
        public void ConfinementSmootherCutsOnARespawnTeleport()
        {
            Movement top = null;
            Camera camera = null;
            EngineLoop.Build(() =>
            {
                new GameObject("CharacterRespawnManager").AddComponent<CharacterRespawnManager>();
                TestWorld.Ground(0f, width: 200f);
                top = TestWorld.Character(new Vector3(0f, 0f, 0f));
                camera = new GameObject("Top Split Screen Brain").AddComponent<Camera>();
                // The brain sits on the camera whose x is checked.
                camera.gameObject.AddComponent<CinemachineBrain>();
                var vcam = new GameObject("TopVirtualCamera").AddComponent<CinemachineCamera>();
                vcam.Follow = top.transform;
                vcam.gameObject.AddComponent<CinemachinePositionComposer>();
                vcam.gameObject.AddComponent<CameraConfinementSmoother>();
            });
            EngineLoop.Run(0.3f);

            // Sent 40 units back to its start: the camera cuts there in the same frame.
            top.transform.position = new Vector3(40f, 0f, 0f);
            // 0.2 s at x 40 lets the camera follow there first, so the respawn is a real 40-unit
            // jump.
            EngineLoop.Run(0.2f);
            CharacterRespawnManager.Instance.Respawn(top.gameObject);
            EngineLoop.Step();
            // One step after Respawn the camera's x matches the character's to three decimals, so
            // no damping was applied.
            Assert.Equal(top.transform.position.x, camera.transform.position.x, 3);
        }
    }
}
