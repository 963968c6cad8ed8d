using System;
using System.IO;
using System.Linq;
using INab.VFXAssets;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.VFX;
using UnityEngine.VFX.Utility;
using Xunit;

namespace Game.Tests
{
    /// <summary>J19: the characters' trails, auras and particle effects, the switch indicator and the switch hub's ability pulses.</summary>
    public class EffectsTests
    {
        public EffectsTests() => EngineLoop.Reset();

        /// <summary>A character standing on ground with double jump and dash; <paramref name="setup"/> adds the effect.</summary>
        private static Movement Character(Action<Movement> setup)
        {
            Movement m = null;
            EngineLoop.Build(() =>
            {
                TestWorld.Ground();
                m = TestWorld.Character(Vector3.zero);
                m.HasDoubleJump = m.HasDash = true;
                setup(m);
            });
            EngineLoop.Run(0.5f);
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

        private static void RunUntilLanded(Movement m) { EngineLoop.Run(0.2f); for (int i = 0; i < 300 && !m.isGrounded; i++) EngineLoop.Step(); }

        /// <summary>A prefab stand-in: an object holding a particle system, far from the scene.</summary>
        private static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.transform.position = new Vector3(0f, -100f, 0f);
            go.AddComponent<ParticleSystem>();
            return go;
        }

        private static GameObject[] Clones(string prefab) =>
            UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Select(t => t.gameObject).Where(g => g.name == prefab + "(Clone)").ToArray();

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
            Assert.Equal(0.08f, trail.time, 3);
            Assert.Equal(0.4f, trail.startWidth, 3);

            Tap("space");
            EngineLoop.Run(0.7f);
            Assert.InRange(trail.time, 0.4f, 0.45f);
            Assert.InRange(trail.startWidth, 0.72f, 0.75f);

            RunUntilLanded(m);
            EngineLoop.Run(1f);
            Tap("leftShift");
            EngineLoop.Run(0.12f);
            Assert.True(m.IsDashing);
            Assert.True(trail.time > 0.5f && trail.startWidth > 1f, $"{trail.time} {trail.startWidth}");
        }

        [Fact]
        public void VoidTrailBandsBurnAfterABurrowLaunchUntilTheTwirlEndsAndWhileDashing()
        {
            DiggingAbility dig = null;
            EngineLoop.Build(() =>
            {
                TestWorld.Ground();
                TestWorld.SandWall(new Vector3(5f, 2f, 0f), new Vector3(5f, 4f, 2f));
                dig = TestWorld.Digger(new Vector3(1.5f, 0f, 0f));
                var m = dig.GetComponent<Movement>();
                m.HasDash = m.HasDoubleJump = true;
                TestWorld.Set(dig, "hasBurrowBoost", true);
                TestWorld.Rig(m);
                dig.gameObject.AddComponent<LumoAnimator>();
                var prefab = new GameObject("VFX_Trail_Void");
                new GameObject("Ribbon").AddComponent<TrailRenderer>().transform.SetParent(prefab.transform, false);
                TestWorld.Set(dig.gameObject.AddComponent<BodyVoidTrail>(), "trailPrefab", prefab);
            });
            EngineLoop.Run(0.2f);
            var trails = dig.GetComponentsInChildren<TrailRenderer>();
            Assert.Equal(new[] { 0.4f, 1f, 1.6f, 2.1f }, trails.Select(t => t.transform.parent.localPosition.y));
            Assert.All(trails, t => Assert.False(t.emitting));

            Tap("leftShift");                 // burrow, boost, and steer up out of the top
            EngineLoop.Run(0.2f);
            Tap("leftShift");
            InputHost.Press("w");
            for (int i = 0; i < 120 && dig.IsBurrowing; i++) EngineLoop.Step();
            InputHost.Release("w");
            EngineLoop.Run(0.5f);
            Assert.All(trails, t => Assert.True(t.emitting));   // the launch's Jump Twirl plays on
            Tap("space");                                        // a double jump ends the twirl, and the tail
            EngineLoop.Run(0.1f);
            Assert.All(trails, t => Assert.False(t.emitting));
            Tap("leftShift");
            EngineLoop.Run(0.05f);
            Assert.True(trails[0].emitting);                     // an air dash lights it again
            EngineLoop.Run(0.3f);
            Assert.False(trails[0].emitting);
        }

