/*
 * Tests the characters' visual effects: trails, energy ribbons, pooled ghost copies, the aura
 * visual effect, particle bursts, the switch indicator and the switch hub's ability slots. The
 * Character and Digger helpers build a grounded character, or a digger beside a sand wall, with
 * abilities switched on. They run a setup callback inside EngineLoop.Build to attach the effect,
 * then let time pass before the test starts. Tests drive input through TestWorld.Tap and
 * InputHost, advance EngineLoop, and inspect renderer, particle, material and transform state.
 * Spawned prefabs are counted through the "(Clone)" name that Instantiate gives its copies.
 */
using System;
using System.IO;
using System.Linq;
using INab.VFXAssets;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.VFX;
using UnityEngine.VFX.Utility;
using Xunit;

namespace Game.Tests
{
    /// <summary>The characters' trails, aura and particle effects, the switch indicator and the switch hub's ability pulses.</summary>
    public class EffectsTests
    {
        /// <summary>
        /// xUnit builds a new instance per fact, so each test starts from a freshly reset
        /// EngineLoop.
        /// </summary>
        public EffectsTests() => EngineLoop.Reset();

        /// <summary>A character standing on ground with double jump and dash; <paramref name="setup"/> adds the effect.</summary>
        private static Movement Character(Action<Movement> setup)
        {
            Movement m = null;
            EngineLoop.Build(() =>
            {
                TestWorld.Ground();
                m = TestWorld.Character(Vector3.zero);
                // The ability flags are set before setup runs, so an effect added in the callback
                // sees them from its first frame. The half-second run afterwards means every test
                // begins from a settled scene.
                m.HasDoubleJump = m.HasDash = true;
                setup(m);
            });
            EngineLoop.Run(0.5f);
            return m;
        }

        /// <summary>The digger beside a sand wall (x 2.5 to 2.5 + width), with double jump, dash and boost.</summary>
        private static DiggingAbility Digger(float wallWidth, Action<DiggingAbility> setup)
        {
            DiggingAbility dig = null;
            EngineLoop.Build(() =>
            {
                TestWorld.Ground();
                // The wall's centre is at 2.5 + width / 2, so its left face is always at x 2.5.
                // Worked case: width 5 spans x 2.5 to 7.5. The wall is 4 tall and centred at y 2,
                // so it stands on y 0. The digger starts one unit left of the face.
                TestWorld.SandWall(new Vector3(2.5f + wallWidth / 2f, 2f, 0f), new Vector3(wallWidth, 4f, 2f));
                dig = TestWorld.Digger(new Vector3(1.5f, 0f, 0f));
                dig.HasBurrowBoost = dig.GetComponent<Movement>().HasDoubleJump = dig.GetComponent<Movement>().HasDash = true;
                setup(dig);
            });
            EngineLoop.Run(0.2f);
            return dig;
        }

        /// <summary>
        /// FindObjectsByType without FindObjectsInactive.Include returns only active transforms.
        /// The result is therefore the live, active spawns of that prefab.
        /// </summary>
        private static GameObject[] Clones(string prefab) => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
            .Select(t => t.gameObject).Where(g => g.name == prefab + "(Clone)").ToArray();

        /// <summary>
        /// GameObject.Find only returns active objects, so the named trail must exist and be active
        /// when a test calls this.
        /// </summary>
        private static TrailRenderer Trail(string name) => GameObject.Find(name).GetComponent<TrailRenderer>();

        // ── Trails ────────────────────────────────────────────────────────────

        [Fact]
        public void CharacterTrailLengthensInTheAirAndMostInADash()
        {
            TrailRenderer trail = null;
            Movement m = Character(c =>
            {
                trail = new GameObject("Trail").AddComponent<TrailRenderer>();
                trail.transform.SetParent(c.transform, false);
                c.gameObject.AddComponent<CharacterTrail>();
            });
            // On the ground the trail must be short and thin: 0.08 s long and 0.4 wide. 0.7 s
            // after a jump it must grow to between 0.4 and 0.45 s and between 0.72 and 0.75 wide.
            // About 0.12 s into a dash after landing, it must exceed 0.5 s and width 1.
            Assert.Equal(0.08f, trail.time, 3);
            Assert.Equal(0.4f, trail.startWidth, 3);

            TestWorld.Tap("space");
            EngineLoop.Run(0.7f);
            Assert.InRange(trail.time, 0.4f, 0.45f);
            Assert.InRange(trail.startWidth, 0.72f, 0.75f);

            TestWorld.RunUntilLanded(m);
            EngineLoop.Run(1f);
            TestWorld.Tap("leftShift");
            EngineLoop.Run(0.12f);
            Assert.True(m.IsDashing && trail.time > 0.5f && trail.startWidth > 1f, $"{trail.time} {trail.startWidth}");
        }

