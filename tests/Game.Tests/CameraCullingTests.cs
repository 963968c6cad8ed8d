/*
 * Tests camera add-ons, the culling managers, and the components that feed light, sprite and grass
 * data to shaders. Each fact builds a small scene inside EngineLoop.Build, moves simulated time
 * forward with EngineLoop.Run or Step, and then asserts on camera, renderer, light or
 * shader-global state. Static helpers build the recurring pieces: a Cinemachine-driven main
 * camera, a virtual camera that follows a transform, a VisibilityManager wired to top and bottom
 * cameras, and two-cube culling groups. TestWorld.Set fills component fields by name, so those
 * strings must match the field names of the components.
 */
using System.Linq;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using Water2DTool;
using Xunit;

namespace Game.Tests;

/// <summary>Camera extensions, culling, and light and shader feeds.</summary>
public class CameraCullingTests
{
    /// <summary>
    /// xUnit creates a new instance for every fact, so EngineLoop.Reset runs before each test and
    /// no scene or time carries over from an earlier one.
    /// </summary>
    public CameraCullingTests() => EngineLoop.Reset();

    /// <summary>
    /// The MainCamera tag and the brain are added before the Camera, which is returned. Tests read
    /// fieldOfView and position from this real camera rather than from the virtual one.
    /// </summary>
    static Camera Brain()
    {
        var go = new GameObject("Main Camera") { tag = "MainCamera" };
        go.AddComponent<CinemachineBrain>();
        return go.AddComponent<Camera>();
    }

    /// <summary>
    /// Returns the virtual camera's GameObject, so a caller can add the component under test beside
    /// the position composer. The follow target may be null, as in the sway test, which places the
    /// camera by hand.
    /// </summary>
    static GameObject VCam(Transform follow)
    {
        var vcam = new GameObject("VCam").AddComponent<CinemachineCamera>();
        vcam.Follow = follow;
        vcam.gameObject.AddComponent<CinemachinePositionComposer>();
        return vcam.gameObject;
    }

    // The split-screen cameras, both looking at x = 0.
    static VisibilityManager Visibility(out Camera bottom)
    {
        // The two cameras go into the manager's fields by name. The bottom one is also handed back
        // through the out parameter, so a test can move it over an object that is otherwise
        // hidden.
        var vm = new GameObject("Culling").AddComponent<VisibilityManager>();
        TestWorld.Set(vm, "topCamera", TestWorld.Cam("TopCamera", 0f, 5f));
        TestWorld.Set(vm, "bottomCamera", bottom = TestWorld.Cam("BottomCamera", 0f, -5f));
        return vm;
    }

