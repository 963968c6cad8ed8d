/*
 * Drives rigged characters through the shared EngineLoop and InputHost, and checks what
 * LumoAnimator, RigController, MotionStretch and TailFollow do to Animator parameters, Animator
 * states and bone transforms. Each test builds its scene through Rigged or EngineLoop.Build. It
 * then alternates presses or taps with timed Run or Step calls before asserting, so every
 * assertion depends on the simulated time since the last input. The constructor resets the loop
 * first, because the world is static and would otherwise carry state from one test into the next.
 * In, Angle and Bone only read state.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Game.Tests
{
    /// <summary>LumoAnimator, RigController, MotionStretch and TailFollow on characters driven by the game's input file.</summary>
    public class AnimationTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test method, so this reset runs before each test
        /// and gives it an empty world and clean input.
        /// </summary>
        public AnimationTests() => EngineLoop.Reset();

        /// <summary>A rigged character standing on ground; <paramref name="setup"/> adds the scripts beside its Movement.</summary>
        private static Movement Rigged(Action<Movement> setup, bool abilities = false)
        {
            Movement m = null;
            // m is assigned inside the Build callback, so it is only non-null after Build has run
            // the lambda.
            EngineLoop.Build(() =>
            {
                TestWorld.Ground();
                m = TestWorld.Character(Vector3.zero);
                TestWorld.Rig(m);
                setup(m);
                // Both abilities follow the same flag, so a scene gets either double jump and dash
                // together or neither.
                m.HasDoubleJump = m.HasDash = abilities;
            });
            // The 0.2 s run lets the new character settle on the ground before the first input
            // arrives.
            EngineLoop.Run(0.2f);
            return m;
        }

        /// <summary>The Animator is in the state or fading into it.</summary>
        private static bool In(Animator a, string state) =>
            a.GetCurrentAnimatorStateInfo(0).IsName(state) || a.IsInTransition(0) && a.GetNextAnimatorStateInfo(0).IsName(state);

        /// <summary>Degrees between two rotations.</summary>
        private static float Angle(Quaternion a, Quaternion b) =>
            2f * (float)System.Math.Acos(Mathf.Min(1f, Mathf.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w))) * Mathf.Rad2Deg;

        /// <summary>
        /// First throws when no transform has the name, so a missing bone fails at lookup instead
        /// of at a later assertion; the search also includes the character's own transform.
        /// </summary>
        private static Transform Bone(Movement m, string name) =>
            m.GetComponentsInChildren<Transform>().First(t => t.name == name);

        // ── LumoAnimator ──────────────────────────────────────────────────────

        [Fact]
        public void RunJumpsAndLandingsDriveTheLocomotionParametersAndStatesUnlessSuppressed()
        {
            // The default Rigged call leaves double jump and dash off, so any extra jump here has
            // to start from the ground.
            Movement m = Rigged(c => c.gameObject.AddComponent<LumoAnimator>());
            var a = m.GetComponent<Animator>();
            var lumo = m.GetComponent<LumoAnimator>();
            InputHost.Press("d");
            EngineLoop.Run(0.6f);
            // After 0.6 s of holding d the run speed is 8, checked to one decimal place.
            Assert.Equal(8f, a.GetFloat("Speed"), 1);
            Assert.True(a.GetBool("HasInput") && a.GetBool("IsGrounded"));
            Assert.InRange(a.GetFloat("RunSpeedMultiplier"), 0.65f, 0.75f);   // 8 / 11

            lumo.SuppressLocomotion = true;                  // a cinematic holds the character at rest
            EngineLoop.Run(0.2f);
            // Suppression zeroes Speed and HasInput even though d is still held, while IsGrounded
            // keeps reporting the real ground contact.
            Assert.True(a.GetFloat("Speed") == 0f && !a.GetBool("HasInput") && a.GetBool("IsGrounded"));
            lumo.SuppressLocomotion = false;
            // A single step after clearing the flag is enough for Speed to show the held run
            // again.
            EngineLoop.Step();
            Assert.Equal(8f, a.GetFloat("Speed"), 1);

            // No Run follows the Tap, so the Animator must already be in Jump Move, or fading into
            // it, when Tap returns.
            TestWorld.Tap("space");
            Assert.True(In(a, "Jump Move"));
            Assert.True(a.GetFloat("VerticalVelocity") > 5f);
            // RunUntilLanded returns once the character is grounded, and the extra 0.1 s lets the
            // landing give way to Run while d is still held.
            TestWorld.RunUntilLanded(m);
            EngineLoop.Run(0.1f);
            Assert.True(In(a, "Run"));                   // holding a direction cuts the landing short
            Assert.False(a.GetBool("Landing"));

            // The next moving jump picks Jump Twirl instead of Jump Move. Releasing d before
            // touchdown then gives the landing without movement, with Landing set and an impact
            // speed above 5 in LandingSpeed.
            TestWorld.Tap("space");
            Assert.True(In(a, "Jump Twirl"));            // moving jumps alternate
            InputHost.Release("d");
            TestWorld.RunUntilLanded(m);
            Assert.True(In(a, "Land Without Movement"));
            Assert.True(a.GetBool("Landing"));
            Assert.True(a.GetFloat("LandingSpeed") > 5f);
        }

        /// <summary>
        /// With both abilities on, a second space press 0.3 s after the first is a double jump that
        /// rotates rig_deform away from its rest rotation.
        /// </summary>
        [Fact]
        public void DoubleJumpSpinsTheRigAndDashAndTurningPlayTheirStates()
        {
            Movement m = Rigged(c => c.gameObject.AddComponent<LumoAnimator>(), abilities: true);
            var a = m.GetComponent<Animator>();
            Transform rig = m.transform.Find("rig_deform");
            Quaternion rest = rig.localRotation;

            TestWorld.Tap("space");
            EngineLoop.Run(0.3f);
            TestWorld.Tap("space");
            Assert.True(In(a, "Double Jump"));
            EngineLoop.Run(0.25f);
            // A quarter second into the spin the rig is more than 5 degrees off rest; the message
            // prints the rotation on failure.
            Assert.True(Angle(rest, rig.localRotation) > 5f, $"{rig.localRotation}");
            EngineLoop.Run(0.9f);
            Assert.True(In(a, "Fall") || In(a, "Fall Move"));
            // About 1.15 s after the double jump (0.25 + 0.9) the spin is over and the rig is back
            // at rest to two decimals.
            Assert.Equal(0f, Angle(rest, rig.localRotation), 2);
            TestWorld.RunUntilLanded(m);
            // The extra half second after landing lets the Animator leave the landing states
            // before the dash is checked.
            EngineLoop.Run(0.5f);

            TestWorld.Tap("leftShift");
            EngineLoop.Step();                           // the dash starts on the next physics step
            Assert.True(In(a, "Dash"));
            // The Animator plays at speed 0.8 during the dash; 0.3 s later the dash is over, speed
            // is back to 1 and Idle plays.
            Assert.Equal(0.8f, a.speed, 3);
            EngineLoop.Run(0.3f);
            Assert.Equal(1f, a.speed);
            Assert.True(In(a, "Idle"));

            // Pressing a from rest plays Run Swap Left one step later.
            InputHost.Press("a");
            EngineLoop.Step();
            Assert.True(In(a, "Run Swap Left"));
        }

        [Fact]
        public void BurrowingHoldsThePoseAndSpinsTheRigUntilTheCharacterLeavesTheSand()
        {
            DiggingAbility dig = null;
            EngineLoop.Build(() =>
            {
                TestWorld.Ground();
                // A wall centred at x 4 with width 3 spans x 2.5 to 5.5, so the digger at x 1.5
                // stands 1 unit left of its face.
                TestWorld.SandWall(new Vector3(4f, 2f, 0f), new Vector3(3f, 4f, 2f));
                dig = TestWorld.Digger(new Vector3(1.5f, 0f, 0f));
                TestWorld.Rig(dig.GetComponent<Movement>());
                dig.gameObject.AddComponent<LumoAnimator>();
            });
            EngineLoop.Run(0.2f);
            var a = dig.GetComponent<Animator>();
            Transform rig = dig.transform.Find("rig_deform");
            Quaternion rest = rig.localRotation;

            // Shift beside the wall starts the burrow at once: Burrowing is set and BurrowPose is
            // entered with no Run in between.
            TestWorld.Tap("leftShift");
            Assert.True(a.GetBool("Burrowing"));
            Assert.True(In(a, "BurrowPose"));
            EngineLoop.Run(0.2f);
            // Two reads one step apart show the rig still turning inside the sand, not just held
            // at an angle.
            Quaternion r1 = rig.localRotation;
            EngineLoop.Step();
            Assert.True(Angle(r1, rig.localRotation) > 1f);   // still spinning
            Assert.True(Angle(rest, rig.localRotation) > 5f);

            // UntilOutOfTheSand advances the loop until the digger has left the wall; then the
            // flag is clear, Idle plays and the rig is back at its rest rotation.
            TestWorld.UntilOutOfTheSand(dig);
            Assert.False(a.GetBool("Burrowing"));
            Assert.True(In(a, "Idle"));
            Assert.Equal(0f, Angle(rest, rig.localRotation), 2);
        }

        // ── Procedural rig ────────────────────────────────────────────────────

        [Fact]
        public void RigLeansTailTrailsAndBodyStretchesAndSquashesThenAllSettle()
        {
            Movement m = Rigged(c =>
            {
                // LumoAnimator is needed beside the rig scripts, and TailFollow gets its two tail
                // bones through the field named tailBones.
                c.gameObject.AddComponent<RigController>();
                c.gameObject.AddComponent<LumoAnimator>();   // it reports the landing to RigController
                c.gameObject.AddComponent<MotionStretch>();
                TestWorld.Set(c.gameObject.AddComponent<TailFollow>(), "tailBones", new[] { Bone(c, "DEF-tail"), Bone(c, "DEF-tail.001") });
            }, abilities: true);
            Transform rig = m.transform.Find("rig_deform"), spine = Bone(m, "DEF-spine"), neck = Bone(m, "DEF-neck"),
                      thigh = Bone(m, "DEF-thigh.L"), tail = Bone(m, "DEF-tail"), tip = Bone(m, "DEF-tail.001");
            EngineLoop.Run(0.5f);                        // the spawn's first ground contact squashes too
            // DeltaAngle maps the 0–360 euler z into −180..180, so a lean stored as 350 degrees
            // reads as −10.
            float Z(Transform t) => Mathf.DeltaAngle(0f, t.localEulerAngles.z);

            InputHost.Press("d");
            EngineLoop.Run(0.3f);
            // Z between −28.01 and −3 means the rig leans back by 3 to just over 28 degrees after
            // 0.3 s of running.
            Assert.InRange(Z(rig), -28.01f, -3f);        // leans back against the run
            EngineLoop.Run(1f);
            // Sampling 60 consecutive steps after 1.3 s of running gives both the lag, from the
            // mean, and the wag, from the spread between max and min.
            var angles = Enumerable.Range(0, 60).Select(_ => { EngineLoop.Step(); return Z(tail); }).ToArray();
            Assert.InRange(angles.Average(), -19f, -16f);   // the tail lags behind the run (−8 × 2.2)
            Assert.True(angles.Max() - angles.Min() > 1.5f);   // and wags (the soft spring damps the 2.8 Hz wave)
            // Tail and tip differ, so the second bone bends on its own and does not just copy the
            // first.
            Assert.NotEqual(Z(tail), Z(tip));
            InputHost.Release("d");
            EngineLoop.Run(3f);
            // Three seconds after release both the lean and the tail lag are back to zero, to one
            // decimal place.
            Assert.Equal(0f, Z(rig), 1);
            Assert.Equal(0f, Z(tail), 1);
            InputHost.Press("a");
            EngineLoop.Run(0.3f);
            Assert.InRange(Z(rig), -28.01f, -3f);        // facing left, the mirrored rig leans back the same way
            InputHost.Release("a");
            EngineLoop.Run(3f);

            TestWorld.Tap("space");
            // Three steps into the jump the spine is stretched, taller than 1.1 and narrower than
            // 0.97, and the thigh is stretched less.
            EngineLoop.Step(3);
            Assert.True(spine.localScale.y > 1.1f && spine.localScale.x < 0.97f, $"{spine.localScale}");
            Assert.True(thigh.localScale.y < spine.localScale.y);      // the legs trail the spine
            // The neck's y scale is the inverse of the spine's, so their product stays 1 to three
            // decimals.
            Assert.Equal(1f, spine.localScale.y * neck.localScale.y, 3);   // the head keeps its scale

            TestWorld.RunUntilLanded(m);
            EngineLoop.Run(0.05f);
            // Just 0.05 s after touchdown the squash goes the other way: the spine is under 0.75
            // tall and over 1.3 wide.
            Assert.True(spine.localScale.y < 0.75f && spine.localScale.x > 1.3f, $"{spine.localScale}");
            // Taking the minimum over 20 steps catches the rig's dip even if it has rebounded by
            // the last step; 3 s later its rest height of 1 is restored.
            float lowest = Enumerable.Range(0, 20).Min(_ => { EngineLoop.Step(); return rig.localPosition.y; });
            Assert.True(lowest < 0.9f, $"lowest {lowest}");            // the rig sinks on impact
            EngineLoop.Run(3f);
            Assert.Equal(1f, rig.localPosition.y, 2);
            Assert.Equal(1f, spine.localScale.y, 2);

            // A dash squashes the spine too: shorter than 0.9 and wider than 1.1 after 0.1 s.
            TestWorld.Tap("leftShift");
            EngineLoop.Run(0.1f);
            Assert.True(spine.localScale.y < 0.9f && spine.localScale.x > 1.1f, $"{spine.localScale}");
        }
    }
}
