/*
 * Collects the sand fall level's scene references (sand wall renderers and colliders, piston,
 * platforms, fade-in renderers and debris spawner) in one component. On Awake it hides the fade-in
 * background, registers itself with the SandFallMechanic singleton and hands the debris spawner to
 * the SandFallCutscene singleton. Other systems then read the references through read-only
 * properties, with FadeInRenderers folding the background into the returned array so callers get a
 * single list.
 */
using UnityEngine;
using UnityEngine.U2D;

/// <summary>
/// Attach to the root of the sand fall level (e.g. SandFallLevel).
/// Wire up all sand wall and moving part references. On Awake this component hands itself
/// to SandFallMechanic.Instance and passes the debris spawner to SandFallCutscene.Instance.
/// </summary>
public class SandFallSceneSetup : MonoBehaviour
{
    // -------------------------------------------------------
    // Inspector
    // -------------------------------------------------------

    [Header("Sand Wall Geometry")]
    [Tooltip("MeshRenderer on the TOP sand wall (top world). Drained during the sequence.")]
    [SerializeField] private MeshRenderer topSandWallRenderer;
    [Tooltip("Solid Collider on the top sand wall. Disabled when sand starts falling.")]
    [SerializeField] private Collider topSandWallSolidCollider;
    [Tooltip("MeshRenderer on the BOTTOM sand wall (bottom world). Filled during the sequence. Hidden until triggered.")]
    [SerializeField] private MeshRenderer bottomSandWallRenderer;
    [Tooltip("Root GameObject holding the bottom sand wall's colliders. Disabled at start, enabled after fill completes.")]
    [SerializeField] private GameObject bottomSandWallColliderRoot;

    [Header("Moving Parts")]
    [Tooltip("Piston transform that retracts to open the top sand passage.")]
    [SerializeField] private Transform pistonTransform;
    [Tooltip("Left sliding platform.")]
    [SerializeField] private Transform leftPlatform;
    [Tooltip("Right sliding platform.")]
    [SerializeField] private Transform rightPlatform;

    [Header("Fade-In After Fill")]
    [Tooltip("SpriteShapeRenderer(s) that must be invisible until the bottom sand fills. They fade in after the sequence completes.")]
    [SerializeField] private SpriteShapeRenderer[] fadeInRenderers;

    [Tooltip("Background SpriteShapeRenderer (FADEINBACKGROUND) that must be disabled before the interaction and fades in together with the sand wall after the fill completes.")]
    [SerializeField] private SpriteShapeRenderer fadeInBackground;

    [Header("Cutscene")]
    [Tooltip("SandDebrisSpawner in Level B. Passed to SandFallCutscene for the screenshake debris effect.")]
    [SerializeField] private SandDebrisSpawner debrisSpawner;

    /// <summary>
    /// Hiding the background here keeps it invisible from the first frame until something
    /// re-enables it. Both singleton calls use ?. so a missing mechanic or cutscene instance skips
    /// registration silently instead of throwing.
    /// </summary>
    private void Awake()
    {
        if (fadeInBackground != null)
            fadeInBackground.enabled = false;

        SandFallMechanic.Instance?.SetupLevelReferences(this);
        SandFallCutscene.Instance?.SetDebrisSpawner(debrisSpawner);
    }

    // -------------------------------------------------------
    // Accessors — used by SandFallMechanic or other systems if needed
    // -------------------------------------------------------

    public MeshRenderer TopSandWallRenderer => topSandWallRenderer;
    public Collider TopSandWallSolidCollider => topSandWallSolidCollider;
    public MeshRenderer BottomSandWallRenderer => bottomSandWallRenderer;
    public GameObject BottomSandWallColliderRoot => bottomSandWallColliderRoot;
    public Transform PistonTransform => pistonTransform;
    public Transform LeftPlatform => leftPlatform;
    public Transform RightPlatform => rightPlatform;

    /// <summary>
    /// When a background is set, this allocates a new array on every read and appends the
    /// background as the last element. For example, two renderers plus the background give a
    /// length-3 array with the background at index 2, and a null array yields just the background.
    /// Without a background, the serialized array itself is returned, which may be null.
    /// </summary>
    public SpriteShapeRenderer[] FadeInRenderers
    {
        get
        {
            if (fadeInBackground == null)
                return fadeInRenderers;
            int count = fadeInRenderers != null ? fadeInRenderers.Length : 0;
            var merged = new SpriteShapeRenderer[count + 1];
            if (fadeInRenderers != null)
                System.Array.Copy(fadeInRenderers, merged, count);
            merged[count] = fadeInBackground;
            return merged;
        }
    }
}
