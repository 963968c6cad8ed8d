using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Game.Tests
{
    /// <summary>J18: LumoAnimator, RigController, MotionStretch and TailFollow on characters driven by the game's input file.</summary>
    public class AnimationTests
    {
        public AnimationTests() => EngineLoop.Reset();

        /// <summary>A rigged character standing on ground, with the given procedural script beside its Movement.</summary>
        private static Movement Rigged<T>(bool abilities = false) where T : Component
        {
            Movement m = null;
            EngineLoop.Build(() =>
            {
                TestWorld.Ground();
                m = TestWorld.Character(Vector3.zero);
                TestWorld.Rig(m);
                m.gameObject.AddComponent<T>();
                m.HasDoubleJump = m.HasDash = abilities;
            });
            EngineLoop.Run(0.2f);
            return m;
        }

        // One frame pressed, the next released.
        private static void Tap(string key)
        {
            InputHost.Press(key);
            EngineLoop.Step();
            InputHost.Release(key);
            EngineLoop.Step();
        }

        /// <summary>The Animator is in the state or fading into it.</summary>
        private static bool In(Animator a, string state) =>
            a.GetCurrentAnimatorStateInfo(0).IsName(state) || a.IsInTransition(0) && a.GetNextAnimatorStateInfo(0).IsName(state);

        private static void RunUntilLanded(Movement m) { EngineLoop.Run(0.2f); for (int i = 0; i < 300 && !m.isGrounded; i++) EngineLoop.Step(); }

        /// <summary>Degrees between two rotations.</summary>
        private static float Angle(Quaternion a, Quaternion b) =>
            2f * (float)System.Math.Acos(Mathf.Min(1f, Mathf.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w))) * Mathf.Rad2Deg;

        private static Transform Bone(Movement m, string name) =>
            m.GetComponentsInChildren<Transform>().First(t => t.name == name);

        // ── LumoAnimator ──────────────────────────────────────────────────────

        [Fact]
        public void RunJumpsAndLandingsDriveTheLocomotionParametersAndStates()
        {
            Movement m = Rigged<LumoAnimator>();
            var a = m.GetComponent<Animator>();
            InputHost.Press("d");
            EngineLoop.Run(0.6f);
            Assert.Equal(8f, a.GetFloat("Speed"), 1);
            Assert.True(a.GetBool("HasInput") && a.GetBool("IsGrounded"));
            Assert.InRange(a.GetFloat("RunSpeedMultiplier"), 0.65f, 0.75f);   // 8 / 11

            Tap("space");
            Assert.True(In(a, "Jump Move"));
            Assert.True(a.GetFloat("VerticalVelocity") > 5f);
            RunUntilLanded(m);
            EngineLoop.Run(0.1f);
            Assert.True(In(a, "Run"));                   // holding a direction cuts the landing short
            Assert.False(a.GetBool("Landing"));

            Tap("space");
            Assert.True(In(a, "Jump Twirl"));            // moving jumps alternate
            InputHost.Release("d");
            RunUntilLanded(m);
            Assert.True(In(a, "Land Without Movement"));
            Assert.True(a.GetBool("Landing"));
            Assert.True(a.GetFloat("LandingSpeed") > 5f);
        }

        [Fact]
        public void DoubleJumpSpinsTheRigAndDashAndTurningPlayTheirStates()
        {
            Movement m = Rigged<LumoAnimator>(abilities: true);
            var a = m.GetComponent<Animator>();
            Transform rig = m.transform.Find("rig_deform");
            Quaternion rest = rig.localRotation;

            Tap("space");
            EngineLoop.Run(0.3f);
            Tap("space");
            Assert.True(In(a, "Double Jump"));
            EngineLoop.Run(0.25f);
            Assert.True(Angle(rest, rig.localRotation) > 5f, $"{rig.localRotation}");
            EngineLoop.Run(0.9f);
            Assert.True(In(a, "Fall") || In(a, "Fall Move"));
            Assert.Equal(0f, Angle(rest, rig.localRotation), 2);
            RunUntilLanded(m);
            EngineLoop.Run(0.5f);

            Tap("leftShift");
            Assert.True(In(a, "Dash"));
            Assert.Equal(0.8f, a.speed, 3);
            EngineLoop.Run(0.3f);
            Assert.Equal(1f, a.speed);
            Assert.True(In(a, "Idle"));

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
                TestWorld.SandWall(new Vector3(4f, 2f, 0f), new Vector3(3f, 4f, 2f));
                dig = TestWorld.Digger(new Vector3(1.5f, 0f, 0f));
                TestWorld.Rig(dig.GetComponent<Movement>());
                dig.gameObject.AddComponent<LumoAnimator>();
            });
            EngineLoop.Run(0.2f);
            var a = dig.GetComponent<Animator>();
            Transform rig = dig.transform.Find("rig_deform");
            Quaternion rest = rig.localRotation;

            Tap("leftShift");
            Assert.True(a.GetBool("Burrowing"));
            Assert.True(In(a, "BurrowPose"));
            EngineLoop.Run(0.2f);
            Quaternion r1 = rig.localRotation;
            EngineLoop.Step();
            Assert.True(Angle(r1, rig.localRotation) > 1f);   // still spinning
            Assert.True(Angle(rest, rig.localRotation) > 5f);

            for (int i = 0; i < 120 && dig.IsBurrowing; i++) EngineLoop.Step();
            Assert.False(a.GetBool("Burrowing"));
            Assert.True(In(a, "Idle"));
            Assert.Equal(0f, Angle(rest, rig.localRotation), 2);
        }

        [Fact]
        public void SuppressLocomotionHoldsTheParametersAtRestUntilItIsLifted()
        {
            Movement m = Rigged<LumoAnimator>();
            var lumo = m.GetComponent<LumoAnimator>();
            var a = m.GetComponent<Animator>();
            InputHost.Press("d");
            EngineLoop.Run(0.3f);

            lumo.SuppressLocomotion = true;
            EngineLoop.Run(0.3f);
            Assert.True(m.GetComponent<Rigidbody>().linearVelocity.x > 5f);
            Assert.Equal(0f, a.GetFloat("Speed"));
            Assert.False(a.GetBool("HasInput"));
            Assert.True(a.GetBool("IsGrounded"));

            lumo.SuppressLocomotion = false;
            EngineLoop.Step();
            Assert.Equal(8f, a.GetFloat("Speed"), 1);
            Assert.True(a.GetBool("HasInput"));
        }

        // ── Procedural rig ────────────────────────────────────────────────────

        [Fact]
        public void RigLeansBackAgainstTheRunAndSinksOnLandingThenSettles()
        {
            Movement m = Rigged<RigController>();
            m.gameObject.AddComponent<LumoAnimator>();   // LumoAnimator reports the landing
            Transform rig = m.transform.Find("rig_deform");

            InputHost.Press("d");
            EngineLoop.Run(0.3f);
            float lean = Mathf.DeltaAngle(0f, rig.localEulerAngles.z);
            Assert.InRange(lean, -28.01f, -3f);
            InputHost.Release("d");
            EngineLoop.Run(1f);
            Assert.Equal(0f, Mathf.DeltaAngle(0f, rig.localEulerAngles.z), 1);

            Tap("space");
            RunUntilLanded(m);
            float lowest = 1f;
            for (int i = 0; i < 20; i++) { EngineLoop.Step(); lowest = Mathf.Min(lowest, rig.localPosition.y); }
            Assert.True(lowest < 0.9f, $"lowest {lowest}");
            EngineLoop.Run(3f);
            Assert.Equal(1f, rig.localPosition.y, 2);
        }

        [Fact]
        public void BodyStretchesOnTheRiseSquashesOnLandingAndTheHeadKeepsItsScale()
        {
            Movement m = Rigged<MotionStretch>(abilities: true);
            EngineLoop.Run(0.4f);   // the spawn's first ground contact squashes too
            Transform spine = Bone(m, "DEF-spine"), neck = Bone(m, "DEF-neck"), thigh = Bone(m, "DEF-thigh.L");

            Tap("space");
            EngineLoop.Step(3);
            Assert.True(spine.localScale.y > 1.1f && spine.localScale.x < 0.97f, $"{spine.localScale}");
            Assert.True(thigh.localScale.y < spine.localScale.y);      // the legs trail the spine
            Assert.Equal(1f, spine.localScale.y * neck.localScale.y, 3);

            RunUntilLanded(m);
            EngineLoop.Run(0.05f);
            Assert.True(spine.localScale.y < 0.75f && spine.localScale.x > 1.3f, $"{spine.localScale}");
            Assert.Equal(1f, spine.localScale.x * neck.localScale.x, 3);
            EngineLoop.Run(0.8f);
            Assert.Equal(1f, spine.localScale.y, 2);

            Tap("leftShift");
            EngineLoop.Run(0.1f);
            Assert.True(spine.localScale.y < 0.9f && spine.localScale.x > 1.1f, $"{spine.localScale}");
        }

        [Fact]
        public void TailTrailsBehindTheRunAndWagsThenSettles()
        {
            Movement m = null;
            Transform tail = null, tip = null;
            EngineLoop.Build(() =>
            {
                TestWorld.Ground();
                m = TestWorld.Character(Vector3.zero);
                TestWorld.Rig(m);
                tail = Bone(m, "DEF-tail");
                tip = Bone(m, "DEF-tail.001");
                TestWorld.Set(m.gameObject.AddComponent<TailFollow>(), "tailBones", new[] { tail, tip });
            });
            InputHost.Press("d");
            EngineLoop.Run(1f);
            var angles = new List<float>();
            for (int i = 0; i < 60; i++) { EngineLoop.Step(); angles.Add(Mathf.DeltaAngle(0f, tail.localEulerAngles.z)); }
            Assert.InRange(angles.Average(), -19f, -16f);             // lags behind the run to the right (−8 × 2.2)
            Assert.True(angles.Max() - angles.Min() > 1.5f);          // and wags (the soft spring damps the 2.8 Hz wave)
            Assert.NotEqual(tail.localEulerAngles.z, tip.localEulerAngles.z);

            InputHost.Release("d");
            EngineLoop.Run(3f);
            Assert.Equal(0f, Mathf.DeltaAngle(0f, tail.localEulerAngles.z), 1);
        }
    }
}
