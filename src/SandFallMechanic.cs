using System;
using System.Collections;
using UnityEngine;
using UnityEngine.U2D;

/// <summary>
/// Singleton that drains the top sand wall and fills the bottom one when the lever is pulled.
///
/// The level's walls, piston, platforms and fade-in renderers come from a SandFallSceneSetup: it
/// hands them over in its own Awake, and when it woke before this mechanic, Start looks it up.
/// From the hand-over on, the bottom wall is hidden, its colliders are off and the fade-in
/// renderers are invisible.
///
/// The sequence (PlaySequence, run by SandFallCutscene; TriggerFall runs it without the cutscene):
///   1. The piston retracts to open the top sand passage.
///   2. The sand starts to flow: OnDissolveStarted is raised and the top wall stops being solid.
///   3. The top wall drains while the bottom wall fills (the walls' fill shader property, 1 = full)
///      and the two platforms slide.
///   4. The bottom wall's colliders come on, and the fade-in renderers fade in.
/// </summary>
public class SandFallMechanic : MonoBehaviour
{
    public static SandFallMechanic Instance { get; private set; }

    [Header("Piston")]
    [Tooltip("Local offset the piston moves by as it retracts.")]
    [SerializeField] private Vector3 pistonRetractOffset = new Vector3(0f, 2f, 0f);
    [Tooltip("Seconds the piston takes to retract before the sand flows.")]
    [SerializeField] private float pistonRetractDuration = 1f;

    [Header("Sand Flow")]
    [Tooltip("Float property on the sand walls' shader: 1 = full wall, 0 = empty.")]
    [SerializeField] private string fillProperty = "_Fill";
    [Tooltip("Seconds the top wall takes to drain, and the bottom wall to fill.")]
    [SerializeField] private float flowDuration = 4f;

    [Header("Platforms")]
    [Tooltip("Local offset the left platform slides by while the sand flows.")]
    [SerializeField] private Vector3 leftPlatformSlide = new Vector3(-2f, 0f, 0f);
    [Tooltip("Local offset the right platform slides by while the sand flows.")]
    [SerializeField] private Vector3 rightPlatformSlide = new Vector3(2f, 0f, 0f);

    [Header("Fade-In After Fill")]
    [Tooltip("Seconds the fade-in renderers take to appear once the bottom wall is full.")]
    [SerializeField] private float fadeInDuration = 1f;

    /// <summary>Raised when the sand visibly starts to flow.</summary>
    public event Action OnDissolveStarted;

    private SandFallSceneSetup _setup;
    private MaterialPropertyBlock _block;

    // ── Lifecycle ─────────────────────────────────────────────────────────────

    private void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
    }

    private void Start()
    {
        // A setup that woke before this mechanic found no instance to hand itself to.
        if (_setup == null)
        {
            SandFallSceneSetup found = FindFirstObjectByType<SandFallSceneSetup>();
            if (found != null) SetupLevelReferences(found);
        }
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    // ── Public API ────────────────────────────────────────────────────────────

    /// <summary>Hands the mechanic the level's sand walls, piston, platforms and fade-in renderers.</summary>
    public void SetupLevelReferences(SandFallSceneSetup setup)
    {
        if (setup == null) return;
        _setup = setup;

        // Until the sand falls, the bottom wall is not there: hidden and not solid.
        if (setup.BottomSandWallRenderer != null)
        {
            SetFill(setup.BottomSandWallRenderer, 0f);
            setup.BottomSandWallRenderer.enabled = false;
        }
        if (setup.BottomSandWallColliderRoot != null)
            setup.BottomSandWallColliderRoot.SetActive(false);

        SpriteShapeRenderer[] fadeIns = setup.FadeInRenderers;
        if (fadeIns != null)
            foreach (SpriteShapeRenderer r in fadeIns)
                if (r != null) r.enabled = false;
    }

    /// <summary>Starts the sand sequence without the cutscene.</summary>
    public void TriggerFall() => StartCoroutine(FallWithoutCutscene());

    /// <summary>Runs the whole sand sequence; ends when it is done.</summary>
    public IEnumerator PlaySequence()
    {
        // The flow starts a frame after the call at the earliest, so a listener that subscribes
        // right after TriggerFall returns still hears OnDissolveStarted.
        yield return null;

        // 1) The piston retracts.
        Transform piston = _setup != null ? _setup.PistonTransform : null;
        if (piston != null)
        {
            Vector3 pistonStart = piston.localPosition;
            yield return Animate(pistonRetractDuration, t =>
                piston.localPosition = pistonStart + pistonRetractOffset * Mathf.SmoothStep(0f, 1f, t));
        }

        // 2) The sand starts to flow.
        MeshRenderer top    = _setup != null ? _setup.TopSandWallRenderer : null;
        MeshRenderer bottom = _setup != null ? _setup.BottomSandWallRenderer : null;
        if (_setup != null && _setup.TopSandWallSolidCollider != null)
            _setup.TopSandWallSolidCollider.enabled = false;
        if (bottom != null) bottom.enabled = true;
        OnDissolveStarted?.Invoke();

        // 3) Drain and fill together while the platforms slide.
        Transform left  = _setup != null ? _setup.LeftPlatform  : null;
        Transform right = _setup != null ? _setup.RightPlatform : null;
        Vector3 leftStart  = left  != null ? left.localPosition  : Vector3.zero;
        Vector3 rightStart = right != null ? right.localPosition : Vector3.zero;
        yield return Animate(flowDuration, t =>
        {
            if (top    != null) SetFill(top, 1f - t);
            if (bottom != null) SetFill(bottom, t);
            float slide = Mathf.SmoothStep(0f, 1f, t);
            if (left  != null) left.localPosition  = leftStart  + leftPlatformSlide  * slide;
            if (right != null) right.localPosition = rightStart + rightPlatformSlide * slide;
        });
        if (top != null) top.enabled = false;

        // 4) The filled wall becomes solid, and what waited for it fades in.
        if (_setup != null && _setup.BottomSandWallColliderRoot != null)
            _setup.BottomSandWallColliderRoot.SetActive(true);

        SpriteShapeRenderer[] fadeIns = _setup != null ? _setup.FadeInRenderers : null;
        if (fadeIns != null)
        {
            foreach (SpriteShapeRenderer r in fadeIns)
                if (r != null) { r.enabled = true; SetAlpha(r, 0f); }
            yield return Animate(fadeInDuration, t =>
            {
                foreach (SpriteShapeRenderer r in fadeIns)
                    if (r != null) SetAlpha(r, t);
            });
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    /// <summary>
    /// LeverInteractable freezes the puller and leaves it to the outcome to hand input back (the
    /// cutscene does it by unfreezing the characters), so that is done here once the sand settles.
    /// </summary>
    private IEnumerator FallWithoutCutscene()
    {
        yield return PlaySequence();
        CharacterSwitchManager.Instance?.SetAllInputEnabled(true);
    }

    /// <summary>Calls <paramref name="apply"/> with 0→1 over the duration, ending on exactly 1.</summary>
    private static IEnumerator Animate(float duration, Action<float> apply)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            apply(Mathf.Clamp01(elapsed / duration));
            yield return null;
        }
        apply(1f);
    }

    private void SetFill(Renderer renderer, float fill)
    {
        _block ??= new MaterialPropertyBlock();
        renderer.GetPropertyBlock(_block);
        _block.SetFloat(fillProperty, fill);
        renderer.SetPropertyBlock(_block);
    }

    private static void SetAlpha(SpriteShapeRenderer renderer, float alpha)
    {
        Color c = renderer.color;
        c.a = alpha;
        renderer.color = c;
    }
}