        [Fact]
        public void VoidTrailBandsBurnAfterABurrowLaunchUntilTheTwirlEndsAndWhileDashing()
        {
            DiggingAbility dig = Digger(5f, d =>
            {
                TestWorld.Rig(d.GetComponent<Movement>());
                d.gameObject.AddComponent<LumoAnimator>();
                var prefab = new GameObject("VFX_Trail_Void");
                new GameObject("Ribbon").AddComponent<TrailRenderer>().transform.SetParent(prefab.transform, false);
                TestWorld.Set(d.gameObject.AddComponent<BodyVoidTrail>(), "trailPrefab", prefab);
            });
            // The four bands are found as TrailRenderers under the digger. Their parents' local
            // heights must be 0.4, 1, 1.6 and 2.1. No band may emit while the digger stands still.
            var trails = dig.GetComponentsInChildren<TrailRenderer>();
            Assert.Equal(new[] { 0.4f, 1f, 1.6f, 2.1f }, trails.Select(t => t.transform.parent.localPosition.y));
            Assert.All(trails, t => Assert.False(t.emitting));

            TestWorld.Tap("leftShift");        // burrow, boost, and steer up out of the top
            EngineLoop.Run(0.2f);
            // The second tap, 0.2 s after the first, is the burrow boost. Holding w steers the
            // digger upward until TestWorld.UntilOutOfTheSand returns.
            TestWorld.Tap("leftShift");
            InputHost.Press("w");
            TestWorld.UntilOutOfTheSand(dig);
            InputHost.Release("w");
            EngineLoop.Run(0.5f);
            Assert.All(trails, t => Assert.True(t.emitting));   // the launch's Jump Twirl plays on
            TestWorld.Tap("space");                               // a double jump ends the twirl, and the tail
            EngineLoop.Run(0.1f);
            Assert.All(trails, t => Assert.False(t.emitting));
            TestWorld.Tap("leftShift");
            EngineLoop.Run(0.05f);
            Assert.True(trails[0].emitting);                     // an air dash lights it again
            // Only the first band is checked during the dash. It must be lit 0.05 s after the tap
            // and dark again 0.3 s later.
            EngineLoop.Run(0.3f);
            Assert.False(trails[0].emitting);
        }

