/*
 * Checks world components by building small scenes with EngineLoop.Build, stepping frames, and
 * reading transforms, flags and material property blocks. Several shared helpers support this:
 * Tilt turns a z rotation into a signed angle, Peak records the largest value seen while frames
 * run, Offset reads a sprite's interaction offset, and RunIntoPlant starts a character running
 * through a trigger volume. The tests cover platforms and logs, foliage and wind, water zones and
 * reflections, scene streaming, DropdownSample and the character aura. Each instance resets the
 * static engine loop first, so no state carries over from one test to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Water2DTool;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests;

/// <summary>
/// Platforms, foliage, water, scene streaming, DropdownSample, and the aura's live settings.
/// </summary>
public class WorldTests
{
    public WorldTests() => EngineLoop.Reset();

    /// <summary>
    /// DeltaAngle maps the 0–360 Euler z angle to a signed one, so 350° reads as -10° and a tilt to
    /// either side can be compared by sign.
    /// </summary>
    static float Tilt(Transform t) => Mathf.DeltaAngle(0f, t.eulerAngles.z);

    // Steps the given frames and returns the largest value seen after each.
    static float Peak(int frames, Func<float> value)
    {
        // Starting at MinValue lets the first sample set the peak; with zero frames, MinValue is
        // returned.
        float peak = float.MinValue;
        for (int i = 0; i < frames; i++) { EngineLoop.Step(); peak = Mathf.Max(peak, value()); }
        return peak;
    }

    /// <summary>
    /// The offset is read from the sprite's property block, which is where the interaction scripts
    /// write it.
    /// </summary>
    static float Offset(SpriteRenderer plant) => TestWorld.Block(plant).GetFloat("_InteractionOffset");

    // A character running right from x = 0 toward a plant (trigger and one sprite) at x = 4.
    static SpriteRenderer RunIntoPlant(string name, params Type[] scripts)
    {
        SpriteRenderer sprite = null;
        EngineLoop.Build(() =>
        {
            TestWorld.Ground();
            TestWorld.Character(Vector3.zero);
            // The trigger spans x 2.5 to 5.5, so a character running right from 0 enters it and
            // then leaves it.
            var plant = TestWorld.TriggerBox(name, new Vector3(4f, 1f, 0f), new Vector3(3f, 2f, 2f));
            sprite = TestWorld.Sprite("Leaves", plant.transform);
            foreach (var s in scripts) plant.AddComponent(s);
        });
        // d is held and never released, so the character keeps running for the rest of the test.
        InputHost.Press("d");
        return sprite;
    }

    // ── Platforms ───────────────────────────────────────────────────────

    [Theory]
    [InlineData(typeof(FloatingPlatform), 1.2f)]
    [InlineData(typeof(SwingingPlatform), -1.2f)]
    public void Platform_DipsAndTiltsTowardACharacterLandingOffCentre(Type platformType, float landingX)
    {
        Transform platform = null; Movement m = null;
        EngineLoop.Build(() =>
        {
            var go = new GameObject("Platform");
            go.AddComponent<BoxCollider>().size = new Vector3(4f, 0.5f, 2f);
            go.AddComponent(platformType);
            platform = go.transform;
            // The character starts 1 unit up, at the given offset from the centre of the 4-wide
            // platform, and falls onto it.
            m = TestWorld.Character(new Vector3(landingX, 1f, 0f));
        });
        // Within 36 frames the platform must sink more than 0.1 below its start.
        Assert.True(Peak(36, () => -platform.position.y) > 0.1f);
        Assert.True(m.isGrounded);
        // The sign product makes both cases one check: a landing at +1.2 needs a tilt below -1°,
        // and a landing at -1.2 needs one above +1°.
        Assert.True(Tilt(platform) * Mathf.Sign(landingX) < -1f);
    }

    [Fact]
    public void ChainRope_StaysPinnedAtTheTopAndSwingsTowardAMovedJunction()
    {
        Transform top = null, bottom = null, junction = null;
        EngineLoop.Build(() =>
        {
            var chain = new GameObject("Chain").AddComponent<ChainRope>();
            // The four links hang at local y -0.5, -1.5, -2.5 and -3.5; the first child is the top
            // link and the last is the bottom link.
            for (int i = 0; i < 4; i++) TestWorld.Sprite("Link" + i, chain.transform, new Vector3(0f, -0.5f - i, 0f));
            top = chain.transform.GetChild(0);
            bottom = chain.transform.GetChild(3);
            junction = new GameObject("ChainJunction").transform;
            junction.position = new Vector3(0f, -4f, 0f);
            TestWorld.Set(chain, "bottomAnchorTransform", junction);
        });
        EngineLoop.Run(0.5f);
        // With the junction straight below at x = 0, the bottom link hangs at x = 0.
        Assert.Equal(0f, bottom.position.x, 3);

        junction.position = new Vector3(2f, -4f, 0f);
        EngineLoop.Run(1f);
        // After the junction moves 2 right, the bottom link follows past 1.2 and tilts 5–90°,
        // while the top link stays near its pinned place.
        Assert.True(bottom.position.x > 1.2f);
        Assert.InRange(Tilt(bottom), 5f, 90f);
        Assert.True(top.position.x < 0.5f && top.position.y > -1.2f);
    }

    [Fact]
    public void SpringLog_DipsUnderACharacterLandingOnItAndSettlesBack()
    {
        Transform log = null;
        EngineLoop.Build(() =>
        {
            var go = new GameObject("Log");
            go.AddComponent<BoxCollider>().size = new Vector3(8f, 0.5f, 2f);
            TestWorld.Set(go.AddComponent<SpringLog>(), "flipDirection", true);   // as the scene sets it for this hinge
            log = go.transform;
            // The character falls onto the log 2 right of centre, and BranchLandingDetector
            // reports the landing.
            TestWorld.Character(new Vector3(2f, 2f, 0f)).gameObject.AddComponent<BranchLandingDetector>();
        });
        // The hinge is at the left end, so a dip lowers the free right end and the centre with it.
        Assert.True(Peak(90, () => -log.position.y) > 0.1f);
        EngineLoop.Run(2.5f);
        // After 2.5 s the log is level again, to 3 decimals.
        Assert.Equal(0f, Tilt(log), 3);
    }

    [Fact]
    public void SpringLog_DipsDeeperForAFallingLandingAndSpringsUpUnderATakeOff()
    {
        Transform log = null;
        EngineLoop.Build(() =>
        {
            var go = new GameObject("Log");
            go.AddComponent<BoxCollider>().size = new Vector3(8f, 0.5f, 2f);
            TestWorld.Set(go.AddComponent<SpringLog>(), "flipDirection", true);
            log = go.transform;
            TestWorld.Character(new Vector3(2f, 2f, 0f)).gameObject.AddComponent<BranchLandingDetector>();
        });
        // A landing with no fall speed would peak at 45 % of the 8° maximum, 3.6°.
        Assert.True(Peak(90, () => Mathf.Abs(Tilt(log))) > 4f);
        EngineLoop.Run(2.5f);
        // The jump off the log should push it above its rest height within 30 frames.
        TestWorld.Tap("space");
        Assert.True(Peak(30, () => log.position.y) > 0.01f);
    }

    // ── Foliage ─────────────────────────────────────────────────────────

    [Fact]
    public void Bush_BendsWithACharacterRunningThroughAndSpringsBack()
    {
        SpriteRenderer bush = RunIntoPlant("Bush", typeof(BushInteraction));
        // The bush bends past 0.1 while the character passes and returns to 0 after 3 s.
        Assert.True(Peak(60, () => Offset(bush)) > 0.1f);
        EngineLoop.Run(3f);
        Assert.Equal(0f, Offset(bush), 2);
    }

    [Fact]
    public void Vine_BendsWithACharacterRunningThroughWhileKeepingItsWind()
    {
        SpriteRenderer vine = RunIntoPlant("Vine", typeof(VineSway), typeof(VineInteraction));
        Assert.True(Peak(60, () => Offset(vine)) > 0.1f);
        var block = TestWorld.Block(vine);
        // The interaction offset shares the block with the sway's wind values, and those keep
        // their 0.12 and 1.
        Assert.Equal((0.12f, 1f), (block.GetFloat("_WindStrength"), block.GetFloat("_PivotFromTop")));
        vine.GetComponentInParent<VineSway>().enabled = false;
        // Disabling the sway clears its wind at once, with no frame stepped.
        Assert.Equal(0f, TestWorld.Block(vine).GetFloat("_WindStrength"));
    }

    [Fact]
    public void FoliageSway_MovesLeavesOnlyWhileSeenAndRestoresThemWhenOff()
    {
        Camera cam = null; FoliageSway foliage = null; Transform leaf = null;
        EngineLoop.Build(() =>
        {
            cam = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            // At x = 100 the camera does not see the tree at 0, so the leaf must stay untilted.
            cam.transform.position = new Vector3(100f, 0f, -10f);
            var tree = new GameObject("Tree");
            leaf = TestWorld.Sprite("Leaf", tree.transform, new Vector3(0f, 1f, 0f)).transform;
            foliage = tree.AddComponent<FoliageSway>();
        });
        EngineLoop.Run(0.5f);
        Assert.Equal(0f, Tilt(leaf));
        cam.transform.position = new Vector3(0f, 0f, -10f);
        EngineLoop.Run(0.5f);
        Assert.True(Mathf.Abs(Tilt(leaf)) > 0.1f);
        foliage.enabled = false;
        // Disabling the component restores the leaf's angle and position at once.
        Assert.Equal(0f, Tilt(leaf), 3);
        Assert.Equal(new Vector3(0f, 1f, 0f), leaf.localPosition);

        // A leaf moved while the sway is off keeps its new place as its rest pose.
        leaf.localPosition = new Vector3(0.5f, 2f, 0f);
        foliage.enabled = true;
        EngineLoop.Run(0.5f);
        foliage.enabled = false;
        Assert.Equal(new Vector3(0.5f, 2f, 0f), leaf.localPosition);
    }

    [Fact]
    public void WaveWind_IsHeldStillInTheEditorUnlessPreviewedAndWavesInPlay()
    {
        // Runs the components as in the editor until play mode is switched on below.
        EngineLoop.EditMode = true;
        WaveWindController wind = null; SpriteRenderer blade = null, rock = null;
        EngineLoop.Build(() =>
        {
            var wave = new Material(Shader.Find("Shader Graphs/Wave"));
            wave.SetFloat("_WindStreght", 0.7f);
            wind = new GameObject("Grass").AddComponent<WaveWindController>();
            blade = TestWorld.Sprite("Blade", wind.transform, material: wave);
            rock = TestWorld.Sprite("Rock", wind.transform);
        });
        // Steps one frame and reads the wind the controller wrote into the blade's block.
        float Wind() { EngineLoop.Step(); return TestWorld.Block(blade).GetFloat("_WindStreght"); }

        wind.EnableWaveInEditor = true;
        // With the preview on, the material's 0.7 is passed through; with it off, the wind is held
        // at 0.
        Assert.Equal(0.7f, Wind());
        wind.EnableWaveInEditor = false;
        Assert.Equal(0f, Wind());
        // The rock, whose sprite has no wave material, gets no property block.
        Assert.True(TestWorld.Block(rock).isEmpty);
        EngineLoop.EditMode = false;
        // In play mode the blade waves with the preview flag still off.
        Assert.Equal(0.7f, Wind());
    }

    // ── Water ───────────────────────────────────────────────────────────

    [Fact]
    public void WaterZone_MarksACharacterInWaterWhileInsideAndStripsBoatPhysics()
    {
        Water2D_Simulation sim = null;
        // The simulation is built first so the zone can change its settings.
        EngineLoop.Build(() => sim = new GameObject("Water").AddComponent<Water2D_Simulation>());
        // The pond trigger at x 2.5–5.5 is the water; RunIntoPlant also builds the character that
        // runs through it.
        RunIntoPlant("Pond", typeof(WaterZone));
        var m = Object.FindFirstObjectByType<Movement>();
        // A peak of 1 means the character was in water on at least one of the 60 frames; after
        // those frames it has run out again.
        Assert.Equal(1f, Peak(60, () => m.IsInWater ? 1f : 0f));
        Assert.False(m.IsInWater);
        // The zone set the simulation's buoyancy mode to None and cleared its collision layers.
        Assert.Equal((Water2D_BuoyantForceMode.None, 0), (sim.buoyantForceMode, sim.collisionLayers.value));
    }

    [Fact]
    public void Water_BuoysACharacterUpAndSlowsItsRun()
    {
        Movement m = null;
        EngineLoop.Build(() =>
        {
            m = TestWorld.Character(Vector3.zero);
            // The 40 × 20 box centred on the origin holds the character from the first frame.
            TestWorld.TriggerBox<WaterZone>(Vector3.zero, new Vector3(40f, 20f, 4f));
        });
        InputHost.Press("d");
        EngineLoop.Run(1f);
        Assert.True(m.IsInWater);
        Assert.True(m.transform.position.y > 0.1f);                          // rising, not sinking
        Assert.InRange(m.GetComponent<Rigidbody>().linearVelocity.x, 1f, 7.9f);   // below the run's 8
    }

    [Fact]
    public void WaterZone_KeepsACharacterInWaterWhileAnyOfItsCollidersIsInside()
    {
        Movement m = null; Transform snorkel = null;
        EngineLoop.Build(() =>
        {
            m = TestWorld.Character(Vector3.zero);
            snorkel = new GameObject("Snorkel").transform;
            snorkel.SetParent(m.transform, false);
            // A second collider on the character, used to show that one collider leaving does not
            // end the in-water state.
            snorkel.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.2f);
            TestWorld.TriggerBox<WaterZone>(Vector3.zero, new Vector3(40f, 20f, 4f));
        });
        EngineLoop.Step(2);
        Assert.True(m.IsInWater);
        snorkel.localPosition = new Vector3(0f, 30f, 0f);   // above the surface, the body still in
        EngineLoop.Step(2);
        Assert.True(m.IsInWater);
    }

    [Fact]
    public void PlanarReflection_MirrorsTheNamedCameraAcrossTheSurfaceIntoTheWater()
    {
        Camera source = null; Water2D_PlanarReflection reflection = null; Renderer surface = null;
        EngineLoop.Build(() =>
        {
            source = new GameObject("BottomCamera").AddComponent<Camera>();
            source.transform.position = new Vector3(0f, 3f, -10f);
            var water = GameObject.CreatePrimitive(PrimitiveType.Cube);
            water.transform.position = new Vector3(0f, -1f, 0f);
            // The cube sits at y = -1 and the handle adds 2, which puts the surface at y = 1.
            water.AddComponent<Water2D_Tool>().handlesPosition.Add(new Vector3(0f, 2f, 0f)); // surface at y = 1
            reflection = water.AddComponent<Water2D_PlanarReflection>();
            surface = water.GetComponent<Renderer>();
        });
        EngineLoop.Step();
        // Single fails unless exactly one camera carries the reflection prefix.
        Camera mirror = Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Single(c => c.name.StartsWith("WaterReflCam_"));
        Assert.Same(mirror.targetTexture, TestWorld.Block(surface).GetTexture("_ReflectionTex"));
        // The mirror sees a point 4 above the surface where the source sees the point 4 below it.
        Vector3 seen = mirror.worldToCameraMatrix.MultiplyPoint(new Vector3(2f, 5f, 0f));
        Vector3 below = source.worldToCameraMatrix.MultiplyPoint(new Vector3(2f, -3f, 0f));
        // Points 4 above and 4 below the surface at y = 1 must land at the same camera-space spot,
        // to within 1e-4.
        Assert.True((seen - below).magnitude < 1e-4f);
        reflection.enabled = false;
        EngineLoop.Step();
        Assert.True(TestWorld.Block(surface).isEmpty);
        // Disabling clears the block and destroys the mirror camera, which Unity's == then reports
        // as null.
        Assert.True(mirror == null);
    }

    // ── Scene streaming ──────────────────────────────────────────────────

    static SceneStreamingManager Streaming(bool loadAllOnStart)
    {
        // Registers Zone A so that loading it creates an object named Zone A Ice, which the tests
        // look up to see whether the zone is loaded.
        SceneManager.SetBuildScenes("Zone A");
        SceneManager.RegisterScene("Zone A", () => new GameObject("Zone A Ice"));
        var streaming = new GameObject("Streaming").AddComponent<SceneStreamingManager>();
        TestWorld.Set(streaming, "loadAllOnStart", loadAllOnStart);
        // The single zone covers x 100 to 200.
        TestWorld.Set(streaming, "zones", new List<SceneStreamingManager.SceneZone>
        {
            new SceneStreamingManager.SceneZone { sceneName = "Zone A", xMin = 100f, xMax = 200f }
        });
        return streaming;
    }

    [Fact]
    public void SceneStreaming_LoadsEveryZoneAtStart()
    {
        SceneStreamingManager streaming = null;
        EngineLoop.Build(() => streaming = Streaming(true));
        EngineLoop.Run(0.2f);
        Assert.True(streaming.IsZoneLoaded("Zone A"));
        Assert.NotNull(GameObject.Find("Zone A Ice"));
    }

    [Fact]
    public void SceneStreaming_LoadsAZoneOnceAsACharacterNearsAndUnloadsItFarBehind()
    {
        SceneStreamingManager streaming = null; Movement m = null;
        EngineLoop.Build(() =>
        {
            TestWorld.Ground(0f, 1000f);
            // Starting at x = -40 puts the character 140 units before the zone's xMin of 100.
            m = TestWorld.Character(new Vector3(-40f, 0f, 0f));
            streaming = Streaming(false);
        });
        int loads = 0;
        // Counts every scene load from here on, so a second load of the zone would show as 2.
        SceneManager.sceneLoaded += (_, _) => loads++;
        // 140 units before the zone: inside the preload band and, with the default buffers, not in
        // the unload band, so the zone loads once and stays.
        EngineLoop.Run(1f);
        Assert.True(streaming.IsZoneLoaded("Zone A"));
        Assert.Equal(1, loads);
        // At -150 the character is 250 units before the zone, far enough to unload it.
        m.transform.position = new Vector3(-150f, 0f, 0f);
        EngineLoop.Run(0.5f);
        Assert.False(streaming.IsZoneLoaded("Zone A"));
        Assert.Null(GameObject.Find("Zone A Ice"));
    }

    // ── DropdownSample ──────────────────────────────────────────────────

    [Fact]
    public void DropdownSample_ReportsBothSelectionsOnClickOrAsksForOne()
    {
        TextMeshProUGUI text = null; TMP_Dropdown plain = null, withPlaceholder = null; Button button = null;
        EngineLoop.Build(() =>
        {
            var sample = new GameObject("Sample").AddComponent<DropdownSample>();
            TestWorld.Set(sample, "text", text = new GameObject("Text").AddComponent<TextMeshProUGUI>());
            TestWorld.Set(sample, "dropdownWithoutPlaceholder", plain = new GameObject("A").AddComponent<TMP_Dropdown>());
            TestWorld.Set(sample, "dropdownWithPlaceholder", withPlaceholder = new GameObject("B").AddComponent<TMP_Dropdown>());
            button = new GameObject("Button").AddComponent<Button>();
            button.onClick.AddListener(sample.OnButtonClick);
        });
        // A value of -1 leaves the placeholder dropdown with no selection, so the click should ask
        // for one.
        withPlaceholder.value = -1;
        // Clicking the button invokes its onClick listeners, which call the sample's handler
        // directly.
        button.OnPointerClick(null);
        Assert.Equal("Error: Please make a selection", text.text);
        plain.value = 2;
        withPlaceholder.value = 0;
        button.OnPointerClick(null);
        // With both dropdowns set, the text lists the plain dropdown's value and then the
        // placeholder dropdown's value: 2 and 0.
        Assert.Equal("Selected values:\n2 - 0", text.text);
    }

    // ── Aura live settings ──────────────────────────────────────────────

    [Fact]
    public void CharacterAura_AppliesSettingsChangedAfterStart()
    {
        CharacterAuraEffect aura = null;
        EngineLoop.Build(() => aura = new GameObject("Character").AddComponent<CharacterAuraEffect>());
        // One step lets the aura finish its setup before the settings change; the next step must
        // apply the new values.
        EngineLoop.Step();
        aura.auraEmissionRate = 50f;
        aura.auraColor = Color.red;
        aura.enablePointLight = false;
        EngineLoop.Step();
        Assert.Equal(50f, aura.GetComponentInChildren<ParticleSystem>().emission.rateOverTime.constant);
        // Passing true finds the light even if its object is inactive.
        var light = aura.GetComponentInChildren<Light>(true);
        Assert.False(light.enabled);
        Assert.Equal(Color.red, light.color);
    }
}
