/*
 * Lets the player catch a nearby redirectable target with the right mouse button, slow time while
 * aiming, and on release launch the player along the aimed direction while the target is sent the
 * opposite way. Update runs a small state machine. While not frozen, a held button keeps calling
 * TryStartRedirect, which locks the nearest catchable entry of the shared ActiveTargets list.
 * While frozen, each frame re-aims from the mouse and redraws a procedural arrow. Release calls
 * ConfirmRedirect, while losing the target or disabling the component calls CancelRedirect.
 * _isFrozen and _lockedTarget are the state every path sets or clears, and both exits put
 * Time.timeScale back to 1 and re-enable character switching.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Attach to the player. Freezes the time scale to slow motion when the right mouse button is
/// pressed within catch range of a catchable IRedirectTarget. Holding RMB lets the player aim by dragging;
/// releasing RMB confirms the redirect: the player is launched in the aimed direction and the
/// projectile is bounced at the configured speed.
/// </summary>
[RequireComponent(typeof(Rigidbody))]
public class RedirectAbility : MonoBehaviour
{
    // ── Tuning ────────────────────────────────────────────────────────────────

    [Header("Catch")]
    [Tooltip("Maximum distance at which a projectile can be caught. Applied uniformly in all directions — no angle restriction.")]
    [SerializeField] private float catchRadius = 6f;

    [Header("Launch")]
    [Tooltip("Speed applied to the player on redirect confirm.")]
    [SerializeField] private float launchSpeed = 26f;

    /// <summary>
    /// The extra speed scales with the upward part of the aim: straight up adds the full 8, a 45°
    /// aim adds about 5.7, and level or downward aims add nothing.
    /// </summary>
    [Tooltip("Extra upward velocity added when the launch direction has an upward component. Compensates for the gravity asymmetry — without this, upward launches feel noticeably weaker than horizontal ones because gravity immediately decelerates the Y component while the X component is unaffected. Tune to taste.")]
    [SerializeField] private float upwardGravityCompensation = 8f;

    [Tooltip("How long Movement.HandleHorizontalMovement is suppressed after launch, preventing it from immediately decelerating the redirect velocity. Too short = launch gets killed; too long = sluggish return of player control.")]
    [SerializeField] private float launchControlDuration = 0.35f;

    [Tooltip("Speed applied to the redirected projectile.")]
    [SerializeField] private float redirectedProjectileSpeed = 12f;

    [Header("Slow Motion")]
    [Tooltip("Time scale while aiming. Characters and projectile are stopped independently.")]
    [SerializeField] private float slowMotionScale = 0.05f;

    [Header("Unlock")]
    [Tooltip("When true, this component starts disabled and must be enabled by an AbilityUnlockStone.")]
    [SerializeField] private bool startLocked;

    [Header("References")]
    [Tooltip("Assign CharacterSwitchManager to freeze both characters and disable Tab.")]
    [SerializeField] private CharacterSwitchManager switchManager;

    [Tooltip("The physical camera used to convert mouse position to world space. In split-screen, assign the camera that renders THIS character's half of the screen. If left empty the ability auto-detects the camera whose viewport covers the mouse.")]
    [SerializeField] private Camera aimCamera;

    [Header("Direction Arrow")]
    [Tooltip("Length of the arrow shaft in world units.")]
    [SerializeField] private float arrowLength = 1.8f;
    [Tooltip("Size of the arrowhead chevron.")]
    [SerializeField] private float arrowHeadSize = 0.4f;
    [Tooltip("Width of the solid arrow core.")]
    [SerializeField] private float arrowLineWidth = 0.05f;
    [Tooltip("Emissive colour of the arrow. Values > 1 glow through Bloom.")]
    [SerializeField] private Color arrowColor = new Color(2f, 1.8f, 0.1f, 1f);

    // ── Runtime state ─────────────────────────────────────────────────────────

    private Rigidbody _rb;
    private Movement _movement;
    private DiggingAbility _digging;
    private LumoAnimator _lumoAnimator;
    private FacingDirectionRotator _facingRotator;

    /// <summary>
    /// Shared by every RedirectAbility instance; this class never adds to it, it only reads it and
    /// removes null or destroyed entries while searching.
    /// </summary>
    public static readonly List<IRedirectTarget> ActiveTargets = new List<IRedirectTarget>();

    public float CatchRadius => catchRadius;
    /// <summary>
    /// Returns the same value as CatchRadius.
    /// </summary>
    public float MaxCatchDistance => catchRadius;
    /// <summary>
    /// Raised only when a confirm reaches a live target, never on cancel or when the target
    /// vanished before release.
    /// </summary>
    public event Action OnRedirectConfirmed;

    private bool _isFrozen;
    /// <summary>
    /// Kept between redirects, so a new aim starts from the last chosen direction until the mouse
    /// supplies a new one.
    /// </summary>
    private Vector2 _chosenDir = Vector2.right;
    private IRedirectTarget _lockedTarget;

    private LineRenderer _shaftCore, _shaftGlow, _headCore, _headGlow;
    private Material _solidMat, _glowMat;
    /// <summary>
    /// Property ids are looked up once and shared, so the per-frame colour changes avoid string
    /// lookups.
    /// </summary>
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int SurfaceId   = Shader.PropertyToID("_Surface");

    // ── Unity lifecycle ───────────────────────────────────────────────────────

    void Awake()
    {
        _rb             = GetComponent<Rigidbody>();
        _movement       = GetComponent<Movement>();
        _digging        = GetComponent<DiggingAbility>();
        _lumoAnimator   = GetComponent<LumoAnimator>();
        _facingRotator  = GetComponent<FacingDirectionRotator>();
        // The arrow is built even when the ability starts locked, so it already exists whenever
        // the component is enabled later; it starts hidden.
        BuildArrow();

        // Disabling here stops Update until something sets enabled again; references and arrow are
        // already set up by this point.
        if (startLocked) enabled = false;
    }

    void OnDisable()
    {
        // Disabled or destroyed while aiming: time, the characters and switching are given back.
        if (_isFrozen) CancelRedirect();
    }

    void OnDestroy()
    {
        // The arrow materials were made at runtime, so they are released with the ability.
        Destroy(_solidMat);
        Destroy(_glowMat);
    }

    void Update()
    {
        // Without a mouse device the whole frame is skipped, including the frozen-state checks.
        if (Mouse.current == null) return;

        // Uses isPressed rather than a press event, so holding the button before any target is in
        // range catches one as soon as it comes within catchRadius.
        if (Mouse.current.rightButton.isPressed && !_isFrozen)
            TryStartRedirect();

        if (_isFrozen)
        {
            // Auto-cancel if the locked target is gone or was destroyed externally (circle, gate, etc.)
            if (_lockedTarget == null ||
                (_lockedTarget is UnityEngine.Object lockedObject && lockedObject == null))
            {
                CancelRedirect();
                return;
            }

            // Aim and arrow are refreshed before the release check, so the confirmed direction is
            // the one under the mouse on the release frame.
            UpdateChosenDirection();
            UpdateArrowVisual();
        }

        if (Mouse.current.rightButton.wasReleasedThisFrame && _isFrozen)
            ConfirmRedirect();
    }

    // ── Freeze / confirm ──────────────────────────────────────────────────────

    void TryStartRedirect()
    {
        IRedirectTarget target = FindNearestCatchableTarget();
        if (target == null) return;

        _lockedTarget = target;
        // The target's own physics are frozen separately from the time scale change below.
        _lockedTarget.FreezePhysics();
        _movement?.CancelDash();
        _digging?.ForceExitBurrow();

        // With the default 0.05, scaled time runs at one twentieth of normal speed; the arrow
        // animation reads unscaled time and keeps its normal pace.
        Time.timeScale = slowMotionScale;
        _isFrozen      = true;

        GameAudioManager.Instance?.Play(GameAudioManager.Instance.redirectActivate, transform.position);

        // Switching stays locked and both characters stay frozen until a confirm or cancel
        // releases them.
        switchManager?.SetSwitchingEnabled(false);
        switchManager?.SetCharactersFrozen(true);

        // Aim and arrow are set before the arrow is shown, so it never appears for a frame
        // pointing along a stale direction.
        UpdateChosenDirection();
        UpdateArrowVisual();
        SetArrowVisible(true);
    }

    void ConfirmRedirect()
    {
        // Time and switching are restored first, whether or not the target is still alive.
        SetArrowVisible(false);

        Time.timeScale = 1f;
        _isFrozen      = false;

        switchManager?.SetCharactersFrozen(false);
        switchManager?.SetSwitchingEnabled(true);

        // A target that is a Unity object compares equal to null once destroyed, even though the
        // interface reference itself is not null, so both tests are needed.
        if (_lockedTarget != null &&
            !(_lockedTarget is UnityEngine.Object targetObject && targetObject == null))
        {
            // The target travels opposite to the player's launch: aiming right sends the player
            // right and the target left.
            _lockedTarget.Redirect(-_chosenDir, redirectedProjectileSpeed);
            _lockedTarget = null;

            OnRedirectConfirmed?.Invoke();
        }
        else _lockedTarget = null;

        // This and the launch below run even when the target vanished before release.
        _movement?.SetLaunchImpulse(launchControlDuration);

        // Gravity-asymmetry fix: compensate the Y component independently.
        // Only applied when launching upward — downward launches don't suffer the same problem
        // because gravity and the launch Y velocity are already aligned.
        float compensatedY = _chosenDir.y * launchSpeed + upwardGravityCompensation * Mathf.Max(0f, _chosenDir.y);

        // Add the spin pivot offset and vertical lift of the double jump
        // animation onto the launch.
        if (_lumoAnimator != null)
            compensatedY += _lumoAnimator.SpinPivotOffset.y + _lumoAnimator.SpinVerticalLift;

        // Example with defaults and aim (0.6, 0.8): x = 15.6 and y = 20.8 + 6.4 = 27.2 before the
        // animator offsets; aim (0.6, -0.8) gives y = -20.8 with no compensation. Z velocity is
        // set to zero.
        _rb.linearVelocity = new Vector3(_chosenDir.x * launchSpeed, compensatedY, 0f);

        // Set facing to the launch direction right now and snap the facing
        // rotator to it, re-enabling it before the spin starts.
        int launchFacing = _chosenDir.x >= 0f ? 1 : -1;
        // A purely vertical aim (x = 0) counts as facing right.
        if (_movement != null) _movement.facingDirection = launchFacing;
        _facingRotator?.UnsuppressAndSnap(launchFacing);

        _lumoAnimator?.TriggerDoubleJumpAnimation();
    }

    void CancelRedirect()
    {
        // Restores time and switching like a confirm, but launches nothing and leaves the target
        // unredirected; the lock is simply dropped.
        SetArrowVisible(false);

        Time.timeScale = 1f;
        _isFrozen      = false;
        _lockedTarget  = null;
        switchManager?.SetCharactersFrozen(false);
        switchManager?.SetSwitchingEnabled(true);
    }

    // ── Direction aiming ──────────────────────────────────────────────────────

    void UpdateChosenDirection()
    {
        if (_lockedTarget == null) return;

        Camera cam = GetAimCamera();
        if (cam == null) return;

        Ray ray = cam.ScreenPointToRay(Mouse.current.position.ReadValue());

        // A ray nearly parallel to the z = 0 plane never meets it, so the previous direction is
        // kept instead of dividing by almost zero.
        if (Mathf.Abs(ray.direction.z) < 0.0001f) return;

        // Distance along the ray to the z = 0 plane: a camera at z = -10 looking along +z gives
        // rayDist 10 and a hit point with z = 0.
        float   rayDist  = -ray.origin.z / ray.direction.z;
        Vector3 hitPoint = ray.origin + ray.direction * rayDist;

        // Aim is measured from the target, not the player; a mouse within 0.1 units of it (squared
        // 0.01) leaves the direction unchanged so it cannot flip erratically.
        Vector2 aim = (Vector2)hitPoint - (Vector2)_lockedTarget.Position;
        if (aim.sqrMagnitude > 0.01f)
            _chosenDir = aim.normalized;
    }

    // Returns the assigned camera, or auto-detects the one covering the mouse cursor.
    Camera GetAimCamera()
    {
        if (aimCamera != null) return aimCamera;

        // Normalise mouse position to 0..1 viewport space.
        Vector2 mousePixel = Mouse.current.position.ReadValue();
        Vector2 viewportPos = new Vector2(mousePixel.x / Screen.width, mousePixel.y / Screen.height);

        Camera best     = null;
        float  bestArea = float.MaxValue;

        foreach (Camera cam in Camera.allCameras)
        {
            Rect vp = cam.rect;
            // The smallest viewport containing the cursor wins, so in split screen a half-screen
            // camera (area 0.5) beats a full-screen one (area 1).
            if (vp.Contains(viewportPos))
            {
                float area = vp.width * vp.height;
                if (area < bestArea) { bestArea = area; best = cam; }
            }
        }

        // If no viewport contains the cursor, Camera.main is used, which is null when no camera is
        // tagged main.
        return best != null ? best : Camera.main;
    }

    // ── Projectile queries ────────────────────────────────────────────────────

    IRedirectTarget FindNearestCatchableTarget()
    {
        IRedirectTarget best = null;
        // Starting at catchRadius with a strict less-than means a target exactly at the radius is
        // not caught; distance is full 3D from this transform.
        float bestDist = catchRadius;

        // Walks backwards so RemoveAt does not shift entries that are still to be visited.
        for (int i = ActiveTargets.Count - 1; i >= 0; i--)
        {
            var t = ActiveTargets[i];
            if (t == null || (t is UnityEngine.Object targetObject && targetObject == null))
            {
                ActiveTargets.RemoveAt(i);
                continue;
            }

            if (!t.IsCatchable) continue;

            float dist = Vector3.Distance(transform.position, t.Position);
            // On equal distances the entry met first, the one with the higher index, is kept.
            if (dist < bestDist)
            {
                bestDist = dist;
                best     = t;
            }
        }

        return best;
    }

    // ── Direction arrow (procedural, URP Unlit) ───────────────────────────────

    void BuildArrow()
    {
        // Core renderers get sorting order 16 and glow renderers 15; shafts use two points and
        // heads three (wing, tip, wing). The widths given here are replaced each frame while
        // aiming.
        _solidMat = CreateOpaqueMaterial(arrowColor);
        _shaftCore = MakeLineRenderer("Arrow_ShaftCore", 2, _solidMat, arrowLineWidth,        sortOrder: 16);
        _headCore  = MakeLineRenderer("Arrow_HeadCore",  3, _solidMat, arrowLineWidth,        sortOrder: 16);

        _glowMat   = CreateAdditiveMaterial(arrowColor);
        _shaftGlow = MakeLineRenderer("Arrow_ShaftGlow", 2, _glowMat, arrowLineWidth * 4f,    sortOrder: 15);
        _headGlow  = MakeLineRenderer("Arrow_HeadGlow",  3, _glowMat, arrowLineWidth * 3f,    sortOrder: 15);

        SetArrowVisible(false);
    }

    Material CreateOpaqueMaterial(Color color)
    {
        // Surface 0 selects the opaque mode of the URP Unlit shader.
        var mat = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
        mat.SetFloat(SurfaceId, 0f);
        mat.SetColor(BaseColorId, color);
        return mat;
    }

    Material CreateAdditiveMaterial(Color color)
    {
        var mat = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit"));
        mat.SetFloat("_Surface",  1f);
        // One/One blending adds the glow colour onto what lies behind it; depth writes are off,
        // and queue 3001 places it just after the default transparent queue of 3000.
        mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
        mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
        mat.SetFloat("_ZWrite",   0f);
        mat.SetColor(BaseColorId, color);
        mat.renderQueue = 3001;
        return mat;
    }

    LineRenderer MakeLineRenderer(string goName, int posCount, Material mat, float width, int sortOrder)
    {
        var go = new GameObject(goName);
        // Parented without keeping world position, but the renderer uses world space, so the
        // points set later are world coordinates wherever the player is.
        go.transform.SetParent(transform, false);
        var lr = go.AddComponent<LineRenderer>();
        lr.positionCount     = posCount;
        lr.startWidth        = width;
        lr.endWidth          = width;
        lr.useWorldSpace     = true;
        lr.loop              = false;
        lr.sortingOrder      = sortOrder;
        lr.material          = mat;
        return lr;
    }

    void UpdateArrowVisual()
    {
        if (_lockedTarget == null) return;

        // Unscaled time keeps the pulses at full speed while the time scale is slowed.
        float t = Time.unscaledTime;

        // Core: higher frequency, shallower pulse.
        float corePulse = 0.75f + 0.25f * Mathf.Sin(t * 7.5f);
        // Glow: lower frequency, deeper pulse.
        float glowPulse = 0.45f + 0.55f * Mathf.Sin(t * 3.0f);

        // The arrow starts at the target, not the player.
        Vector3 origin = _lockedTarget.Position;
        Vector3 dir    = new Vector3(_chosenDir.x, _chosenDir.y, 0f);
        Vector3 tip    = origin + dir * arrowLength;

        // perp is dir turned 90° counter-clockwise in the XY plane; each wing sits 0.55 of the
        // head length to one side of a point headLen back from the tip.
        Vector3 perp    = new Vector3(-dir.y, dir.x, 0f);
        // With arrowHeadSize 0.4 the head length wobbles between 0.352 and 0.4.
        float   headLen = arrowHeadSize * (0.88f + 0.12f * Mathf.Sin(t * 5.0f));
        Vector3 headBase = tip - dir * headLen;
        Vector3 wing0   = headBase + perp * headLen * 0.55f;
        Vector3 wing1   = headBase - perp * headLen * 0.55f;

        // Core (solid, on top) — thinner, brighter
        _shaftCore.startWidth = arrowLineWidth * corePulse;
        // corePulse runs from 0.5 to 1.0, so with the default width 0.05 the core starts between
        // 0.025 and 0.05 wide and tapers to 55% of that at the tip.
        _shaftCore.endWidth   = arrowLineWidth * corePulse * 0.55f;
        _shaftCore.SetPosition(0, origin);
        _shaftCore.SetPosition(1, tip);

        // Glow halo (behind, additive) — wider, softer, swells at a different rate
        _shaftGlow.startWidth = arrowLineWidth * 4.5f * glowPulse;
        _shaftGlow.endWidth   = arrowLineWidth * 2.0f * glowPulse;
        _shaftGlow.SetPosition(0, origin);
        _shaftGlow.SetPosition(1, tip);

        // Head core
        _headCore.startWidth = _headCore.endWidth = arrowLineWidth * corePulse;
        _headCore.SetPosition(0, wing0);
        _headCore.SetPosition(1, tip);
        _headCore.SetPosition(2, wing1);

        // Head glow
        _headGlow.startWidth = _headGlow.endWidth = arrowLineWidth * 3.5f * glowPulse;
        _headGlow.SetPosition(0, wing0);
        _headGlow.SetPosition(1, tip);
        _headGlow.SetPosition(2, wing1);

        // Colours are set on the shared materials, so every renderer using a material pulses
        // together; HDR values above 1 dim and brighten with the pulse.
        _solidMat.SetColor(BaseColorId, arrowColor * corePulse);
        _glowMat.SetColor(BaseColorId, arrowColor * glowPulse * 0.5f);
    }

    void SetArrowVisible(bool visible)
    {
        // Each renderer is null-checked, so missing renderers are skipped rather than throwing.
        if (_shaftCore != null) _shaftCore.enabled = visible;
        if (_shaftGlow != null) _shaftGlow.enabled = visible;
        if (_headCore  != null) _headCore.enabled  = visible;
        if (_headGlow  != null) _headGlow.enabled  = visible;
    }

    void OnDrawGizmosSelected()
    {
        // Shows catchRadius around the player in the editor while the object is selected.
        Gizmos.color = Color.cyan;
        Gizmos.DrawWireSphere(transform.position, catchRadius);
    }
}
