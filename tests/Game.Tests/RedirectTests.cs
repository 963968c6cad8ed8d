/*
 * Tests the redirect ability, projectile portals, plant turrets, the projectile spawner and
 * breakable doors, each in a small scene built in EngineLoop.Build and run forward in time. Turret
 * assembles a TurretController with its animator's sprite renderer and three named sprites, so
 * SpriteOf can read the turret's state from the shown sprite's name. Clones keeps only objects
 * whose names end in "(Clone)", which is how Instantiate names its copies, so only shots fired
 * from a prefab are counted. Effects are read from Time.timeScale, Rigidbody velocities, events,
 * playing clips and recorded Cinemachine impulses.
 */
using System.Linq;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// RedirectAbility catching IRedirectTargets (Projectile, TurretProjectile) with the
    /// ProjectileRedirectIndicator, ProjectilePortal, turrets, ProjectileSpawner, BreakableDoor, and shots hitting characters.
    /// </summary>
    public class RedirectTests
    {
        public RedirectTests() => EngineLoop.Reset();

        // As a prefab for a spawner or turret a projectile is left far off (the stand-in keeps prefabs in the scene).
        private static readonly Vector3 FarAway = new Vector3(1000f, 1000f, 0f);

        /// <summary>The spawned copies of T (a prefab left in the scene is not counted).</summary>
        private static T[] Clones<T>() where T : Component =>
            Object.FindObjectsByType<T>(FindObjectsSortMode.None).Where(c => c.name.EndsWith("(Clone)")).ToArray();

        /// <summary>A plant turret at <paramref name="position"/> firing along +x: TurretController, its animator and sprites.</summary>
        private static TurretController Turret(Vector3 position, GameObject projectilePrefab, bool startActive = true)
        {
            var go = new GameObject("PlantTurret");
            go.transform.position = position;
            var turret = go.AddComponent<TurretController>();
            // The animator is fetched, not added, so adding TurretController must bring it along.
            var animator = go.GetComponent<TurretPlantAnimator>();
            var sprite = TestWorld.Sprite("PlantSprite", go.transform);
            TestWorld.Set(animator, "spriteRenderer", sprite);
            foreach (var name in new[] { "dormantSprite", "idleSprite", "chargeSprite" })
            {
                // Each sprite is a blank 8×8 texture pivoted at its bottom centre. Only its name
                // matters, for SpriteOf.
                var art = Sprite.Create(new Texture2D(8, 8), new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0f));
                art.name = name;
                TestWorld.Set(animator, name, art);
            }
            // Private fields are set by name through TestWorld.Set.
            TestWorld.Set(turret, "projectilePrefab", projectilePrefab);
            TestWorld.Set(turret, "startActive", startActive);
            return turret;
        }

        private static string SpriteOf(TurretController turret) => turret.GetComponentInChildren<SpriteRenderer>().sprite.name;

        // ── Redirect ──────────────────────────────────────────────────────────

        [Fact]
        public void HoldingRightMouseNearAShotCatchesItInSlowMotionAndReleasingSendsBothTheAimedWays()
        {
            Movement bottom = null;
            RedirectAbility redirect = null;
            Projectile shot = null;
            Camera camera = null;
            EngineLoop.Build(() =>
            {
                TestWorld.Ground(-10f);
                bottom = TestWorld.Character(new Vector3(0f, -10f, 0f), "Divided White");
                redirect = bottom.gameObject.AddComponent<RedirectAbility>();
                // An orthographic camera at (0, -8) is used as the aim camera. Its position and
                // size drive the pointer mapping further down.
                camera = new GameObject("Bottom Split Screen Brain").AddComponent<Camera>();
                camera.orthographic = true;
                camera.transform.position = new Vector3(0f, -8f, -10f);
                TestWorld.Set(redirect, "aimCamera", camera);
                // The shot starts 12 units right of the character and 1 unit above it.
                shot = TestWorld.Projectile(new Vector3(12f, -9f, 0f)).GetComponent<Projectile>();
            });
            int confirmed = 0;
            redirect.OnRedirectConfirmed += () => confirmed++;
            // At 6 u/s leftward, the shot is 6 units from the character (x about 5.92, since 5.92²
            // + 1² ≈ 36) after about 1.01 s. At 0.5 s it is still at x 9, outside the radius.
            shot.Launch(Vector2.left, 6f);
            var ring = shot.GetComponentInChildren<LineRenderer>(true);
            var arrows = bottom.GetComponentsInChildren<LineRenderer>(true);

            // Held before the shot is in range: it is caught as it crosses the 6-unit radius.
            InputHost.Press("<Mouse>/rightButton");
            EngineLoop.Run(0.5f);
            Assert.False(ring.enabled);
            EngineLoop.Run(0.6f);

            // Catching slows time to 0.05, stops the shot, and shows its ring and the character's
            // aim arrows.
            Assert.Equal(0.05f, Time.timeScale);
            Assert.Equal(0f, shot.Speed);
            Assert.InRange(shot.transform.position.x, 5f, 6.1f);
            Assert.True(ring.enabled);
            Assert.All(arrows, a => Assert.True(a.enabled));

            // Aim up and to the left of the shot: the character goes that way, the shot the other.
            Vector3 aimAt = shot.transform.position + new Vector3(-3f, 3f, 0f);
            // Maps the world point to pixels through the orthographic camera. The half-height is
            // orthographicSize and the half-width is that times aspect, both centred on the
            // camera. With size 5 and aspect 2, a point 2 units right of the camera lands 2/20 of
            // the screen width right of centre.
            InputHost.SetMousePosition(new Vector2(
                (aimAt.x - camera.transform.position.x) / (2f * camera.orthographicSize * camera.aspect) * Screen.width + Screen.width / 2f,
                (aimAt.y - camera.transform.position.y) / (2f * camera.orthographicSize) * Screen.height + Screen.height / 2f));
            // Three steps let the aim register, and one step after the release applies the launch.
            EngineLoop.Step(3);
            InputHost.Release("<Mouse>/rightButton");
            EngineLoop.Step();

            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(1, confirmed);
            Assert.False(ring.enabled);
            Assert.All(arrows, a => Assert.False(a.enabled));
            Vector3 shotVelocity = shot.GetComponent<Rigidbody>().linearVelocity;
            // The shot leaves at 12, twice its incoming 6, heading down and right, opposite the
            // aim. The character goes up and left at more than 15 on each axis, and the shot can
            // no longer be caught.
            Assert.Equal(12f, shotVelocity.magnitude, 2);
            Assert.True(shotVelocity.x > 8f && shotVelocity.y < -8f, $"{shotVelocity}");
            Vector3 launch = bottom.GetComponent<Rigidbody>().linearVelocity;
            Assert.True(launch.x < -15f && launch.y > 15f, $"{launch}");
            Assert.False(shot.IsCatchable);
        }

        [Fact]
        public void TheAbilityDisabledWhileAimingGivesTimeAndTheCharactersBack()
        {
            Movement bottom = null;
            RedirectAbility redirect = null;
            EngineLoop.Build(() =>
            {
                CharacterSwitchManager manager;
                (manager, _, bottom) = TestWorld.TwoCharacters();
                redirect = bottom.gameObject.AddComponent<RedirectAbility>();
                TestWorld.Set(redirect, "switchManager", manager);
                // This shot starts 3 units away, already inside the catch radius.
                TestWorld.Projectile(new Vector3(3f, -9f, 0f));
            });
            EngineLoop.Run(0.3f);
            InputHost.Press("<Mouse>/rightButton");
            // With a shot in range, one step after the press is enough to catch it, slow time and
            // make the character kinematic.
            EngineLoop.Step();
            Assert.Equal(0.05f, Time.timeScale);
            Assert.True(bottom.GetComponent<Rigidbody>().isKinematic);

            // Disabling the component mid-aim undoes both at once, with no step.
            redirect.enabled = false;
            Assert.Equal(1f, Time.timeScale);
            Assert.False(bottom.GetComponent<Rigidbody>().isKinematic);
        }

        // ── Portals ───────────────────────────────────────────────────────────

        [Fact]
        public void ShotsGoInAtOnePortalAndComeOutAtItsExitAlongItsFacingWithoutBeingTakenBackIn()
        {
            ProjectilePortal a = null, b = null;
            EngineLoop.Build(() =>
            {
                // Long clips keep the portal sounds listed as playing when they are checked 1.2 s
                // in.
                TestWorld.AudioManager(clipSeconds: 5f);
                a = TestWorld.TriggerBox<ProjectilePortal>(new Vector3(6f, 0f, 0f), new Vector3(1f, 4f, 4f));
                b = TestWorld.TriggerBox<ProjectilePortal>(new Vector3(-20f, 10f, 0f), new Vector3(1f, 4f, 4f));
                // Rotating 90° about z turns B's facing from +x to +y, which is why shots come out
                // moving up.
                b.transform.rotation = Quaternion.Euler(0f, 0f, 90f);   // B faces up
                TestWorld.Set(a, "exitPortal", b);
                TestWorld.Set(b, "exitPortal", a);
            });
            var turretShot = new GameObject("PlantBullet").AddComponent<TurretProjectile>();
            turretShot.transform.position = new Vector3(0f, 1f, 0f);
            // The turret shot at 10 u/s reaches A's face near x 5.5 in about 0.55 s. The
            // character's shot at 6 u/s takes about 0.92 s, so both have passed through by 1.2 s.
            turretShot.Initialize(Vector2.right, 10f);
            var shot = TestWorld.Projectile(new Vector3(0f, -1f, 0f)).GetComponent<Projectile>();
            shot.Launch(Vector2.right, 6f);

            EngineLoop.Run(1.2f);

            // The turret shot comes out as a copy, the character's shot itself; both fly up from B,
            // which (linked back to A) does not take them straight back in.
            Assert.True(turretShot == null);
            // Exactly one TurretProjectile remains, the copy. The character's shot is the same
            // object, now moving straight up at its original speed of 6.
            var copy = Assert.Single(Object.FindObjectsByType<TurretProjectile>(FindObjectsSortMode.None));
            float copyY = copy.transform.position.y, shotY = shot.transform.position.y;
            Vector3 v = shot.GetComponent<Rigidbody>().linearVelocity;
            Assert.True(v == new Vector3(0f, 6f, 0f), $"{v}");
            // One portal sound plays per shot, so there are two entries.
            Assert.Equal(new[] { "projectilePortal", "projectilePortal" }, TestWorld.PlayingClips().Where(c => c == "projectilePortal"));
            EngineLoop.Run(0.5f);
            // Over 0.5 s the copy rises 5 units (10 u/s) and the shot rises 3 (6 u/s). Both stay
            // at B's x of -20, so neither was sent back through A.
            Assert.Equal(-20f, copy.transform.position.x, 2);
            Assert.Equal(5f, copy.transform.position.y - copyY, 1);
            Assert.Equal(-20f, shot.transform.position.x, 2);
            Assert.Equal(3f, shot.transform.position.y - shotY, 1);
        }

        // ── Turrets ───────────────────────────────────────────────────────────

        [Fact]
        public void TurretEmergesChargesFiresGoesDormantAndCanBeActivatedAgain()
        {
            TurretController turret = null;
            EngineLoop.Build(() =>
            {
                // A bare GameObject serves as the projectile prefab.
                turret = Turret(Vector3.zero, new GameObject("PlantBullet"));
            });
            int Shots() => Object.FindObjectsByType<TurretProjectile>(FindObjectsSortMode.None).Length;

            EngineLoop.Step();
            // One step in, the turret still shows its dormant sprite.
            Assert.Equal("dormantSprite", SpriteOf(turret));
            EngineLoop.Run(1.1f);
            // By 1.1 s the turret is charging and has not fired. By 1.7 s one shot exists and the
            // sprite is back to idle.
            Assert.Equal("chargeSprite", SpriteOf(turret));
            Assert.Equal(0, Shots());
            EngineLoop.Run(0.6f);
            Assert.Equal(1, Shots());
            Assert.Equal("idleSprite", SpriteOf(turret));

            // The shot flies along +x on its own.
            var shotObject = Object.FindFirstObjectByType<TurretProjectile>();
            float x0 = shotObject.transform.position.x;
            EngineLoop.Run(0.5f);
            // 5 units in 0.5 s means the shot flies at 10 u/s.
            Assert.Equal(5f, shotObject.transform.position.x - x0, 1);

            // Dormant mid-charge: no more shots, and the charge is dropped.
            EngineLoop.Run(1.8f);
            // About 4 s in, the turret is charging again when it is sent dormant.
            Assert.Equal("chargeSprite", SpriteOf(turret));
            turret.GoToDormant();
            EngineLoop.Run(4f);
            // Four seconds pass with no new shot and the dormant sprite shown.
            Assert.Equal(1, Shots());
            Assert.Equal("dormantSprite", SpriteOf(turret));

            // After Activate, the next shot comes within 1.8 s, about the time from start to the
            // first shot.
            turret.Activate();
            EngineLoop.Run(1.8f);
            Assert.Equal(2, Shots());
        }

        [Fact]
        public void ProjectileSpawnerFiresAtThePlayerAndTheHitRespawnsIt()
        {
            Movement top = null;
            EngineLoop.Build(() =>
            {
                new GameObject("CharacterRespawnManager").AddComponent<CharacterRespawnManager>();
                TestWorld.Ground(0f);
                top = TestWorld.Character(new Vector3(-4f, 0f, 0f));
                var spawner = new GameObject("ProjectileSpawner").AddComponent<ProjectileSpawner>();
                spawner.transform.position = new Vector3(6f, 4f, 0f);
                // The prefab is a Projectile parked FarAway, and only its copies count as shots.
                TestWorld.Set(spawner, "projectilePrefab", TestWorld.Projectile(FarAway));
            });
            EngineLoop.Run(0.5f);
            // Moved after 0.5 s. Later the hit sends the character back to -4, where it started,
            // not to this spot.
            top.transform.position = new Vector3(2f, 0f, 0f);

            // First shot at 1.5 s, aimed at the character's feet where it now stands.
            EngineLoop.Run(1.05f);
            var shot = Assert.Single(Clones<Projectile>());
            Vector3 v = shot.GetComponent<Rigidbody>().linearVelocity;
            Assert.Equal(7f, v.magnitude, 2);
            // From the spawner at (6, 4) to the feet at (2, 0) is (-4, -4). At speed 7 the x
            // component divided by 7 is about -0.707.
            Assert.Equal(new Vector2(-4f, -4f).normalized.x, v.x / 7f, 2);

            EngineLoop.Run(1f);
            // Within a second the copy has hit the character and been removed.
            Assert.Empty(Clones<Projectile>());
            Assert.Equal(-4f, top.transform.position.x, 1);
        }

        [Fact]
        public void TurretShotHittingACharacterRespawnsItWithAMissileImpactShake()
        {
            Movement top = null;
            EngineLoop.Build(() =>
            {
                new GameObject("CharacterRespawnManager").AddComponent<CharacterRespawnManager>();
                new GameObject("ScreenShakeManager").AddComponent<ScreenShakeManager>();
                TestWorld.Ground(0f);
                top = TestWorld.Character(new Vector3(0f, 0f, 0f));
                Turret(new Vector3(-8f, 1f, 0f), new GameObject("PlantBullet"));
            });
            EngineLoop.Run(0.5f);
            // The character is moved into the turret's line of fire, 5 units in front of it.
            top.transform.position = new Vector3(-3f, 0f, 0f);

            // Two more seconds cover the first shot and its flight.
            EngineLoop.Run(2f);

            Assert.Empty(Object.FindObjectsByType<TurretProjectile>(FindObjectsSortMode.None));
            Assert.Equal(0f, top.transform.position.x, 1);
            // The shot is gone, the character is back at its start x of 0, and one impulse with
            // velocity magnitude 0.25 was recorded.
            Assert.Equal(0.25f, Assert.Single(CinemachineImpulseSource.Recorded).Velocity.magnitude, 3);
        }

        [Fact]
        public void OnlyATurretShotBreaksABreakableDoor()
        {
            BreakableDoor door = null;
            TurretController turret = null;
            EngineLoop.Build(() =>
            {
                TestWorld.AudioManager();
                new GameObject("ScreenShakeManager").AddComponent<ScreenShakeManager>();
                var doorObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
                doorObject.name = "BreakableDoor";
                doorObject.transform.position = new Vector3(6f, 1f, 0f);
                doorObject.transform.localScale = new Vector3(1f, 3f, 1f);
                door = doorObject.AddComponent<BreakableDoor>();
                // This turret starts inactive and fires copies of a plain Projectile. The same
                // type launched by hand below does not break the door, so firing by the turret is
                // what counts.
                turret = Turret(new Vector3(0f, 1f, 0f), TestWorld.Projectile(FarAway), startActive: false);
            });
            int broken = 0;
            door.OnDoorDestroyed += () => broken++;

            // A character's own (non-turret) shot just ends on the door.
            var plain = TestWorld.Projectile(new Vector3(3f, 1f, 0f)).GetComponent<Projectile>();
            plain.Launch(Vector2.right, 10f);
            EngineLoop.Run(0.5f);
            // The hand-launched shot is destroyed on the door, with no break and no shake.
            Assert.True(plain == null);
            Assert.Equal(0, broken);
            Assert.Empty(CinemachineImpulseSource.Recorded);

            turret.Activate();
            // 2.5 s covers the charge, the shot and its 6-unit flight to the door.
            EngineLoop.Run(2.5f);

            Assert.Equal(1, broken);
            // The door breaks once and its collider is disabled, with a 0.5 shake and two sounds.
            Assert.False(door.GetComponent<Collider>().enabled);
            Assert.Equal(0.5f, Assert.Single(CinemachineImpulseSource.Recorded).Velocity.magnitude, 3);
            Assert.Contains("doorBreak", TestWorld.PlayingClips());
            Assert.Contains("screenShakeRumble", TestWorld.PlayingClips());
        }
    }
}
