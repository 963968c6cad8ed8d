/*
 * Checks running, facing, jumping, double jumping, dashing and input cut-off for one character on
 * flat ground. Input comes through InputHost and TestWorld, and EngineLoop advances the physics.
 * Most tests start from StandingCharacter, which builds ground and a character at the origin and
 * waits until it is grounded. They then read the transform, the Rigidbody's velocity, state flags
 * and event counts while keys are held, tapped, or ignored because input is off.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Game.Tests
{
    /// <summary>Movement and FacingDirectionRotator on the stand-in's physics with the game's input file.</summary>
    public class MovementTests
    {
        public MovementTests() => EngineLoop.Reset();

        private static Movement StandingCharacter()
        {
            Movement m = null;
            EngineLoop.Build(() => { TestWorld.Ground(); m = TestWorld.Character(Vector3.zero); });
            // 0.2 s is enough for the character to settle on the ground. The assertion fails the
            // calling test early if it has not.
            EngineLoop.Run(0.2f);
            Assert.True(m.isGrounded);
            return m;
        }

        [Fact]
        public void HoldingRightRunsRightAndTurnsToFaceRight()
        {
            Movement m = null;
            EngineLoop.Build(() =>
            {
                TestWorld.Ground();
                m = TestWorld.Character(Vector3.zero);
                // The character starts facing left, so running right must flip it.
                m.facingDirection = -1;
            });
            var flips = new List<int>();
            // The handler is subscribed after Build, so only later changes are recorded. The run
            // right must report exactly one change, to 1.
            m.OnFacingDirectionChanged += flips.Add;
            EngineLoop.Run(0.2f);
            // Facing left shows as a negative z scale on the flip target.
            Assert.True(m.GetComponent<FacingDirectionRotator>().flipTarget.localScale.z < 0f);

            InputHost.Press("d");
            EngineLoop.Run(0.5f);

            // Half a second holding D covers more than 2 units while the character stays grounded.
            Assert.True(m.transform.position.x > 2f, $"x = {m.transform.position.x}");
            Assert.True(m.isGrounded);
            Assert.Equal(new[] { 1 }, flips);
            Assert.True(m.GetComponent<FacingDirectionRotator>().flipTarget.localScale.z > 0f);
        }

        [Fact]
        public void JumpLeavesTheGroundAndLandingIsReported()
        {
            Movement m = StandingCharacter();
            var landings = new List<float>();
            m.OnLanded += landings.Add;

            TestWorld.Tap("space");
            EngineLoop.Run(0.3f);
            Assert.False(m.isGrounded);
            // 0.3 s after space the character is airborne, above y 1, and flagged as jumping.
            Assert.True(m.IsJumping);
            Assert.True(m.transform.position.y > 1f);

            EngineLoop.Run(2.5f);
            Assert.True(m.isGrounded);
            Assert.False(m.IsJumping);
            // Landing raises OnLanded exactly once in 2.5 s, with a value above 4 for this jump.
            Assert.True(Assert.Single(landings) > 4f);
        }

        [Fact]
        public void DoubleJumpWorksOnceInTheAirAndOnlyWhenUnlocked()
        {
            Movement m = StandingCharacter();
            var rb = m.GetComponent<Rigidbody>();
            int doubleJumps = 0;
            m.OnDoubleJumpStarted += () => doubleJumps++;

            TestWorld.Tap("space");
            EngineLoop.Run(0.5f);
            // Without HasDoubleJump, a second press 0.5 s into the jump starts nothing.
            TestWorld.Tap("space");
            EngineLoop.Run(0.2f);
            Assert.Equal(0, doubleJumps);

            m.HasDoubleJump = true;
            // The upward speed is sampled just before the unlocked press, and the double jump must
            // raise it by more than 3.
            float vy = rb.linearVelocity.y;
            TestWorld.Tap("space");
            EngineLoop.Run(0.05f);
            Assert.Equal(1, doubleJumps);
            Assert.True(m.HasDoubleJumped);
            Assert.True(rb.linearVelocity.y > vy + 3f);

            // A third press in the same time aloft starts nothing, so the double jump works once
            // per airtime.
            TestWorld.Tap("space");
            EngineLoop.Run(0.2f);
            Assert.Equal(1, doubleJumps);
        }

        [Fact]
        public void DashRunsOnlyWithHasDashAndCancelDashEndsIt()
        {
            Movement m = StandingCharacter();
            var rb = m.GetComponent<Rigidbody>();
            int dashes = 0;
            m.OnDashStarted += () => dashes++;

            TestWorld.Tap("leftShift");
            EngineLoop.Run(0.3f);
            // Without HasDash, shift starts no dash.
            Assert.Equal(0, dashes);

            m.HasDash = true;
            TestWorld.Tap("leftShift");
            EngineLoop.Run(0.05f);
            Assert.Equal(1, dashes);
            // A dash started on the ground sets DashIsGrounded and pushes horizontal speed above
            // 15.
            Assert.True(m.IsDashing && m.DashIsGrounded);
            Assert.True(rb.linearVelocity.x > 15f);

            // CancelDash clears both flags with no step. After 0.3 s the horizontal speed has
            // fallen to 0.
            m.CancelDash();
            Assert.False(m.IsDashing);
            Assert.False(m.DashIsGrounded);
            EngineLoop.Run(0.3f);
            Assert.False(m.IsDashing);
            Assert.Equal(0f, rb.linearVelocity.x, 2);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WithInputOffOrFrozenKeysMoveNothingUntilInputIsHandedBack(bool freeze)
        {
            Movement m = StandingCharacter();
            InputHost.Press("d");
            // The character is already running right before input is cut.
            EngineLoop.Run(0.3f);

            if (freeze) m.FreezeInPlace();
            else m.inputEnabled = false;
            // Freezing zeroes horizontal speed at once, while turning input off keeps it. The
            // extra 0.3 s lets the coasting run stop before x is sampled.
            Assert.Equal(freeze, m.GetComponent<Rigidbody>().linearVelocity.x == 0f);   // only the freeze stops the run at once
            EngineLoop.Run(0.3f);
            float x = m.transform.position.x;
            // Space must not jump here: x stays the same and the character stays grounded.
            TestWorld.Tap("space");
            EngineLoop.Run(0.5f);

            Assert.Equal(x, m.transform.position.x, 2);
            Assert.True(m.isGrounded);
            // moveInput is cleared even though D is still held.
            Assert.Equal(Vector2.zero, m.moveInput);

            // Turning input back on is enough to resume the run from the still-held D, in both the
            // off and the frozen case.
            m.inputEnabled = true;
            EngineLoop.Run(0.3f);
            Assert.True(m.transform.position.x > x + 1f);
        }
    }
}