        [Fact]
        public void EnergyRibbonsAndCapeFollowTheBodyAndEaseByState()
        {
            ParticleSystem sparkles = null;
            Movement m = Character(c =>
            {
                sparkles = new GameObject("Sparkles").AddComponent<ParticleSystem>();
                TestWorld.Set(c.gameObject.AddComponent<LumoEnergyTrail>(), "sparkleSystem", sparkles);
                c.gameObject.AddComponent<LumoRibbonTrail>();
            });
            // The three trails are looked up by name after setup, so the ribbon components must
            // have created them during Build.
            TrailRenderer a = Trail("__RibbonA"), b = Trail("__RibbonB"), cape = Trail("__RibbonEmitter");
            Assert.False(a.emitting || b.emitting);

            InputHost.Press("d");
            EngineLoop.Run(1f);
            Assert.True(a.emitting && b.emitting && cape.emitting);
            // After a second of holding d, ribbon A is expected at width 1, B at 0.5 and the cape
            // at 2. The cape's first colour key must have a red value of 2.5, above 1. Sparkles
            // must emit at 18 per second.
            Assert.Equal(1f, a.widthMultiplier, 2);
            Assert.Equal(0.5f, b.widthMultiplier, 2);
            Assert.Equal(2f, cape.widthMultiplier, 2);                    // scales the whole tapered curve
            Assert.Equal(2.5f, cape.colorGradient.Evaluate(0f).r, 1);     // the cape's run colour
            Assert.Equal(18f, sparkles.emission.rateOverTime.constant);
            // At speed 8 the waves are off: ribbon B sits 0.9 − 0.2 above the root, the cape 1.1.
            Assert.True((b.transform.position - m.transform.position - new Vector3(0f, 0.7f, 0f)).magnitude < 0.01f);
            Assert.True((cape.transform.position - m.transform.position - new Vector3(0f, 1.1f, 0f)).magnitude < 0.01f);

            InputHost.Release("d");
            TestWorld.Tap("leftShift");
            EngineLoop.Run(0.1f);
            // 0.1 s into the dash, ribbon A must have widened past 1.3 and the cape narrowed below
            // 1.2, with sparkles at 55 per second. Once the character has stood still for a
            // second, A and the cape must stop emitting.
            Assert.True(a.widthMultiplier > 1.3f && cape.widthMultiplier < 1.2f, $"{a.widthMultiplier} {cape.widthMultiplier}");
            Assert.Equal(55f, sparkles.emission.rateOverTime.constant);
            EngineLoop.Run(1f);
            Assert.False(a.emitting || cape.emitting);
        }

        [Fact]
        public void GhostsFollowTheBodyFadeAndTakeTheDashColour()
        {
            Movement m = Character(c =>
            {
                TestWorld.Body(c);
                var trail = c.gameObject.AddComponent<LumoGhostTrail>();
                trail.ghostMaterial = new Material(Shader.Find("Standard"));
                TestWorld.Set(trail, "poolSize", 4);
            });
            // FindObjectsInactive.Include is needed here because every pooled ghost starts
            // inactive. The pool size of 4 set during setup fixes how many must exist.
            var ghosts = UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(r => r.name.StartsWith("__Ghost_")).ToArray();
            // Reads the ghost's tint from its property block, not its material, so the colour
            // values come from each ghost's own block.
            Color Colour(Renderer r) => TestWorld.Block(r).GetColor("_BaseColor");
            Assert.Equal(4, ghosts.Length);
            Assert.DoesNotContain(ghosts, g => g.gameObject.activeSelf);

            InputHost.Press("d");
            EngineLoop.Run(0.5f);
            Assert.All(ghosts, g => Assert.True(g.gameObject.activeSelf));   // the pool of 4 caps them
            // While running, every ghost must be active with a blue value of 2.5, at least one
            // must have faded below 0.3 alpha, and all must lie within one unit behind the
            // character.
            Assert.All(ghosts, g => Assert.Equal(2.5f, Colour(g).b, 3));
            Assert.Contains(ghosts, g => Colour(g).a < 0.3f);                // fading
            Assert.All(ghosts, g => Assert.InRange(g.transform.position.x, m.transform.position.x - 1f, m.transform.position.x));

            InputHost.Release("d");
            EngineLoop.Run(0.3f);                                             // back in the pool
            TestWorld.Tap("leftShift");
            EngineLoop.Step();
            // A single step after the dash tap must already show a ghost with blue exactly 3.5.
            // After 1.5 s every ghost must be back in the pool, inactive.
            Assert.Contains(ghosts, g => g.gameObject.activeSelf && Colour(g).b == 3.5f);
            EngineLoop.Run(1.5f);
            Assert.DoesNotContain(ghosts, g => g.gameObject.activeSelf);
        }

        // ── Aura ──────────────────────────────────────────────────────────────