        [Fact]
        public void EnergyRibbonsFollowTheSpineAndWidenWithTheRunMoreInTheAir()
        {
            ParticleSystem sparkles = null;
            Movement m = Character(c =>
            {
                sparkles = new GameObject("Sparkles").AddComponent<ParticleSystem>();
                TestWorld.Set(c.gameObject.AddComponent<LumoEnergyTrail>(), "sparkleSystem", sparkles);
            });
            TrailRenderer a = Trail("__RibbonA"), b = Trail("__RibbonB");
            Assert.False(a.emitting || b.emitting);

            InputHost.Press("d");
            EngineLoop.Run(1f);
            Assert.Equal(1f, a.startWidth, 2);
            Assert.Equal(0.5f, b.startWidth, 2);
            Assert.True(a.emitting && b.emitting);
            Assert.Equal(18f, sparkles.emission.rateOverTime.constant);
            Vector3 root = m.transform.position;   // at speed 8 the wave is off: 0.9 up, ±offsets
            Assert.True((a.transform.position - (root + new Vector3(0f, 1.15f, 0f))).magnitude < 0.01f, $"{a.transform.position} {root}");
            Assert.True((b.transform.position - (root + new Vector3(0f, 0.7f, 0f))).magnitude < 0.01f);

            Tap("space");
            EngineLoop.Run(0.6f);
            Assert.True(a.startWidth > 1.25f, $"{a.startWidth}");
            Assert.Equal(22f, sparkles.emission.rateOverTime.constant);
        }

        [Fact]
        public void GhostsFollowTheBodyFadeAndTakeTheDashColour()
        {
            Movement m = Character(c =>
            {
                TestWorld.Body(c);
                var ghosts = c.gameObject.AddComponent<LumoGhostTrail>();
                ghosts.ghostMaterial = new Material(Shader.Find("Standard"));
                TestWorld.Set(ghosts, "poolSize", 4);
            });
            MeshRenderer[] Ghosts() => UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(r => r.name.StartsWith("__Ghost_")).ToArray();
            Color Colour(Renderer r) => TestWorld.Block(r).GetColor("_BaseColor");
            Assert.Equal(4, Ghosts().Length);
            Assert.DoesNotContain(Ghosts(), g => g.gameObject.activeSelf);

            InputHost.Press("d");
            EngineLoop.Run(0.5f);
            var live = Ghosts().Where(g => g.gameObject.activeSelf).ToArray();
            Assert.InRange(live.Length, 1, 4);
            Assert.All(live, g => Assert.Equal(2.5f, Colour(g).b, 3));
            Assert.Contains(live, g => Colour(g).a < 0.55f);          // fading
            Assert.All(live, g => Assert.InRange(g.transform.position.x, m.transform.position.x - 2f, m.transform.position.x));

            InputHost.Release("d");
            EngineLoop.Run(0.3f);                                      // the run's ghosts go back to the pool
            Tap("leftShift");
            Assert.Contains(Ghosts(), g => g.gameObject.activeSelf && Colour(g).b == 3.5f);
            EngineLoop.Run(1.5f);
            Assert.DoesNotContain(Ghosts(), g => g.gameObject.activeSelf);
        }

        [Fact]
        public void CapeRibbonShowsWhileRunningAndHidesInADash()
        {
            Movement m = Character(c => c.gameObject.AddComponent<LumoRibbonTrail>());
            TrailRenderer cape = Trail("__RibbonEmitter");

            InputHost.Press("d");
            EngineLoop.Run(1f);
            Assert.Equal(2f, cape.startWidth, 2);
            Assert.True(cape.emitting);
            Assert.Equal(2.5f, cape.colorGradient.Evaluate(0f).r, 1);   // the run colour
            Assert.True((cape.transform.position - (m.transform.position + new Vector3(0f, 1.1f, 0f))).magnitude < 0.01f);

            InputHost.Release("d");
            Tap("leftShift");
            EngineLoop.Run(0.15f);
            Assert.True(cape.startWidth < 1f, $"{cape.startWidth}");
            EngineLoop.Run(1f);
            Assert.False(cape.emitting);
        }

        // ── Aura ──────────────────────────────────────────────────────────────