    // A culling group: a cube with a child cube.
    static GameObject Group(float x)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.transform.position = new Vector3(x, 0f, 0f);
        // The group component sits on the parent, and one child cube hangs under it. A fully shown
        // group therefore counts 2 in Shown, and a fully hidden one counts 0.
        go.AddComponent<CullingAtomicGroup>();
        GameObject.CreatePrimitive(PrimitiveType.Cube).transform.SetParent(go.transform, false);
        return go;
    }

    /// <summary>
    /// Counts only renderers whose enabled flag is true, on the object and its active children. A
    /// renderer that the scene disabled on purpose is never counted.
    /// </summary>
    static int Shown(GameObject go) => go.GetComponentsInChildren<Renderer>().Count(r => r.enabled);

    /// <summary>
    /// Compares two vectors by the length of their difference, allowing 1e-4 units of float error.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-4f);

    /// <summary>
    /// Turns a shader property name into the integer ID that Shader.GetGlobal* lookups take.
    /// </summary>
    static int Id(string name) => Shader.PropertyToID(name);

    // ── Camera extensions ───────────────────────────────────────────────

    [Fact]
    public void JumpZoom_WidensTheLensWhileTheCharacterRises()
    {
        // The first 0.3 s lets the character settle before the jump is tapped. The test then
        // expects a lens wider than 40.15 while airborne, and a return to exactly 40 (two
        // decimals) three seconds later.
        Camera cam = null; Movement m = null;
        EngineLoop.Build(() =>
        {
            TestWorld.Ground();
            m = TestWorld.Character(Vector3.zero);
            cam = Brain();
            VCam(m.transform).AddComponent<CameraJumpZoom>();
        });
        EngineLoop.Run(0.3f);
        InputHost.Press("space");
        InputHost.Release("space");
        EngineLoop.Run(0.3f);
        Assert.True(cam.fieldOfView > 40.15f);
        EngineLoop.Run(3f);
        Assert.Equal(40f, cam.fieldOfView, 2); // landed and settled
    }

    [Fact]
    public void ConfinementSmoother_EasesARegionSnapButNotOrdinaryFollowing()
    {
        Camera cam = null; Transform target = null;
        EngineLoop.Build(() =>
        {
            target = new GameObject("Target").transform;
            cam = Brain();
            VCam(target).AddComponent<CameraConfinementSmoother>();
        });
        // The first one-unit move must be followed exactly within one step, which shows that
        // ordinary following is not eased. The 3.8-unit jump must leave the camera below x 2 after
        // one step, and then reach 4.8 within a second. A jump to 8.6 and straight back to 4.8 on
        // consecutive steps must leave the camera at 4.8.
        EngineLoop.Run(0.2f);
        target.position = new Vector3(1f, 0f, 0f);
        EngineLoop.Step();
        Assert.Equal(1f, cam.transform.position.x, 3);
        target.position = new Vector3(4.8f, 0f, 0f); // a 3.8-unit jump, as a confiner region switch
        EngineLoop.Step();
        Assert.True(cam.transform.position.x < 2f);
        EngineLoop.Run(1f);
        Assert.Equal(4.8f, cam.transform.position.x, 2);
        target.position = new Vector3(8.6f, 0f, 0f);        // a switch, then straight back within the cooldown
        EngineLoop.Step();
        target.position = new Vector3(4.8f, 0f, 0f);
        EngineLoop.Step();
        Assert.Equal(4.8f, cam.transform.position.x, 3);
    }

    [Fact]
    public void CinematicSway_OverlayCameraCarriesTheVirtualCamerasSwayScaledToItsFov()
    {
        // detailWeight 0 leaves only the base wave, so Check can recompute the expected offset
        // from Time.time alone.
        Camera main = null, overlay = null; CameraSwayPostProcess sway = null; CinematicCameraSway follower = null;
        EngineLoop.Build(() =>
        {
            main = Brain();
            var vcam = VCam(null);
            vcam.transform.position = new Vector3(0f, 0f, -10f);
            vcam.GetComponent<CinemachineCamera>().Lens.FieldOfView = 60f;
            sway = vcam.AddComponent<CameraSwayPostProcess>();
            TestWorld.Set(sway, "detailWeight", 0f);
            overlay = TestWorld.Cam("OverlayCamera", 0f, 0f);
            overlay.fieldOfView = 30f;
            follower = overlay.gameObject.AddComponent<CinematicCameraSway>();
            TestWorld.Set(follower, "swaySource", sway);
            TestWorld.Set(follower, "referenceCamera", main);
        });
        // The base wave alone, with the default amplitudes 0.08 × 0.05 and speed 0.6.
        void Check()
        {
            // Worked case: the y term is 0.05·sin(0.48·Time.time + 0.5), because 0.8 × 0.6 = 0.48.
            // The overlay's offset is scaled by tan 15° / tan 30° ≈ 0.268 / 0.577 ≈ 0.464, which
            // is the ratio of the half-angles of its 30° lens and the virtual camera's 60° lens.
            float t = Time.time * 0.6f;
            var swayed = new Vector3(0.08f * Mathf.Sin(t), 0.05f * Mathf.Sin(0.8f * t + 0.5f), 0f);
            Near(new Vector3(0f, 0f, -10f) + swayed, main.transform.position);
            Near(new Vector3(0f, 0f, -10f) + swayed * (Mathf.Tan(15f * Mathf.Deg2Rad) / Mathf.Tan(30f * Mathf.Deg2Rad)), overlay.transform.position);
        }
        EngineLoop.Run(2f);
        Check();
        // Both cameras are checked against the same formula after the toggle, so re-enabling the
        // follower must not leave any residual offset.
        follower.enabled = false;                           // switched off and on mid-sway: no drift
        follower.enabled = true;
        EngineLoop.Run(0.5f);
        Check();
    }

    // ── Culling ─────────────────────────────────────────────────────────

    [Fact]
    public void LightDistanceCuller_SwitchesOffLocalLightsFarFromTheCamera()
    {
        // Three lights sit at x 10, 40 and 100, with the one at 100 made directional. With the
        // camera at x 0, the expected pattern is on, off, on: the directional light stays on
        // despite its distance. Moving the camera to x 15 must turn the light at 40 back on.
        Camera cam = null; Light[] lights = null;
        Light offByScene = null;
        EngineLoop.Build(() =>
        {
            cam = TestWorld.Cam("Main Camera", 0f, 0f);
            cam.tag = "MainCamera";
            var root = new GameObject("Lights");
            lights = new[] { 10f, 40f, 100f }.Select(x =>
            {
                var l = new GameObject("Light").AddComponent<Light>();
                l.transform.SetParent(root.transform);
                l.transform.position = new Vector3(x, 0f, 0f);
                return l;
            }).ToArray();
            lights[2].type = LightType.Directional;
            // This light sits at the root's origin, close to the camera, but it starts disabled.
            // The culler must not switch it on.
            offByScene = new GameObject("Unlit torch").AddComponent<Light>();
            offByScene.transform.SetParent(root.transform);
            offByScene.enabled = false;
            root.AddComponent<LightDistanceCuller>();
        });
        EngineLoop.Run(0.1f);
        Assert.Equal(new[] { true, false, true }, lights.Select(l => l.enabled));
        cam.transform.position = new Vector3(15f, 0f, -10f);
        EngineLoop.Run(0.1f);
        Assert.True(lights[1].enabled);
        Assert.False(offByScene.enabled);                   // off by the scene, near the camera: stays off
    }

    [Fact]
    public void VisibilityManager_HidesAGroupNeitherCameraSeesAndShowsItWhenOneDoes()
    {
        // The near group sits at x 0, where both cameras look; the far group sits at x 200. The
        // far group also carries a sprite that is disabled before culling starts.
        Camera bottom = null; GameObject near = null, far = null; SpriteRenderer offByGame = null;
        EngineLoop.Build(() =>
        {
            Visibility(out bottom);
            near = Group(0f);
            far = Group(200f);
            offByGame = TestWorld.Sprite("Hint", far.transform);
            offByGame.enabled = false;
        });
        EngineLoop.Run(0.2f);
        // The far group counts 2 and not 3 when shown, because its disabled sprite must stay off.
        // Culling must only restore what it switched off itself.
        Assert.Equal((2, 0), (Shown(near), Shown(far)));
        bottom.transform.position = new Vector3(200f, -5f, -10f);
        EngineLoop.Run(0.2f);
        Assert.Equal(2, Shown(far));
        Assert.False(offByGame.enabled);
    }

    [Fact]
    public void DistanceCulling_SwitchesOffAPistonGroupFarFromTheCharactersAndBackOnNearIt()
    {
        Movement m = null; GameObject pistons = null, parked = null;
        EngineLoop.Build(() =>
        {
            // Ground for the character spans the test range, so the character can be moved out to
            // x 150.
            TestWorld.Ground(0f, 1000f);
            m = TestWorld.Character(Vector3.zero);
            new GameObject("Culling").AddComponent<DistanceCullingManager>();
            pistons = new GameObject("Pistons");
            pistons.transform.position = new Vector3(200f, 0f, 0f);
            pistons.AddComponent<PistonGroupActivator>();
            parked = Group(5f);
            parked.SetActive(false);
        });
        EngineLoop.Run(0.5f);
        // With the character at x 0, pistons 200 units away must be deactivated. After moving the
        // character to x 150, 50 units away, they must be active again. The parked group,
        // deactivated during setup, must still be inactive at the end.
        Assert.False(pistons.activeSelf);
        m.transform.position = new Vector3(150f, 0f, 0f);
        EngineLoop.Run(0.5f);
        Assert.True(pistons.activeSelf);
        Assert.False(parked.activeSelf);
    }

    [Fact]
    public void SuspendedCulling_BringsEverythingBackUntilResumed()
    {
        VisibilityManager vm = null; DistanceCullingManager dm = null; GameObject offScreen = null, distant = null;
        EngineLoop.Build(() =>
        {
            TestWorld.Ground();
            TestWorld.Character(Vector3.zero);
            vm = Visibility(out _);
            dm = vm.gameObject.AddComponent<DistanceCullingManager>();
            // Each culler gets its own target. The group at x 30 is outside both camera views, so
            // the VisibilityManager hides its renderers. The group at x 300 is far from the
            // character, so the DistanceCullingManager deactivates it.
            offScreen = Group(30f);
            distant = Group(300f);
        });
        void Check(bool culled)
        {
            // Each check advances half a second before asserting, giving both managers time to
            // apply a change.
            EngineLoop.Run(0.5f);
            Assert.Equal(culled ? 0 : 2, Shown(offScreen));
            Assert.Equal(!culled, distant.activeSelf);
        }
        Check(true);
        // Both managers are suspended and later resumed. The test expects both objects fully
        // restored while suspended and culled again after resuming.
        dm.SuspendCulling();
        vm.SuspendCulling();
        Check(false);
        dm.ResumeCulling();
        vm.ResumeCulling();
        Check(true);
    }

    [Fact]
    public void WaterSimulationCuller_PausesWaterOutOfBothViewsAndResumesInView()
    {
        Camera bottom = null; Behaviour[] parts = null;
        EngineLoop.Build(() =>
        {
            Visibility(out bottom);
            var water = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The water's four handles outline a 10 × 3 rectangle hanging below its origin at
            // (100, −5). Both cameras start at x 0, where the water is out of view.
            water.transform.position = new Vector3(100f, -5f, 0f);
            water.AddComponent<Water2D_Tool>().handlesPosition.AddRange(new[]
                { new Vector3(-5f, 0f, 0f), new Vector3(5f, 0f, 0f), new Vector3(5f, -3f, 0f), new Vector3(-5f, -3f, 0f) });
            parts = new Behaviour[] { water.AddComponent<Water2D_Simulation>(), water.AddComponent<Water2D_Ripple>() };
            water.AddComponent<WaterSimulationCuller>();
        });
        EngineLoop.Run(0.3f);
        // Out of view, the simulation, the ripple and the cube's renderer must all be off. Moving
        // the bottom camera over x 100 must turn all three back on.
        Assert.False(parts[0].enabled || parts[1].enabled || parts[0].GetComponent<Renderer>().enabled);
        bottom.transform.position = new Vector3(100f, -5f, -10f);
        EngineLoop.Run(0.3f);
        Assert.True(parts[0].enabled && parts[1].enabled && parts[0].GetComponent<Renderer>().enabled);
    }

    // ── Light and shader feeds ──────────────────────────────────────────

    [Fact]
    public void LightZSources_ReachTheShaderThroughTheBroadcaster()
    {
        LightZSource a = null, b = null;
        EngineLoop.Build(() =>
        {
            a = new GameObject("TorchA").AddComponent<LightZSource>();
            b = new GameObject("TorchB").AddComponent<LightZSource>();
            new GameObject("Broadcaster").AddComponent<LightPositionBroadcaster>();
        });
        // One step must publish a count of 2 for the two enabled sources. After b is disabled and
        // a moves to (7, 8, 9), the count must drop to 1, and the first array slot must hold a's
        // position with w = 0.
        EngineLoop.Step();
        Assert.Equal(2, Shader.GetGlobalInt(Id("_ZLightCount")));
        b.enabled = false;
        a.transform.position = new Vector3(7f, 8f, 9f);
        EngineLoop.Step();
        Assert.Equal(1, Shader.GetGlobalInt(Id("_ZLightCount")));
        Assert.Equal(new Vector4(7f, 8f, 9f, 0f), Shader.GetGlobalVectorArray(Id("_ZLightPositions"))[0]);
    }

    [Fact]
    public void SpriteNormalMap_FeedsTheSpritesOwnMapsToSpriteLit3DOnly()
    {
        // Both renderers share one sprite whose secondary textures are named _NormalMap and
        // _SpecularMap. The assertions run straight after Build, with no extra step.
        Texture2D normal = new Texture2D(4, 4), specular = new Texture2D(4, 4);
        SpriteRenderer lit = null, plain = null;
        EngineLoop.Build(() =>
        {
            lit = TestWorld.Sprite("Rock", material: new Material(Shader.Find("Custom/SpriteLit3D")));
            plain = TestWorld.Sprite("Leaf");
            lit.sprite = plain.sprite = Sprite.Create(new Texture2D(100, 100), new Rect(0f, 0f, 100f, 100f), Vector2.zero, 100f, new[]
            {
                new SecondarySpriteTexture { name = "_NormalMap", texture = normal },
                new SecondarySpriteTexture { name = "_SpecularMap", texture = specular },
            });
            lit.gameObject.AddComponent<SpriteNormalMap>();
            plain.gameObject.AddComponent<SpriteNormalMap>();
        });
        // Only the renderer using Custom/SpriteLit3D must receive _BumpMap, _SpecGlossMap and a
        // _BumpScale of 1. The renderer with the default material must end up with an empty
        // property block.
        var block = TestWorld.Block(lit);
        Assert.Same(normal, block.GetTexture("_BumpMap"));
        Assert.Same(specular, block.GetTexture("_SpecGlossMap"));
        Assert.Equal(1f, block.GetFloat("_BumpScale"));
        Assert.True(TestWorld.Block(plain).isEmpty);
    }

    [Fact]
    public void DepthLayerController_BlursEveryChildSpriteAlsoOnesAddedLaterAndClampsNewValues()
    {
        DepthLayerController layer = null; SpriteRenderer hill = null, cloud = null;
        EngineLoop.Build(() =>
        {
            layer = new GameObject("Background").AddComponent<DepthLayerController>();
            TestWorld.Set(layer, "blurRadius", 6f);
            hill = TestWorld.Sprite("Hill", layer.transform);
            cloud = TestWorld.Sprite("Cloud", layer.transform);
            cloud.gameObject.SetActive(false);
        });
        // After one step, the active hill carries the configured radius of 6. The inactive cloud
        // must also have received its block, shown here by its _BlurQuality of 2.
        EngineLoop.Step();
        Assert.Equal(6f, TestWorld.Block(hill).GetFloat("_BlurRadius"));
        Assert.Equal(2f, TestWorld.Block(cloud).GetFloat("_BlurQuality"));
        // No step follows the assignment. The value 50 must already be clamped to 20 and pushed to
        // the inactive cloud. A sprite parented afterwards must also carry 20 without any step.
        layer.BlurRadius = 50f;
        Assert.Equal(20f, TestWorld.Block(cloud).GetFloat("_BlurRadius"));
        var tree = TestWorld.Sprite("Tree");                // added at run time
        tree.transform.SetParent(layer.transform);
        Assert.Equal(20f, TestWorld.Block(tree).GetFloat("_BlurRadius"));
    }

    [Fact]
    public void TargetedSpriteMask_GivesItsSpriteAUniqueOrderMasksOnlyThatOrderAndFollowsANewParentOrOrder()
    {
        SpriteRenderer target = null, other = null; TargetedSpriteMask targeted = null;
        EngineLoop.Build(() =>
        {
            target = TestWorld.Sprite("Character");
            other = TestWorld.Sprite("Other character");
            var go = new GameObject("Mask");
            go.transform.SetParent(target.transform);
            targeted = go.AddComponent<TargetedSpriteMask>();
        });
        var mask = targeted.GetComponent<SpriteMask>();
        // While the mask is parented to target, the target is raised to order 10000 and the mask's
        // custom range covers only that order.
        Assert.Equal((10000, true, 10000, 9999),            // the back bound is exclusive
            (target.sortingOrder, mask.isCustomRangeActive, mask.frontSortingOrder, mask.backSortingOrder));
        targeted.transform.SetParent(other.transform);      // re-parented: it masks its new sprite only
        Assert.Equal((0, 10000, 10000), (target.sortingOrder, other.sortingOrder, mask.frontSortingOrder));
        // Changing the sprite's order to 10007 and its layer to 3 must move the mask's back bound
        // to 10006 and its front layer to 3, after one step. Disabling the mask must reset the
        // sprite's order to 0.
        other.sortingOrder = 10007;
        other.sortingLayerID = 3;
        EngineLoop.Step();
        Assert.Equal((10006, 3), (mask.backSortingOrder, mask.frontSortingLayerID));   // follows its sprite's change
        targeted.enabled = false;
        Assert.Equal(0, other.sortingOrder);
    }

    [Fact]
    public void TerrainEdgeCurtain_HangsFromTheTerrainEdgeDownToBottomY()
    {
        TerrainEdgeCurtain curtain = null;
        EngineLoop.Build(() =>
        {
            // The heightmap is a single row of 33 samples rising linearly from 0 to 1. With a
            // terrain 10 wide and 4 high, the front edge climbs from (0, 0) to (10, 4).
            var data = new TerrainData { size = new Vector3(10f, 4f, 10f) };
            var heights = new float[1, 33];
            for (int x = 0; x < 33; x++) heights[0, x] = x / 32f; // the front edge rises from 0 to 4
            data.SetHeights(0, 0, heights);
            var terrain = new GameObject("Terrain").AddComponent<Terrain>();
            terrain.terrainData = data;
            curtain = new GameObject("Curtain").AddComponent<TerrainEdgeCurtain>();
            TestWorld.Set(curtain, "_terrain", terrain);
            TestWorld.Set(curtain, "_sampleCount", 8);
        });
        // With 8 samples the mesh must have 16 vertices. Index 7 is the last top vertex, at (10,
        // 4), and index 15 is the last bottom vertex, at (10, −5), directly below it.
        Vector3[] v = curtain.GetComponent<MeshFilter>().sharedMesh.vertices;
        Assert.Equal(16, v.Length);
        Near(Vector3.zero, v[0]);
        Near(new Vector3(10f, 4f, 0f), v[7]);
        Near(new Vector3(10f, -5f, 0f), v[15]);
    }

    [Fact]
    public void GrassWindManager_FeedsBothCharacterPositionsToTheGrass()
    {
        Transform white = null, black = null;
        EngineLoop.Build(() =>
        {
            var grass = new GameObject("Grass").AddComponent<GrassWindManager>();
            // The two transforms are assigned to the manager's fields by name. They are moved only
            // after Build, so the step on the next line must pick up their new positions.
            TestWorld.Set(grass, "character0", white = new GameObject("White").transform);
            TestWorld.Set(grass, "character1", black = new GameObject("Black").transform);
        });
        white.position = new Vector3(1f, 2f, 0f);
        black.position = new Vector3(5f, -6f, 0f);
        EngineLoop.Step();
        // Each position is published as a Vector4 with w = 0, matching the transform's x, y and z
        // exactly.
        Assert.Equal(new Vector4(1f, 2f, 0f, 0f), Shader.GetGlobalVector(Id("_GrassPlayerPos0")));
        Assert.Equal(new Vector4(5f, -6f, 0f, 0f), Shader.GetGlobalVector(Id("_GrassPlayerPos1")));
    }
}