        [Fact]
        public void AuraRunsDetachedInWorldSpaceAndSwapsToTheDashLookWhileDashing()
        {
            CharacterEffect effect = null;
            Movement m = Character(c =>
            {
                effect = c.gameObject.AddComponent<CharacterEffect>();
                effect.meshRenderer = TestWorld.Body(c);
                var aura = c.gameObject.AddComponent<LumoCharacterAura>();
                // Two prefabs, "Mana" and "Dash", are built with a VisualEffect and a property
                // binder. Their mesh property is cleared so that the aura supplies the mesh.
                foreach (var (field, name) in new[] { ("defaultEffectPrefab", "Mana"), ("dashEffectPrefab", "Dash") })
                {
                    var prefab = new GameObject(name, typeof(VisualEffect), typeof(VFXPropertyBinder));
                    prefab.GetComponent<VisualEffect>().SetMesh("Mesh Renderer", null);
                    TestWorld.Set(aura, field, prefab);
                }
            });
            GameObject first = effect.instantiatedEffectPrefab;
            Assert.Equal("Mana (Instance) [Aura Effect]", first.name);
            // The aura instance must sit unparented at the world origin, and the effect's binder
            // must be disabled.
            Assert.True(first.transform.parent == null && first.transform.position == Vector3.zero);
            Assert.False(effect.vfxBinder.enabled);

            TestWorld.Tap("leftShift");
            EngineLoop.Step();
            // Unity's overloaded == reports a destroyed object as null. This shows the Mana
            // instance was destroyed within one step of the dash, and replaced by a Dash instance.
            Assert.True(first == null);
            Assert.Equal("Dash (Instance) [Aura Effect]", effect.instantiatedEffectPrefab.name);
            // 0.4 s later the Mana look must be back, still without a parent.
            EngineLoop.Run(0.4f);
            Assert.Equal("Mana (Instance) [Aura Effect]", effect.instantiatedEffectPrefab.name);
            Assert.Null(effect.instantiatedEffectPrefab.transform.parent);

            // No step runs between the toggles. Disabling the aura must stop the effect at once,
            // and enabling it must restart it at once.
            m.GetComponent<LumoCharacterAura>().enabled = false;
            Assert.False(effect.vfxComponent.isPlaying);
            m.GetComponent<LumoCharacterAura>().enabled = true;
            Assert.True(effect.vfxComponent.isPlaying);
        }

