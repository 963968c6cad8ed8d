/*
 * Drives the ability-unlock flow end to end: a level holding one AbilityUnlockStone, a character
 * walking onto it, the unlock cinematic, the popup that follows, and the ability working
 * afterwards. Scene builds the level and returns a World holding the pieces. Put places a
 * character on the stone or away from it, RunCinematic steps frames until the popup appears, and
 * Uses tries the ability the way a player would. Each test follows that order: it first checks
 * that the ability is locked, then interacts, lets the cinematic run, dismisses the popup and
 * checks the ability again. The engine loop's state is static and is reset in the constructor.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Ability = AbilityUnlockStone.AbilityType;

namespace Game.Tests
{
    /// <summary>AbilityUnlockStone with AbilityUnlockCinematic and AbilityUnlockPopup, on both characters.</summary>
    public class UnlockTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so the static engine loop starts clean for
        /// each one.
        /// </summary>
        public UnlockTests() => EngineLoop.Reset();

        /// <summary>
        /// Put(c, StoneX) stands a character on the stone, and the shake test measures the top
        /// camera's sideways offset from this x.
        /// </summary>
        private const float StoneX = -8f;

        /// <summary>
        /// Scene fills these fields from inside its build callback, so tests can reach the built
        /// objects afterwards.
        /// </summary>
        private sealed class World
        {
            public Movement Top, Bottom;
            public AbilityUnlockPopup Popup;
            public AbilityUnlockCinematic Cinematic;
            public GravityShiftAbility Shift;
            public DiggingAbility Dig;
            public RedirectAbility Redirect;
        }

        /// <summary>
        /// A level as it holds the stone: both characters with their abilities locked (the top one rigged,
        /// with LumoAnimator), a sand wall to the bottom one's right, the cinematic with its shake source, the popup (unless left out), and a stone
        /// for <paramref name="type"/> at StoneX on the given character's ground.
        /// </summary>
        private static World Scene(Ability type, bool onBottom, bool popup = true)
        {
            var w = new World();
            EngineLoop.Build(() =>
            {
                TestWorld.AudioManager();
                (_, w.Top, w.Bottom) = TestWorld.TwoCharacters(bottomDigs: true);
                TestWorld.Rig(w.Top);
                w.Top.gameObject.AddComponent<LumoAnimator>();
                w.Shift = TestWorld.GravityShift(w.Top);
                TestWorld.Set(w.Shift, "startLocked", true);
                // The ceiling is built only for the gravity shift, whose use is checked by
                // clinging to it.
                if (type == Ability.GravityShift) TestWorld.ClingCeiling(undersideY: 3.5f, width: 6f);

                w.Dig = w.Bottom.GetComponent<DiggingAbility>();
                // For BurrowBoost the dig stays unlocked, because its use needs a plain burrow
                // first and only the boost should wait for the stone.
                TestWorld.Set(w.Dig, "startLocked", type != Ability.BurrowBoost);
                w.Redirect = w.Bottom.gameObject.AddComponent<RedirectAbility>();
                TestWorld.Set(w.Redirect, "startLocked", true);
                TestWorld.SandWall(new Vector3(6f, -8f, 0f), new Vector3(10f, 4f, 2f));   // x 1–11

                w.Cinematic = new GameObject("AbilityUnlockCinematic").AddComponent<AbilityUnlockCinematic>();
                w.Cinematic.gameObject.AddComponent<Unity.Cinemachine.CinemachineImpulseSource>();
                if (popup) w.Popup = TestWorld.AbilityPopup(w.Top, w.Bottom);
                var stone = new GameObject("AbilityStone").AddComponent<AbilityUnlockStone>();
                // The stone's height matches the ground Put chooses: 0 for the top character and
                // -10 for the bottom one.
                stone.transform.position = new Vector3(StoneX, onBottom ? -10f : 0f, 0f);
                TestWorld.Set(stone, "abilityType", type);
                TestWorld.Set(stone, "inputActionAsset", TestWorld.LoadInput());
            });
            // Runs 0.2 s so the built objects are set up before a test acts on them.
            EngineLoop.Run(0.2f);
            return w;
        }

        /// <summary>Sets the character down at rest at <paramref name="x"/> on its ground.</summary>
        private static void Put(Movement c, float x)
        {
            // The ground is chosen from the current height: y ≥ -5 lands on the top ground at 0,
            // anything lower on the bottom ground at -10, so a character at -10 stays on its own
            // floor.
            c.transform.position = new Vector3(x, c.transform.position.y >= -5f ? 0f : -10f, 0f);
            // Zeroing the velocity and running 0.3 s leaves the character standing still before
            // the next input.
            c.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
            EngineLoop.Run(0.3f);
        }

        /// <summary>Steps until the popup shows (the cinematic has ended), at most 20 s.</summary>
        private static void RunCinematic(World w)
        {
            // 1200 steps are the 20 s limit; the assert fails the test if the popup never showed.
            for (int i = 0; i < 1200 && !w.Popup.IsShowingAny; i++) EngineLoop.Step();
            Assert.True(w.Popup.IsShowingAny);
        }

        /// <summary>Tries the ability as a player would; true when it took effect.</summary>
        private static bool Uses(World w, Ability type)
        {
            switch (type)
            {
                case Ability.DoubleJump:
                    // The first tap jumps and the second, 0.3 s later in the air, should fire
                    // exactly one double jump. Each call counts into its own local through the
                    // handler it adds.
                    int jumps = 0;
                    w.Top.OnDoubleJumpStarted += () => jumps++;
                    TestWorld.Tap("space");
                    EngineLoop.Run(0.3f);
                    TestWorld.Tap("space");
                    EngineLoop.Run(1.5f);
                    return jumps == 1;
                case Ability.Dash:
                    TestWorld.Tap("leftShift");
                    // Read straight after the tap, with no frame stepped.
                    return w.Top.IsDashing;
                case Ability.GravityShift:
                    TestWorld.Tap("w");
                    EngineLoop.Run(0.4f);
                    // 0.4 s after w, a working shift has the character clinging to the ceiling
                    // Scene built.
                    return w.Shift.IsClinging;
                case Ability.Dig:
                    TestWorld.Tap("leftShift");
                    // The state is read at once; the 2 s run lets the burrow finish before the
                    // caller goes on.
                    bool dug = w.Dig.IsBurrowing;
                    EngineLoop.Run(2f);
                    return dug;
                case Ability.BurrowBoost:
                    TestWorld.Tap("leftShift");
                    // The first tap burrows and the second, 0.3 s later, should turn it into a
                    // boosted burrow.
                    EngineLoop.Run(0.3f);
                    TestWorld.Tap("leftShift");
                    bool boosted = w.Dig.IsBoostBurrowing;
                    EngineLoop.Run(2f);
                    return boosted;
                default:   // Redirect: right mouse beside a shot catches it in slow motion
                    GameObject shot = null;
                    // The shot appears 1 unit right of and 3 above the bottom character.
                    EngineLoop.Build(() => shot = TestWorld.Projectile(w.Bottom.transform.position + new Vector3(1f, 3f, 0f)));
                    InputHost.Press("<Mouse>/rightButton");
                    EngineLoop.Step();
                    // A time scale below 1 is taken as the slow motion of a caught shot.
                    bool caught = Time.timeScale < 1f;
                    InputHost.Release("<Mouse>/rightButton");
                    EngineLoop.Step();
                    // The shot is removed so it cannot act in a later call.
                    Object.Destroy(shot);
                    return caught;
            }
        }

        [Theory]
        [InlineData(Ability.DoubleJump)]
        [InlineData(Ability.Dash)]
        [InlineData(Ability.GravityShift)]
        [InlineData(Ability.Dig)]
        [InlineData(Ability.BurrowBoost)]
        [InlineData(Ability.Redirect)]
        public void EachAbilityWorksOnlyAfterItsStone(Ability type)
        {
            // These three abilities belong to the bottom character; the other three belong to the
            // top one.
            bool onBottom = type == Ability.Dig || type == Ability.BurrowBoost || type == Ability.Redirect;
            World w = Scene(type, onBottom);
            Movement c = onBottom ? w.Bottom : w.Top;
            // For bottom abilities, tab is tapped before any use so that the keys drive the bottom
            // character.
            if (onBottom) TestWorld.Tap("tab");
            // The stone starts every ability locked, so this first try must fail.
            Assert.False(Uses(w, type));

            Put(c, StoneX);
            TestWorld.Tap("<Gamepad>/buttonNorth");   // interact from the pad, dismiss from the pad
            RunCinematic(w);
            // The popup shows the slot of the character that unlocked the ability.
            Assert.True(w.Popup.transform.Find(onBottom ? "bottomSlot" : "topSlot").gameObject.activeSelf);
            // The 2 s wait covers the popup's minimum display time, before which a dismiss is
            // ignored.
            EngineLoop.Run(2f);
            TestWorld.Tap("<Gamepad>/buttonSouth");
            EngineLoop.Run(1.2f);
            Assert.False(w.Popup.IsShowingAny);

            // Moving off the stone to x = 0 keeps the use attempt from starting another
            // interaction.
            Put(c, 0f);
            Assert.True(Uses(w, type));
            // Checks that no exception was raised at any point in the run.
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void CinematicRunsToItsEndThePopupWaitsForSpaceAndInputComesBackOnce()
        {
            World w = Scene(Ability.DoubleJump, onBottom: false);
            Movement top = w.Top;
            var lumo = top.GetComponent<LumoAnimator>();
            var animator = top.GetComponent<Animator>();
            Put(top, StoneX);

            TestWorld.Tap("e");
            Assert.Contains("abilityStoneInteract", TestWorld.PlayingClips());
            Assert.False(top.inputEnabled);
            Assert.True(w.Cinematic.IsPlaying);

            // The unlock clip: 0.6 s blend-in, then the rise to 3.5 units above the ground by its
            // curl start (4.375 s), the explosion at curl end (6.875 s) and its end (9.375 s). The
            // host calls LumoAnimator's animation events at those clip times.
            EngineLoop.Run(0.6f + 4.4f);
            // 0.6 + 4.4 = 5.0 s is just past the curl start at 0.6 + 4.375 = 4.975 s, when the
            // rise to 3.5 should be complete.
            Assert.Equal(3.5f, top.transform.position.y, 2);
            // The test calls each event itself, at 5.0, 7.5 and 10.0 s, each just past its clip
            // time shifted by the 0.6 s blend-in.
            lumo.AbilityCurlStart();
            EngineLoop.Run(2.5f);
            lumo.AbilityCurlEnd();
            Assert.Contains("abilityUnlockExplosion", TestWorld.PlayingClips());
            // At the explosion the ability is still not granted; it arrives only after the
            // cinematic.
            Assert.False(top.HasDoubleJump);
            EngineLoop.Run(2.5f);
            lumo.AbilityAnimComplete();

            // It falls back, lands, returns to Idle; then the popup shows and input stays off.
            RunCinematic(w);
            Assert.False(w.Cinematic.IsPlaying);
            Assert.True(top.isGrounded);
            Assert.Equal(0f, top.transform.position.y, 2);
            // While a transition is running, the state being entered is the one checked.
            var state = animator.IsInTransition(0) ? animator.GetNextAnimatorStateInfo(0) : animator.GetCurrentAnimatorStateInfo(0);
            Assert.Equal(Animator.StringToHash("Idle"), state.shortNameHash);
            Assert.True(top.HasDoubleJump);
            Assert.Contains("uiPopupShow", TestWorld.PlayingClips());

            TestWorld.Tap("space");          // before the minimum display time: ignored
            // After 5 s the first tap has had no effect: the popup is still up and input is still
            // off.
            EngineLoop.Run(5f);
            Assert.True(w.Popup.IsShowingAny);
            Assert.False(top.inputEnabled);
            TestWorld.Tap("space");
            Assert.Contains("uiPopupDismiss", TestWorld.PlayingClips());
            EngineLoop.Run(1.2f);
            Assert.False(w.Popup.IsShowingAny);
            Assert.False(w.Popup.transform.Find("topSlot").gameObject.activeSelf);
            Assert.True(top.inputEnabled);
            Assert.False(w.Bottom.inputEnabled);   // the other character stays without control

            // The unlocked controls work: space now lifts the top character above y = 1 within 0.3
            // s.
            TestWorld.Tap("space");
            EngineLoop.Run(0.3f);
            Assert.True(top.transform.position.y > 1f);
            // The 2 s run lets the jump land before the second interaction.
            EngineLoop.Run(2f);

            // A second interaction does nothing.
            TestWorld.Tap("e");
            EngineLoop.Run(1f);
            Assert.False(w.Cinematic.IsPlaying);
            Assert.False(w.Popup.IsShowingAny);
            Assert.True(top.inputEnabled);
            // The character stays on the ground, so no rise from a second cinematic began.
            Assert.Equal(0f, top.transform.position.y, 2);
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void TheTopCharactersUnlockShakesOnlyTheTopHalf()
        {
            World w = Scene(Ability.DoubleJump, onBottom: false);
            EngineLoop.Build(() => TestWorld.SplitScreen(w.Top.transform, w.Bottom.transform));
            // Camera brains for the top and bottom halves of the split screen, created by
            // TestWorld.SplitScreen.
            Transform top = GameObject.Find("Top Split Screen Brain").transform, bottom = GameObject.Find("Bottom Split Screen Brain").transform;
            Put(w.Top, StoneX);
            TestWorld.Tap("e");
            EngineLoop.Run(0.6f + 4.4f);                 // to the curl, where the shake starts
            float topShake = 0f, bottomShake = 0f;
            // Over 120 frames the largest sideways offset is recorded: the top brain is measured
            // from the stone's x and the bottom brain from x = 0.
            for (int i = 0; i < 120; i++)
            {
                EngineLoop.Step();
                topShake = Mathf.Max(topShake, Mathf.Abs(top.position.x - StoneX));
                bottomShake = Mathf.Max(bottomShake, Mathf.Abs(bottom.position.x));
            }
            Assert.True(topShake > 0.05f);
            // A peak of exactly 0 means the bottom brain never left x = 0.
            Assert.Equal(0f, bottomShake);
        }

        [Fact]
        public void WithoutAPopupInTheLevelTheStoneHandsInputBackAfterTheCinematic()
        {
            World w = Scene(Ability.Dash, onBottom: false, popup: false);
            Put(w.Top, StoneX);
            TestWorld.Tap("e");
            // Waits up to 1200 frames for the cinematic to end; the two extra steps give the stone
            // time to hand input back.
            for (int i = 0; i < 1200 && w.Cinematic.IsPlaying; i++) EngineLoop.Step();
            EngineLoop.Step(2);
            Assert.True(w.Top.inputEnabled);
            Assert.True(Uses(w, Ability.Dash));
        }
    }
}