        [Fact]
        public void AuraRunsDetachedInWorldSpaceAndSwapsToTheDashLookWhileDashing()
        {
            CharacterEffect effect = null;
            Movement m = null;
            EngineLoop.Build(() =>
            {
                TestWorld.Ground();
                m = TestWorld.Character(Vector3.zero);
                m.HasDash = true;
                effect = m.gameObject.AddComponent<CharacterEffect>();
                effect.meshRenderer = TestWorld.Body(m);
                var aura = m.gameObject.AddComponent<LumoCharacterAura>();
                foreach (var (field, name) in new[] { ("defaultEffectPrefab", "Mana"), ("dashEffectPrefab", "DashMana") })
                {
                    var prefab = new GameObject(name);
                    prefab.AddComponent<VisualEffect>().SetMesh("Mesh Renderer", null);
                    prefab.AddComponent<VFXPropertyBinder>();
                    TestWorld.Set(aura, field, prefab);
                }
            });
            Assert.Equal("Mana (Instance) [Aura Effect]", effect.instantiatedEffectPrefab.name);
            Assert.Same(m.transform, effect.instantiatedEffectPrefab.transform.parent);

            EngineLoop.Run(0.1f);
            GameObject first = effect.instantiatedEffectPrefab;
            Assert.Null(first.transform.parent);
            Assert.Equal(Vector3.zero, first.transform.position);
            Assert.False(effect.vfxBinder.enabled);

            Tap("leftShift");
            EngineLoop.Step();
            Assert.True(first == null);
            Assert.Equal("DashMana (Instance) [Aura Effect]", effect.instantiatedEffectPrefab.name);
            EngineLoop.Run(0.4f);
            Assert.Equal("Mana (Instance) [Aura Effect]", effect.instantiatedEffectPrefab.name);
            Assert.Null(effect.instantiatedEffectPrefab.transform.parent);

            m.GetComponent<LumoCharacterAura>().enabled = false;
            Assert.False(effect.vfxComponent.isPlaying);
        }

        // ── Particle effects ──────────────────────────────────────────────────

        [Fact]
        public void ParticleBurstsMarkJumpDoubleJumpLandDashAndRunThrust()
        {
            Movement m = Character(c =>
            {
                var vfx = c.gameObject.AddComponent<CharacterVFX>();
                foreach (var slot in new[] { "jumpVFX", "doubleJumpVFX", "doubleJumpLoopVFX", "runThrustVFX", "dashVFX", "landVFX" })
                    TestWorld.Set(vfx, slot, new CharacterVFX.VFXConfig { prefab = Prefab(slot) });
            });
            EngineLoop.Run(1f);                        // Movement's first ground contact at the spawn puffs too
            Assert.Empty(Clones("landVFX"));

            Tap("space");
            GameObject dust = Assert.Single(Clones("jumpVFX"));
            Assert.Null(dust.transform.parent);
            Assert.True(dust.transform.position.y < 0.5f);
            m.SendMessage("OnRunLegThrust");           // an Animation Event in the air does nothing
            Assert.Empty(Clones("runThrustVFX"));

            EngineLoop.Run(0.3f);
            Tap("space");
            Assert.Single(Clones("doubleJumpVFX"));
            GameObject loop = Assert.Single(Clones("doubleJumpLoopVFX"));
            Assert.Same(m.transform, loop.transform.parent);

            RunUntilLanded(m);
            Assert.Single(Clones("landVFX"));
            Assert.Null(loop.transform.parent);
            Assert.False(loop.GetComponent<ParticleSystem>().isEmitting);
            m.SendMessage("OnRunLegThrust");
            Assert.Single(Clones("runThrustVFX"));
            Tap("leftShift");
            Assert.Single(Clones("dashVFX"));

            EngineLoop.Run(2.1f);
            Assert.True(loop == null);
            Assert.Empty(Clones("jumpVFX"));
        }

        [Fact]
        public void BurrowBurstsMarkEntryAndExitAndTheLoopFollowsThroughTheSand()
        {
            DiggingAbility dig = null;
            EngineLoop.Build(() =>
            {
                TestWorld.Ground();
                TestWorld.SandWall(new Vector3(4f, 2f, 0f), new Vector3(3f, 4f, 2f));
                dig = TestWorld.Digger(new Vector3(1.5f, 0f, 0f));
                var vfx = dig.gameObject.AddComponent<CharacterVFX>();
                foreach (var slot in new[] { "burrowEnterVFX", "burrowLoopVFX", "burrowExitVFX" })
                    TestWorld.Set(vfx, slot, new CharacterVFX.VFXConfig { prefab = Prefab(slot) });
            });
            EngineLoop.Run(0.2f);

            Tap("leftShift");
            Assert.Single(Clones("burrowEnterVFX"));
            GameObject loop = Assert.Single(Clones("burrowLoopVFX"));
            Assert.Same(dig.transform, loop.transform.parent);

            for (int i = 0; i < 120 && dig.IsBurrowing; i++) EngineLoop.Step();
            GameObject exit = Assert.Single(Clones("burrowExitVFX"));
            Assert.Null(loop.transform.parent);
            Assert.False(loop.GetComponent<ParticleSystem>().isEmitting);
            Assert.True(exit.transform.position.x > 5f);
        }

        // ── Switch indicator and hub ──────────────────────────────────────────