        [Fact]
        public void AuraMeshSitsOnAScaledBodyInWorldSpace()
        {
            SkinnedMeshRenderer body = null;
            LumoCharacterAura aura = null;
            Character(c =>
            {
                var effect = c.gameObject.AddComponent<CharacterEffect>();
                effect.meshRenderer = body = TestWorld.Body(c);
                // The body is offset one unit up and doubled in scale, so a correct bake must
                // apply the body's own transform.
                body.transform.localPosition = new Vector3(0f, 1f, 0f);
                body.transform.localScale = new Vector3(2f, 2f, 2f);
                aura = c.gameObject.AddComponent<LumoCharacterAura>();
                var prefab = new GameObject("Mana", typeof(VisualEffect));
                prefab.GetComponent<VisualEffect>().SetMesh("Mesh Renderer", null);
                TestWorld.Set(aura, "defaultEffectPrefab", prefab);
            });
            // The baked mesh is read from its private field by reflection. Vertex 1 must equal the
            // body's local point (0, 1, 0) carried into world space. Worked case, with no
            // rotation: 1 + 1 × 2 puts it 3 units above the body's parent.
            var baked = (Mesh)typeof(LumoCharacterAura).GetField("_bakedMesh", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(aura);
            Assert.True((baked.vertices[1] - body.transform.TransformPoint(Vector3.up)).magnitude < 1e-4f, $"{baked.vertices[1]}");
        }

        [Fact]
        public void DoubleJumpLoopStopsOnALandingTooGentleForTheLandBurst()
        {
            Movement m = Character(c =>
            {
                var vfx = c.gameObject.AddComponent<CharacterVFX>();
                // A minimum impact speed of 1000 makes any landing too gentle for the land burst.
                // The loop must still be detached and stopped when the character lands.
                TestWorld.Set(vfx, "landVFXMinImpactSpeed", 1000f);
                TestWorld.Set(vfx, "doubleJumpLoopVFX", new CharacterVFX.VFXConfig { prefab = new GameObject("doubleJumpLoopVFX", typeof(ParticleSystem)) });
            });
            TestWorld.Tap("space");
            EngineLoop.Run(0.3f);
            TestWorld.Tap("space");
            GameObject loop = Assert.Single(Clones("doubleJumpLoopVFX"));
            TestWorld.RunUntilLanded(m);
            Assert.True(loop.transform.parent == null && !loop.GetComponent<ParticleSystem>().isEmitting);
        }

        // ── Particle effects ──────────────────────────────────────────────────

        [Fact]
        public void ParticleBurstsMarkJumpDoubleJumpLandRunThrustBurrowAndDash()
        {
            DiggingAbility dig = Digger(3f, d =>
            {
                var vfx = d.gameObject.AddComponent<CharacterVFX>();
                // Every slot gets its own particle prefab, placed at y −100. A spawn found near
                // the character therefore shows the component positioned it, rather than keeping
                // the prefab's position.
                foreach (var slot in new[] { "jumpVFX", "doubleJumpVFX", "doubleJumpLoopVFX", "runThrustVFX", "dashVFX", "landVFX", "burrowEnterVFX", "burrowLoopVFX", "burrowExitVFX" })
                {
                    var prefab = new GameObject(slot, typeof(ParticleSystem));
                    prefab.transform.position = new Vector3(0f, -100f, 0f);
                    TestWorld.Set(vfx, slot, new CharacterVFX.VFXConfig { prefab = prefab });
                }
            });
            Movement m = dig.GetComponent<Movement>();
            EngineLoop.Run(1.3f);                      // Movement's first ground contact at the spawn puffs too
            // The wall in this test is 3 wide, spanning x 2.5 to 5.5. No land burst may remain
            // alive after this wait.
            Assert.Empty(Clones("landVFX"));

            TestWorld.Tap("space");
            GameObject dust = Assert.Single(Clones("jumpVFX"));
            // The jump dust must be unparented and near the feet, below y 0.5, despite the prefab
            // sitting at y −100.
            Assert.True(dust.transform.parent == null && dust.transform.position.y < 0.5f);
            m.SendMessage("OnRunLegThrust");           // an Animation Event in the air does nothing
            EngineLoop.Run(0.3f);
            TestWorld.Tap("space");
            Assert.Single(Clones("doubleJumpVFX"));
            GameObject loop = Assert.Single(Clones("doubleJumpLoopVFX"));
            // The double jump must add exactly one burst and one loop, with the loop parented to
            // the character so it travels with it.
            Assert.Same(m.transform, loop.transform.parent);

            TestWorld.RunUntilLanded(m);
            Assert.Single(Clones("landVFX"));
            // Landing must spawn one land burst and release the loop. The grounded leg-thrust
            // event must then spawn one run-thrust burst. After 2 s both the loop and the jump
            // dust must have been destroyed.
            Assert.True(loop.transform.parent == null && !loop.GetComponent<ParticleSystem>().isEmitting);
            m.SendMessage("OnRunLegThrust");
            Assert.Single(Clones("runThrustVFX"));
            EngineLoop.Run(2f);
            Assert.True(loop == null && dust == null);

            TestWorld.Tap("leftShift");                 // beside the wall the key burrows
            // Burrowing must spawn one entry burst and one loop parented to the digger. The exit
            // burst must appear beyond x 5, near the wall's far face at 5.5, and the loop must
            // again be detached and stopped.
            Assert.Single(Clones("burrowEnterVFX"));
            loop = Assert.Single(Clones("burrowLoopVFX"));
            Assert.Same(m.transform, loop.transform.parent);
            TestWorld.UntilOutOfTheSand(dig);
            Assert.True(Assert.Single(Clones("burrowExitVFX")).transform.position.x > 5f);
            Assert.True(loop.transform.parent == null && !loop.GetComponent<ParticleSystem>().isEmitting);
            // Walking right for 0.4 s moves the digger off the wall's face, so the same key now
            // dashes and spawns one dash burst.
            InputHost.Press("d");
            EngineLoop.Run(0.4f);
            InputHost.Release("d");
            TestWorld.Tap("leftShift");                 // away from it the key dashes
            EngineLoop.Step();
            Assert.Single(Clones("dashVFX"));
        }

        // ── Switch indicator and hub ──────────────────────────────────────────

        [Fact]
        public void SwitchIndicatorBlinksAboveTheNewCharacterFollowsItAndHides()
        {
            Movement bottom = null;
            EngineLoop.Build(() =>
            {
                // TwoCharacters returns the switch manager and both characters. The indicator's
                // three fields are filled by name, and bottom is captured for the later position
                // check.
                var (manager, top, bot) = TestWorld.TwoCharacters();
                var ind = new GameObject("Indicator").AddComponent<CharacterSwitchIndicator>();
                foreach (var (field, value) in new (string, object)[] { ("switchManager", manager), ("topCharacter", top), ("bottomCharacter", bottom = bot) })
                    TestWorld.Set(ind, field, value);
            });
            TestWorld.Tap("tab");
            InputHost.Press("d");
            var tri = GameObject.Find("SwitchIndicator_Bottom").GetComponent<MeshRenderer>();
            // Alpha is sampled over 30 single steps after switching to the bottom character while
            // it walks right. A spread above 0.4 counts as blinking.
            var alphas = Enumerable.Range(0, 30).Select(_ => { EngineLoop.Step(); return tri.sharedMaterial.GetColor("_Color").a; }).ToArray();
            Assert.True(tri.enabled && alphas.Max() - alphas.Min() > 0.4f);   // blinking
            Vector3 above = tri.transform.position - bottom.transform.position;
            // The triangle must sit exactly above the character, with x offset 0 and a height
            // between 1.67 and 1.93, even after the character has walked past x 1. After 2.5 s it
            // must be disabled with alpha 0.
            Assert.True(above.x == 0f && above.y > 1.67f && above.y < 1.93f && bottom.transform.position.x > 1f, $"{above}");

            EngineLoop.Run(2.5f);
            Assert.False(tri.enabled);
            Assert.Equal(0f, tri.sharedMaterial.GetColor("_Color").a);
        }

        [Fact]
        public void HubSavedFromTheEditorGetsItsRingTexturesBackInPlay()
        {
            // The hub is built in edit mode. Its ring textures are then cleared before play
            // begins, mimicking a reloaded scene.
            EngineLoop.EditMode = true;
            CharacterSwitchHub hub = null;
            EngineLoop.Build(() =>
            {
                hub = new GameObject("SwitchHub", typeof(RectTransform)).AddComponent<CharacterSwitchHub>();
                hub.transform.SetParent(new GameObject("Canvas", typeof(Canvas)).transform, false);
            });
            // Inactive children are included, so every one of the 8 rings must have its texture
            // rebuilt after a single step in play mode.
            var rings = hub.GetComponentsInChildren<UnityEngine.UI.RawImage>(true);
            foreach (var r in rings) r.texture = null;   // procedural textures are not saved with the scene
            EngineLoop.EditMode = false;
            EngineLoop.Step();
            Assert.Equal(8, rings.Length);
            Assert.All(rings, r => Assert.True(r.texture != null, r.name));
        }

        [Fact]
        public void HubPulsesTheSlotOfEachAbilityUsedAndStopsListeningWhileHidden()
        {
            DiggingAbility dig = null;
            CharacterSwitchHub hub = null;
            EngineLoop.Build(() =>
            {
                // The top character gets double jump, dash and gravity shift, with a cling ceiling
                // to its left. The bottom character digs with boost, has a sand wall below, and
                // carries a redirect ability. The hub's fields are filled by name.
                var (manager, top, bottom) = TestWorld.TwoCharacters(bottomDigs: true);
                top.HasDoubleJump = top.HasDash = true;
                TestWorld.GravityShift(top);
                TestWorld.ClingCeiling(3f, 6f).transform.position = new Vector3(-9f, 3.5f, 0f);
                dig = bottom.GetComponent<DiggingAbility>();
                dig.HasBurrowBoost = true;
                TestWorld.SandWall(new Vector3(3.5f, -8f, 0f), new Vector3(5f, 4f, 2f));
                TestWorld.Set(bottom.gameObject.AddComponent<RedirectAbility>(), "switchManager", manager);
                hub = new GameObject("SwitchHub", typeof(RectTransform)).AddComponent<CharacterSwitchHub>();
                hub.transform.SetParent(new GameObject("Canvas", typeof(Canvas)).transform, false);
                foreach (var (field, value) in new (string, object)[] { ("switchManager", manager), ("topCharacter", top), ("bottomCharacter", bottom) })
                    TestWorld.Set(hub, field, value);
            });
            EngineLoop.Run(0.5f);
            // The slots that swell past 1.2 over the frames after an action.
            string Pulsed(Action act)
            {
                // Pulsed records each ability slot's largest x scale over the 20 steps after the
                // action. It returns, comma-separated, the slots that peaked above 1.2, with the
                // "SwitchHub_" prefix removed. For example, a double jump by the top character
                // yields "TopAbility_0".
                var slots = hub.GetComponentsInChildren<Transform>(true).Where(t => t.name.Contains("Ability_")).ToArray();
                var peak = slots.ToDictionary(s => s, s => 0f);
                act();
                for (int i = 0; i < 20; i++) { foreach (var s in slots) peak[s] = Mathf.Max(peak[s], s.localScale.x); EngineLoop.Step(); }
                return string.Join(",", slots.Where(s => peak[s] > 1.2f).Select(s => s.name.Replace("SwitchHub_", "")));
            }
            // Each tab toggles control between the two characters, followed by half a second for
            // the switch to finish.
            void Tab() { TestWorld.Tap("tab"); EngineLoop.Run(0.5f); }

            Assert.Equal("TopAbility_0", Pulsed(() => { TestWorld.Tap("space"); EngineLoop.Run(0.3f); TestWorld.Tap("space"); }));
            Assert.Equal("TopAbility_1", Pulsed(() => TestWorld.Tap("leftShift")));
            Tab();
            Assert.Equal("BottomAbility_0", Pulsed(() => TestWorld.Tap("leftShift")));
            // The first shift starts the burrow and the second is the boost. Exiting the sand must
            // pulse only the second bottom slot.
            Assert.Equal("BottomAbility_1", Pulsed(() => { TestWorld.Tap("leftShift"); TestWorld.UntilOutOfTheSand(dig); }));
            TestWorld.Projectile(dig.transform.position + new Vector3(-3f, 3f, 0f));
            // The projectile is placed up and to the left of the digger, so a right-click redirect
            // must pulse the third bottom slot.
            Assert.Equal("BottomAbility_2", Pulsed(() => { InputHost.Press("<Mouse>/rightButton"); EngineLoop.Step(); InputHost.Release("<Mouse>/rightButton"); }));

            // Hidden hub: its handlers are gone, so no pulse and no coroutine started on an inactive object.
            Tab();
            // The second tab returns control to the top character. Console output is captured
            // while the hub is hidden, and a dash must then pulse nothing and log no "[Error]"
            // line.
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            hub.gameObject.SetActive(false);
            string hidden = Pulsed(() => TestWorld.Tap("leftShift"));
            Console.SetOut(console);
            Assert.Equal("", hidden);
            Assert.DoesNotContain("[Error]", log.ToString());

            // After reactivation, walking left for 1.8 s brings the top character under the
            // ceiling at x −9. Pressing w to cling must pulse the third top slot.
            hub.gameObject.SetActive(true);
            InputHost.Press("a");
            EngineLoop.Run(1.8f);
            InputHost.Release("a");
            Assert.Equal("TopAbility_2", Pulsed(() => InputHost.Press("w")));   // cling under the ceiling
        }

        [Fact]
        public void GhostsTakeTheBodyAtItsOwnScale()
        {
            Character(c =>
            {
                // The body is scaled to 2 before the ghost trail is added, so every ghost copy is
                // made from the scaled body.
                TestWorld.Body(c).transform.localScale = Vector3.one * 2f;
                c.gameObject.AddComponent<LumoGhostTrail>().ghostMaterial = new Material(Shader.Find("Standard"));
            });
            InputHost.Press("d");
            EngineLoop.Run(0.3f);
            // After 0.3 s of running, any active ghost's mesh is taken. Its largest x and y must
            // both be 2.
            Mesh ghost = UnityEngine.Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None)
                .First(f => f.name.StartsWith("__Ghost_")).sharedMesh;
            Assert.Equal(2f, ghost.vertices.Max(v => v.y), 3);   // the body's 1-unit triangle at scale 2, scaled once
            Assert.Equal(2f, ghost.vertices.Max(v => v.x), 3);
        }
    }
}
