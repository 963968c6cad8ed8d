/*
 * Builds ground, one or more sand walls and a digger, then presses shift and directions to check
 * DiggingAbility's phases, motion and events. It also checks the holes written into the wall's
 * material and the indicator components that react to a burrow. Scene places the digger 1 unit
 * left of a wall whose left face is at WallLeft, and Wall turns a left edge and width into the
 * centre and size that SandWall takes. Record subscribes to the six burrow events and logs each as
 * a short string, so the order of events can be asserted as a list. The constructor resets the
 * static world before each test.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Game.Tests
{
    /// <summary>DiggingAbility and DiggableWall, with BurrowVisuals and the sand-wall indicators, on the game's input file.</summary>
    public class BurrowTests
    {
        /// <summary>
        /// Runs before each test method, so every scene is built from an empty world.
        /// </summary>
        public BurrowTests() => EngineLoop.Reset();

        /// <summary>
        /// Every x position asserted in this file is measured from this face.
        /// </summary>
        private const float WallLeft = 2.5f;   // the walls' left face; the digger stands 1 unit left of it

        /// <summary>Ground, a sand wall (x from WallLeft, y 0–4) and the digger standing beside it.</summary>
        private static DiggingAbility Scene(float wallWidth = 3f, bool boost = false)
        {
            DiggingAbility dig = null;
            EngineLoop.Build(() =>
            {
                TestWorld.Ground();
                Wall(WallLeft, wallWidth);
                dig = TestWorld.Digger(new Vector3(1.5f, 0f, 0f));
                // The boost flag is set through the field named hasBurrowBoost inside Build,
                // before the digger's first frame.
                TestWorld.Set(dig, "hasBurrowBoost", boost);
            });
            EngineLoop.Run(0.2f);
            return dig;
        }

        /// <summary>
        /// Left 2.5, width 3 and height 4 give centre (4, 2, 0) and size (3, 4, 2), a wall spanning
        /// x 2.5..5.5 from the ground up.
        /// </summary>
        private static DiggableWall Wall(float left, float width, float height = 4f) =>
            TestWorld.SandWall(new Vector3(left + width / 2f, height / 2f, 0f), new Vector3(width, height, 2f));

        private static List<string> Record(DiggingAbility d)
        {
            var log = new List<string>();
            // Directions are rounded per component, so (0.98, 0.02) logs as 1,0.
            string D(Vector2 v) => $"{Mathf.RoundToInt(v.x)},{Mathf.RoundToInt(v.y)}";
            // The start entry also logs the pose flag: True for the first entry and False after
            // passing into a neighbouring wall.
            d.OnBurrowStarted          += (dir, pose) => log.Add($"start {D(dir)} {pose}");
            d.OnBurrowExitNatural      += dir => log.Add($"exit {D(dir)}");
            d.OnBurrowLaunch           += dir => log.Add($"launch {D(dir)}");
            d.OnBurrowForceExit        += () => log.Add("forced");
            d.OnBurrowBoostActivated   += () => log.Add("boost");
            d.OnThroughWallPassthrough += dir => log.Add($"through {D(dir)}");
            return log;
        }

        private static float X(Component c) => c.transform.position.x;

        /// <summary>
        /// Renderer.material returns the renderer's own material instance, so the values read are
        /// the ones this wall draws with.
        /// </summary>
        private static Material Sand(DiggableWall wall) => wall.GetComponent<MeshRenderer>().material;

        // ── DiggingAbility ────────────────────────────────────────────────────

        [Fact]
        public void ShiftBeside_A_WallBurrowsIntoThroughAndOutOfIt()
        {
            DiggingAbility dig = Scene();
            var movement = dig.GetComponent<Movement>();
            var rb       = dig.GetComponent<Rigidbody>();
            var log      = Record(dig);
            Assert.True(dig.IsNearSandWall);

            // Tap returns with the burrow already started: direction (1, 0), the rigidbody
            // kinematic, and the entry at the left face at height 1.
            TestWorld.Tap("leftShift");
            Assert.True(dig.IsBurrowing);
            Assert.True(movement.IsBurrowing);
            Assert.True(rb.isKinematic);
            Assert.Equal(new Vector2(1f, 0f), dig.BurrowDirection);
            // The entry must lie within 0.05 of (2.5, 1, 0).
            Assert.True((dig.LastEntryPoint - new Vector3(WallLeft, 1f, 0f)).magnitude < 0.05f, $"entry {dig.LastEntryPoint}");

            EngineLoop.Run(0.4f);
            Assert.True(dig.IsBurrowing);
            // At 0.4 s the digger is between x 3.5 and 5, inside the 2.5..5.5 wall.
            Assert.InRange(X(dig), 3.5f, 5f);
            Assert.InRange(dig.transform.position.y, -0.01f, 0.01f);   // no gravity, no ground push in the sand

            EngineLoop.Run(0.4f);
            // By 0.8 s it has come out past the far face at 5.5 and beyond x 6, with the rigidbody
            // dynamic again.
            Assert.False(dig.IsBurrowing);
            Assert.False(movement.IsBurrowing);
            Assert.False(rb.isKinematic);
            Assert.Equal(new[] { "start 1,0 True", "exit 1,0" }, log);
            Assert.True(X(dig) > 6f, $"x = {X(dig)}");
            Assert.NotEqual(Vector3.zero, dig.LastEntryPoint);   // "just came out" for the indicators

            // LastEntryPoint stays set briefly after the exit and is zero again 0.6 s later, by
            // which time the digger is grounded.
            EngineLoop.Run(0.6f);
            Assert.Equal(Vector3.zero, dig.LastEntryPoint);
            Assert.True(movement.isGrounded);
        }

        [Fact]
        public void NothingIsDugAwayFromAWallOrWhileTheAbilityIsLocked()
        {
            DiggingAbility dig = Scene();
            // A disabled DiggingAbility ignores shift.
            dig.enabled = false;
            TestWorld.Tap("leftShift");
            Assert.False(dig.IsBurrowing);

            dig.enabled = true;
            // Moved to x −3, 5.5 units from the wall's face, the enabled ability reports no wall
            // nearby and shift still does nothing.
            dig.transform.position = new Vector3(-3f, 0f, 0f);
            EngineLoop.Step();
            Assert.False(dig.IsNearSandWall);
            TestWorld.Tap("leftShift");
            Assert.False(dig.IsBurrowing);
        }

        [Fact]
        public void RedirectCatchForcesTheCharacterOutOfTheWallAtRestWithoutExitEffects()
        {
            DiggingAbility dig = Scene();
            // RedirectAbility is added to the running world before the burrow starts.
            EngineLoop.Build(() => dig.gameObject.AddComponent<RedirectAbility>());
            var log = Record(dig);
            TestWorld.Tap("leftShift");
            EngineLoop.Run(0.3f);
            Assert.InRange(X(dig), WallLeft + 0.5f, 4f);   // body well inside, nearest to the left face

            // A projectile 1 unit ahead and 3 above, plus the right mouse button, makes the
            // redirect catch, which ends the burrow within one step.
            EngineLoop.Build(() => TestWorld.Projectile(dig.transform.position + new Vector3(1f, 3f, 0f)));
            InputHost.Press("<Mouse>/rightButton");
            EngineLoop.Step();
            Assert.False(dig.IsBurrowing);
            Assert.False(dig.GetComponent<Movement>().IsBurrowing);
            var rb = dig.GetComponent<Rigidbody>();
            Assert.False(rb.isKinematic);
            // The forced exit leaves zero velocity and logs forced with no exit event.
            Assert.Equal(Vector3.zero, rb.linearVelocity);
            Assert.Equal(new[] { "start 1,0 True", "forced" }, log);
            // The digger is put back outside the left face: x + 0.5 ≤ 2.51, for example x = 2.0.
            Assert.True(X(dig) + 0.5f <= WallLeft + 0.01f, $"x = {X(dig)}");

            dig.ForceExitBurrow();   // no burrow: nothing happens
            Assert.Equal(2, log.Count);
        }

        [Fact]
        public void ShiftInTheSandBoostsOnlyWithTheBoostUnlocked()
        {
            // A 10-wide wall leaves room to burrow and boost without reaching the far face.
            DiggingAbility dig = Scene(wallWidth: 10f);
            var log = Record(dig);
            TestWorld.Tap("leftShift");
            EngineLoop.Run(0.3f);
            // Without the boost unlocked, a second shift changes nothing and the phase stays
            // Burrowing.
            TestWorld.Tap("leftShift");
            Assert.Equal(DiggingAbility.PhaseType.Burrowing, dig.Phase);
            Assert.False(dig.IsBoostBurrowing);

            dig.HasBurrowBoost = true;
            TestWorld.Tap("leftShift");
            Assert.True(dig.IsBoostBurrowing);
            Assert.Equal(DiggingAbility.PhaseType.Boosting, dig.Phase);
            Assert.Equal(new[] { "start 1,0 True", "boost" }, log);

            float x = X(dig);
            EngineLoop.Run(0.2f);
            // Over 0.2 s at 12 units/s the digger covers 2.4 units, checked to within ±0.3.
            Assert.InRange(X(dig) - x, 12f * 0.2f - 0.3f, 12f * 0.2f + 0.3f);   // boost speed, not the 7 u/s burrow
        }

        [Fact]
        public void ChargedBoostLaunchesTheCharacterOutOfTheFarSide()
        {
            // The 5-wide wall spans 2.5..7.5, and the boost is already unlocked through Scene.
            DiggingAbility dig = Scene(wallWidth: 5f, boost: true);
            var rb  = dig.GetComponent<Rigidbody>();
            var log = Record(dig);
            TestWorld.Tap("leftShift");
            EngineLoop.Run(0.2f);
            TestWorld.Tap("leftShift");
            // The launch is not ready right after the boost but is 0.35 s later.
            Assert.False(dig.LaunchAvailable);
            EngineLoop.Run(0.35f);
            Assert.True(dig.LaunchAvailable);

            Vector3 velocity = Vector3.zero;
            // The velocity is captured when the launch event fires, before Movement acts on it.
            dig.OnBurrowLaunch += _ => velocity = rb.linearVelocity;
            EngineLoop.Run(0.3f);
            Assert.False(dig.IsBurrowing);
            Assert.False(dig.LaunchAvailable);
            Assert.Equal(new[] { "start 1,0 True", "boost", "launch 1,0" }, log);
            // The launch leaves at 16 units/s along x and is still above 15 after 0.1 s.
            Assert.Equal(16f, velocity.x, 2);
            // Movement leaves the launch alone for a moment instead of braking it at once.
            EngineLoop.Run(0.1f);
            Assert.True(rb.linearVelocity.x > 15f, $"vx = {rb.linearVelocity.x}");
        }

        [Fact]
        public void HeldDirectionSteersTheBurrowSolidGroundStopsItAndItLeavesThroughTheTop()
        {
            // A 6-wide wall spans 2.5..8.5 and is 4 high.
            DiggingAbility dig = Scene(wallWidth: 6f);
            var log = Record(dig);
            TestWorld.Tap("leftShift");
            EngineLoop.Run(0.3f);

            // Holding s turns the burrow straight down, and the ground under the sand keeps y
            // above −0.1 while the burrow continues.
            InputHost.Press("s");
            EngineLoop.Run(0.6f);
            Assert.True((dig.BurrowDirection - Vector2.down).magnitude < 0.01f, $"dir {dig.BurrowDirection}");
            Assert.True(dig.IsBurrowing);
            Assert.True(dig.transform.position.y > -0.1f, $"y = {dig.transform.position.y}");   // the ground under the sand stops it

            InputHost.Release("s");
            // Holding w instead turns it up, and the digger leaves through the top at y above 4,
            // logged as exit 0,1.
            InputHost.Press("w");
            EngineLoop.Run(1.2f);
            Assert.False(dig.IsBurrowing);
            Assert.Equal(new[] { "start 1,0 True", "exit 0,1" }, log);
            Assert.True(dig.transform.position.y > 4f, $"y = {dig.transform.position.y}");
        }

        [Fact]
        public void StraightIntoANeighbouringWallTheBurrowPassesThroughAndGoesOn()
        {
            DiggingAbility dig = null;
            DiggableWall second = null;
            EngineLoop.Build(() =>
            {
                TestWorld.Ground();
                // Two 2-wide walls touch at x 4.5: the first spans 2.5..4.5 and the second
                // 4.5..6.5.
                Wall(WallLeft, 2f);
                second = Wall(WallLeft + 2f, 2f);
                dig = TestWorld.Digger(new Vector3(1.5f, 0f, 0f));
            });
            EngineLoop.Run(0.2f);
            var log = Record(dig);

            TestWorld.Tap("leftShift");
            EngineLoop.Run(0.5f);
            Assert.True(dig.IsBurrowing);
            // Crossing the shared face logs through and a new start with pose False, with no exit
            // between them.
            Assert.Equal(new[] { "start 1,0 True", "through 1,0", "start 1,0 False" }, log);
            Assert.True(Sand(second).GetFloat("_HoleCount") > 0f);   // the hole now carves the second wall

            EngineLoop.Run(0.5f);
            // log[^1] is the last entry; the digger ends past x 7, beyond the second wall's far
            // face at 6.5.
            Assert.Equal("exit 1,0", log[^1]);
            Assert.True(X(dig) > WallLeft + 4.5f);
        }

        [Fact]
        public void WithEntryZonesTheWallIsDugOnlyNearAZone()
        {
            DiggingAbility dig = null;
            EngineLoop.Build(() =>
            {
                TestWorld.Ground();
                // The 8-high wall gets an entry zone 0.4 × 1.5 centred at (2.5, 6), covering y
                // 5.25..6.75 on its left face.
                var wall = Wall(WallLeft, 3f, height: 8f);
                var zone = new GameObject("EntryZone").AddComponent<BoxCollider>();
                zone.isTrigger = true;
                zone.transform.position = new Vector3(WallLeft, 6f, 0f);
                zone.size = new Vector3(0.4f, 1.5f, 1f);
                zone.transform.SetParent(wall.transform, true);
                TestWorld.Set(wall, "entryZones", new[] { zone });
                dig = TestWorld.Digger(new Vector3(1.5f, 0f, 0f));
            });
            EngineLoop.Run(0.2f);
            Assert.False(dig.IsNearSandWall);   // beside the wall, far below its soft patch
            TestWorld.Tap("leftShift");
            Assert.False(dig.IsBurrowing);

            // Kinematic, so gravity does not pull the digger off y 5 before the shift.
            dig.GetComponent<Rigidbody>().isKinematic = true;
            dig.transform.position = new Vector3(1.5f, 5f, 0f);
            // One step lets the proximity check see the new position before shift is pressed.
            EngineLoop.Step();
            TestWorld.Tap("leftShift");
            Assert.True(dig.IsBurrowing);
            Assert.InRange(dig.LastEntryPoint.y, 5.25f, 6.75f);   // at the zone, on the sand's face
            Assert.Equal(WallLeft, dig.LastEntryPoint.x, 3);
        }

        // ── BurrowVisuals ─────────────────────────────────────────────────────

        [Fact]
        public void HoleAndParticlesFollowTheBurrowAndTheHoleFadesAfterADeathInTheSand()
        {
            // A 6-wide wall; the dust is the digger's child object BurrowDust and is idle before
            // any burrow.
            DiggingAbility dig = Scene(wallWidth: 6f);
            DiggableWall wall = Object.FindFirstObjectByType<DiggableWall>();
            var dust = dig.transform.Find("BurrowDust").GetComponent<ParticleSystem>();
            Assert.False(dust.isEmitting);

            TestWorld.Tap("leftShift");
            EngineLoop.Run(0.4f);
            Assert.True(dust.isEmitting);
            // During the burrow the crack width and hole radius both read 0.42, and at least two
            // holes are stored along the path.
            Assert.Equal(0.42f, Sand(wall).GetFloat("_CrackWidth"), 3);
            Assert.Equal(0.42f, Sand(wall).GetFloat("_HoleRadius"), 3);
            Assert.True(Sand(wall).GetFloat("_HoleCount") >= 2f);

            // The respawn manager is added to the running world so that
            // CharacterRespawnManager.Instance is set.
            EngineLoop.Build(() => new GameObject("Respawn").AddComponent<CharacterRespawnManager>());
            CharacterRespawnManager.Instance.Respawn(dig.gameObject);   // a death in the sand
            Assert.False(dig.IsBurrowing);
            EngineLoop.Step();
            // Two steps after the respawn the dust has stopped and the hole radius is shrinking.
            EngineLoop.Step();
            Assert.False(dust.isEmitting);
            Assert.InRange(Sand(wall).GetFloat("_HoleRadius"), 0.05f, 0.41f);   // shrinking, not gone at once
            Assert.True(Sand(wall).GetFloat("_HoleCount") > 0f);

            EngineLoop.Run(0.3f);
            Assert.True(Sand(wall).GetFloat("_HoleCount") > 0f);    // the death fade's 0.5 s, not the exit's 0.25 s
            EngineLoop.Run(0.3f);
            // By 0.6 s after the death every hole has been removed.
            Assert.Equal(0f, Sand(wall).GetFloat("_HoleCount"));
        }

        // ── Indicators ────────────────────────────────────────────────────────

        [Fact]
        public void LaunchIndicatorRingShowsOnTheFarFaceOnlyWhileTheLaunchIsAvailable()
        {
            DiggingAbility dig = Scene(wallWidth: 6f, boost: true);
            BurrowLaunchIndicator indicator = null;
            EngineLoop.Build(() =>
            {
                indicator = dig.gameObject.AddComponent<BurrowLaunchIndicator>();
                // The indicator's diggingAbility field is pointed at this digger.
                TestWorld.Set(indicator, "diggingAbility", dig);
            });
            var ring = dig.transform.Find("BurrowIndicator_Outer").GetComponent<LineRenderer>();

            TestWorld.Tap("leftShift");
            EngineLoop.Run(0.2f);
            // While plain burrowing, with no charged launch, the ring stays hidden.
            Assert.False(ring.enabled);

            TestWorld.Tap("leftShift");
            EngineLoop.Run(0.4f);
            Assert.True(dig.LaunchAvailable);
            Assert.True(ring.enabled);
            // The midpoint of positions 0 and 32 is taken as the ring's centre.
            Vector3 centre = (ring.GetPosition(0) + ring.GetPosition(32)) / 2f;
            // The centre is within 0.3 of x 8.5, the far face of the 6-wide wall.
            Assert.InRange(centre.x, WallLeft + 6f - 0.3f, WallLeft + 6f + 0.3f);   // the wall's far face
            Assert.InRange(centre.y, -0.3f, 0.3f);                                   // along the burrow, at the character

            // After the launch the burrow is over and the ring is hidden again.
            EngineLoop.Run(0.6f);
            Assert.False(dig.IsBurrowing);
            Assert.False(ring.enabled);
        }

        [Fact]
        public void SandWallHintShowsNearTheWallAndFadesWhenTheCharacterBurrows()
        {
            DiggingAbility dig = Scene(wallWidth: 6f);
            SandWallHint hint = null;
            EngineLoop.Build(() =>
            {
                hint = new GameObject("Hint").AddComponent<SandWallHint>();
                // The hint sits on the wall's left face, 2 units up, so the standing digger is
                // well within its range.
                hint.transform.position = new Vector3(WallLeft, 2f, 0f);
            });
            var arm = hint.transform.Find("HintArmL").GetComponent<LineRenderer>();
            EngineLoop.Run(1f);
            Assert.True(arm.enabled);
            Assert.True(arm.sharedMaterial.color.a > 0.9f);
            // After 1 s the arm is visible at nearly full alpha.
            Assert.True(arm.GetPosition(1).y > arm.GetPosition(0).y + 0.2f);   // the arm rises from the tip: the chevron points down

            TestWorld.Tap("leftShift");
            // After shift the digger is still within 2.5 units of the hint, so the drop to under
            // 0.3 alpha comes from the burrow, not from distance.
            EngineLoop.Run(0.2f);
            Assert.True(Vector3.Distance(dig.transform.position, hint.transform.position) < 2.5f);   // still in full range
            Assert.True(arm.sharedMaterial.color.a < 0.3f, $"alpha {arm.sharedMaterial.color.a}");
        }

        [Fact]
        public void OnlyTheNearestWallsProximityRingLightsAndItHidesWhileBurrowing()
        {
            DiggingAbility dig = null;
            SandWallProximityIndicator far = null, near = null;
            EngineLoop.Build(() =>
            {
                TestWorld.Ground();
                // The farther wall is built first, so its indicator updates first each frame.
                far  = Wall(-3f, 2f).gameObject.AddComponent<SandWallProximityIndicator>();
                near = Wall(WallLeft, 10f).gameObject.AddComponent<SandWallProximityIndicator>();
                dig  = TestWorld.Digger(new Vector3(1.5f, 0f, 0f));
            });
            var farRing  = far.transform.Find("SandIndicator_Outer").GetComponent<LineRenderer>();
            var nearRing = near.transform.Find("SandIndicator_Outer").GetComponent<LineRenderer>();

            bool farLit = false;
            // OR-ing over 60 steps catches the far ring lighting even for a single frame.
            for (int i = 0; i < 60; i++) { EngineLoop.Step(); farLit |= farRing.enabled; }
            Assert.True(nearRing.enabled);
            Assert.False(farLit);

            TestWorld.Tap("leftShift");
            // 1.3 s into the 10-wide wall the digger is still burrowing and the near ring is
            // hidden.
            EngineLoop.Run(1.3f);
            Assert.True(dig.IsBurrowing);
            Assert.False(nearRing.enabled);
        }

        [Fact]
        public void ProximityRingMarksTheEntryThenDimsAndHidesInTheSandUntilTheLaunchShowsTheExit()
        {
            DiggingAbility dig = Scene(wallWidth: 10f, boost: true);
            EngineLoop.Build(() =>
            {
                var indicator = dig.gameObject.AddComponent<ProximityIndicator>();
                // The indicator sits on the digger itself in White mode; the red channel of its
                // ring's _Color measures how lit it is.
                TestWorld.Set(indicator, "mode", ProximityIndicator.IndicatorMode.White);
            });
            var ring = dig.transform.Find("ProxRing").GetComponent<LineRenderer>();
            EngineLoop.Run(0.5f);
            Assert.True(ring.enabled);
            float lit = ring.sharedMaterial.GetColor("_Color").r;
            Assert.True(lit > 0f);

            TestWorld.Tap("leftShift");
            EngineLoop.Step(3);
            Assert.True(ring.sharedMaterial.GetColor("_Color").r < lit * 0.8f);   // dims in place
            EngineLoop.Run(0.4f);
            // 0.4 s further into the sand the ring is hidden.
            Assert.False(ring.enabled);                                           // then hides

            TestWorld.Tap("leftShift");
            EngineLoop.Run(0.5f);
            Assert.True(dig.LaunchAvailable);
            Assert.True(ring.enabled);
            // The midpoint of positions 0 and 24 is taken as the ring's centre, within 0.5 of x
            // 12.5, the far face of the 10-wide wall.
            Vector3 centre = (ring.GetPosition(0) + ring.GetPosition(24)) / 2f;
            Assert.InRange(centre.x, WallLeft + 10f - 0.5f, WallLeft + 10f + 0.5f);   // where the launch breaks out
        }

        [Fact]
        public void OnlyTheNearestWallsSandArrowShowsItFadesInTheSandAndPointsTheLaunch()
        {
            DiggingAbility dig = null;
            InteractionIndicator far = null, near = null;
            EngineLoop.Build(() =>
            {
                TestWorld.Ground();
                // This uses the same layout as the proximity-ring test, with InteractionIndicator
                // arrows instead of rings.
                far  = Wall(-3f, 2f).gameObject.AddComponent<InteractionIndicator>();
                near = Wall(WallLeft, 10f).gameObject.AddComponent<InteractionIndicator>();
                dig  = TestWorld.Digger(new Vector3(1.5f, 0f, 0f));
                TestWorld.Set(dig, "hasBurrowBoost", true);
            });
            var farArm  = far.transform.Find("Arrow_ArmL").GetComponent<LineRenderer>();
            var nearArm = near.transform.Find("Arrow_ArmL").GetComponent<LineRenderer>();

            bool farLit = false;
            // OR-ing over 60 steps catches the far arrow showing even for a single frame.
            for (int i = 0; i < 60; i++) { EngineLoop.Step(); farLit |= farArm.enabled; }
            Assert.True(nearArm.enabled);
            Assert.False(farLit);

            TestWorld.Tap("leftShift");
            EngineLoop.Run(0.4f);
            // 0.4 s into the burrow the near wall's arrow is hidden.
            Assert.False(nearArm.enabled);

            TestWorld.Tap("leftShift");
            EngineLoop.Run(0.5f);
            Assert.True(dig.LaunchAvailable);
            // Once the charged launch is ready, the near arrow shows again.
            Assert.True(nearArm.enabled);
            // The tip lies 0.3–0.8 units ahead of the digger along x and 0.3–0.7 above the ground.
            Vector3 tip = nearArm.GetPosition(0);
            Assert.InRange(tip.x - X(dig), 0.3f, 0.8f);   // ahead of the character, along the burrow
            Assert.InRange(tip.y, 0.3f, 0.7f);
        }
    }
}