        [Fact]
        public void SwitchIndicatorBlinksAboveTheNewCharacterFollowsItAndHides()
        {
            Movement bottom = null;
            Transform indicator = null;
            EngineLoop.Build(() =>
            {
                var (manager, top, bot) = TestWorld.TwoCharacters();
                bottom = bot;
                var ind = new GameObject("Indicator").AddComponent<CharacterSwitchIndicator>();
                TestWorld.Set(ind, "switchManager", manager);
                TestWorld.Set(ind, "topCharacter", top);
                TestWorld.Set(ind, "bottomCharacter", bot);
                indicator = ind.transform;
            });
            EngineLoop.Run(0.2f);
            var tri = indicator.Find("SwitchIndicator_Bottom").GetComponent<MeshRenderer>();
            Assert.False(tri.enabled);

            Tap("tab");
            InputHost.Press("d");
            var alphas = Enumerable.Range(0, 30).Select(_ => { EngineLoop.Step(); return tri.sharedMaterial.GetColor("_Color").a; }).ToArray();
            Assert.True(tri.enabled);
            Assert.True(alphas.Max() - alphas.Min() > 0.4f);           // blinking
            Vector3 above = tri.transform.position - bottom.transform.position;
            Assert.Equal(0f, above.x, 3);
            Assert.InRange(above.y, 1.67f, 1.93f);
            Assert.True(bottom.transform.position.x > 1f);             // and it moved along

            EngineLoop.Run(2.5f);
            Assert.False(tri.enabled);
            Assert.Equal(0f, tri.sharedMaterial.GetColor("_Color").a);
        }

        [Fact]
        public void HubPulsesTheSlotOfEachAbilityUsedAndStopsListeningWhileDisabled()
        {
            DiggingAbility dig = null;
            CharacterSwitchHub hub = null;
            EngineLoop.Build(() =>
            {
                TestWorld.Ground(0f);
                TestWorld.Ground(-10f);
                TestWorld.SandWall(new Vector3(5f, -8f, 0f), new Vector3(5f, 4f, 2f));
                Movement top = TestWorld.Character(Vector3.zero);
                top.HasDoubleJump = top.HasDash = true;
                dig = TestWorld.Digger(new Vector3(1.5f, -10f, 0f));
                TestWorld.Set(dig, "hasBurrowBoost", true);
                var manager = new GameObject("CharacterSwitchManager").AddComponent<CharacterSwitchManager>();
                TestWorld.Set(manager, "topCharacter", top);
                TestWorld.Set(manager, "bottomCharacter", dig.GetComponent<Movement>());
                TestWorld.Set(manager, "inputActions", TestWorld.LoadInput());
                var canvas = new GameObject("Canvas").AddComponent<Canvas>();
                hub = new GameObject("SwitchHub", typeof(RectTransform)).AddComponent<CharacterSwitchHub>();
                hub.transform.SetParent(canvas.transform, false);
                TestWorld.Set(hub, "switchManager", manager);
                TestWorld.Set(hub, "topCharacter", top);
                TestWorld.Set(hub, "bottomCharacter", dig.GetComponent<Movement>());
            });
            EngineLoop.Run(0.5f);
            Transform Slot(string name) => hub.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
            // Peak scale of every slot over the frames after an action.
            string Pulsed(Action act)
            {
                var slots = hub.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("SwitchHub_TopAbility_") || t.name.StartsWith("SwitchHub_BottomAbility_")).ToArray();
                var peak = slots.ToDictionary(s => s, s => 0f);
                act();
                for (int i = 0; i < 20; i++) { foreach (var s in slots) peak[s] = Mathf.Max(peak[s], s.localScale.x); EngineLoop.Step(); }
                return string.Join(",", slots.Where(s => peak[s] > 1.2f).Select(s => s.name.Replace("SwitchHub_", "")));
            }

            Assert.Equal("TopAbility_0", Pulsed(() => { Tap("space"); EngineLoop.Run(0.3f); Tap("space"); }));
            Assert.Equal("TopAbility_1", Pulsed(() => Tap("leftShift")));
            Tap("tab");
            EngineLoop.Run(0.5f);
            Assert.Equal("BottomAbility_0", Pulsed(() => Tap("leftShift")));
            Assert.Equal("BottomAbility_1", Pulsed(() => { Tap("leftShift"); for (int i = 0; i < 120 && dig.IsBurrowing; i++) EngineLoop.Step(); }));
            Assert.Equal(1f, Slot("SwitchHub_BottomAbility_1").localScale.x, 3);

            // Hidden hub: the handlers are gone, so no pulse and no coroutine on an inactive object.
            Tap("tab");
            EngineLoop.Run(0.5f);
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try
            {
                hub.gameObject.SetActive(false);
                Assert.Equal("", Pulsed(() => Tap("leftShift")));
            }
            finally { Console.SetOut(console); }
            Assert.DoesNotContain("[Error]", log.ToString());

            hub.gameObject.SetActive(true);
            EngineLoop.Run(0.5f);
            Assert.Equal("TopAbility_1", Pulsed(() => Tap("leftShift")));
        }
    }
}
