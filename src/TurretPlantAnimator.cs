/*
 * Animates a plant turret's visual: it scales, moves and rotates a visual root, swaps sprites,
 * tints the sprite through a property block and drives an optional point light. Awake records the
 * rest scale, position and half-height that every scale change uses to keep the sprite's bottom in
 * place. PlayEmerge and PlayDormant run curve-driven morph coroutines, and emerging sets the
 * active flag that lets Update layer sway, charge lean and recoil onto the transform each frame.
 * PlayCharge returns an enumerator the caller must run to ramp the charge blend. PlayShoot then
 * clears that blend and starts the recoil; the light updates every frame, active or not.
 */
using UnityEngine;

[RequireComponent(typeof(TurretController))]
public class TurretPlantAnimator : MonoBehaviour
{
    [Header("References")]
    [Tooltip("The SpriteRenderer on the visual child GameObject.")]
    [SerializeField] private SpriteRenderer spriteRenderer;

    [Tooltip("Root Transform of the visual. Rotation, scale and position offsets are applied here.")]
    [SerializeField] private Transform visualRoot;

    [Header("Sprites")]
    [Tooltip("Sprite used while dormant / just emerging from the ground. Pick one of the small squashed variants (e.g. PlantJelly_Forest_26).")]
    [SerializeField] private Sprite dormantSprite;

    [Tooltip("Sprite used during idle sway. Pick an upright egg/pod shape (e.g. PlantJelly_Forest_21).")]
    [SerializeField] private Sprite idleSprite;

    [Tooltip("Sprite used during the charge windup — plant arches backward. Pick one of the elongated leaning forms (e.g. PlantJelly_Forest_3).")]
    [SerializeField] private Sprite chargeSprite;

    [Header("Emerge")]
    [Tooltip("Duration of the emerge (morph) animation in seconds.")]
    [SerializeField] private float emergeDuration = 0.7f;

    /// <summary>
    /// Worked point: at curve time 0.25 Y is 0.65, so the sequences compute X as lerp(1,
    /// 1/sqrt(0.65), 0.5) ≈ 1.12; at 0.65 Y is 1.35 and X ≈ 0.93.
    /// </summary>
    [Tooltip("Y-scale over normalised emerge time. Starts at 1 (dormant), squashes down, then bursts upward — like a plant morphing from a squat pod into its tall idle form. X scale is the approximate inverse (squash-stretch conservation).")]
    [SerializeField] private AnimationCurve emergeMorphCurve = new(
        new Keyframe(0.0f, 1.0f, 0f, -2f),
        new Keyframe(0.25f, 0.65f),
        new Keyframe(0.65f, 1.35f),
        new Keyframe(1.0f, 1.0f, -0.8f, 0f));

    [Header("Idle Sway")]
    [Tooltip("Peak rotation in degrees during the idle sway.")]
    [SerializeField] private float swayAngle = 6f;

    [Tooltip("Frequency of the primary sway oscillation in Hz.")]
    [SerializeField] private float swayFrequency = 0.55f;

    [Tooltip("Additional slow micro-sway layered on top (Hz). Creates organic irregularity.")]
    [SerializeField] private float swayFrequency2 = 0.19f;

    [Tooltip("Vertical squash amplitude. Plant shortens slightly at the peak of each sway.")]
    [SerializeField] private float swaySquash = 0.04f;

    [Tooltip("Per-plant phase offset so nearby turrets don't sway in lockstep.")]
    [SerializeField] private float swayPhaseOffset = 0f;

    [Header("Charge")]
    [Tooltip("How far the plant leans in the OPPOSITE direction of fire (degrees) at peak charge.")]
    [SerializeField] private float chargeLeanAngle = 22f;

    [Tooltip("How much the plant stretches vertically while charging (scale multiplier > 1 = stretch).")]
    [SerializeField] private float chargeStretchY = 1.18f;

    [Tooltip("Seconds to spend in the charge windup before the shot fires.")]
    [SerializeField] private float chargeWindupDuration = 0.65f;

    [Tooltip("HDR glow color at peak charge. Should be very bright (intensity > 1).")]
    [SerializeField] private Color chargeGlowColor = new Color(0.3f, 4f, 1.2f, 1f);

    [Tooltip("Base sprite color tint at rest (no glow).")]
    [SerializeField] private Color baseColor = Color.white;

    [Header("Shoot Recoil")]
    [Tooltip("Peak forward lean in degrees at the instant the shot fires.")]
    [SerializeField] private float recoilAngle = 18f;

    [Tooltip("Duration of the entire recoil-and-recover spring in seconds.")]
    [SerializeField] private float recoilDuration = 0.45f;

    /// <summary>
    /// Keyframes rise to 1 at time 0.12, overshoot to -0.15 at 0.5 (a slight lean back past rest)
    /// and return to 0, so a resting blend of 0 gives no lean.
    /// </summary>
    [Tooltip("Curve mapping normalised recoil time to a 0→1 blend. Should hit 1 quickly then decay back to 0 like a spring.")]
    [SerializeField] private AnimationCurve recoilCurve = new(
        new Keyframe(0f, 0f, 0f, 8f),
        new Keyframe(0.12f, 1f),
        new Keyframe(0.5f, -0.15f),
        new Keyframe(1f, 0f));

    [Header("Point Light")]
    [Tooltip("The Point Light child to animate. Leave null to skip light animation.")]
    [SerializeField] private Light pointLight;

    [Tooltip("Baseline light intensity during the idle breathing pulse.")]
    [SerializeField] private float lightBaseIntensity = 1f;

    [Tooltip("Peak amplitude added/subtracted from the base during the idle breath. Set to 0 to disable breathing.")]
    [SerializeField] private float lightBreathAmplitude = 0.35f;

    [Tooltip("Breathing speed in Hz (cycles per second).")]
    [SerializeField] private float lightBreathFrequency = 0.7f;

    [Tooltip("Light intensity at the peak of a full charge windup.")]
    [SerializeField] private float lightChargeIntensity = 8f;

    [Tooltip("How fast (intensity units/sec) the light dims back to breathing after a shot. Higher values = snappier cut.")]
    [SerializeField] private float lightDimSpeed = 20f;

    /// <summary>
    /// Shader property IDs are looked up once and shared by all instances, so SetColor does no
    /// string lookups.
    /// </summary>
    private static readonly int EmissionColorID = Shader.PropertyToID("_EmissionColor");
    private static readonly int ColorID = Shader.PropertyToID("_Color");
    /// <summary>
    /// Stays null when no SpriteRenderer is assigned, which makes SetColor do nothing.
    /// </summary>
    private MaterialPropertyBlock _mpb;

    /// <summary>
    /// Rest values are captured once in Awake, and SetScalePinned multiplies from them rather than
    /// from the current transform.
    /// </summary>
    private Vector3 _restScale;
    private Vector3 _restLocalPos;
    /// <summary>
    /// Left at 0 without a SpriteRenderer, in which case scaling never shifts the position.
    /// </summary>
    private float _restHalfHeight;
    private float _swayTime;
    private float _swayRotation;

    /// <summary>
    /// Runs from 0 to 1 during a charge and is read by both UpdateTransform and UpdateLight.
    /// </summary>
    private float _chargeBlend;
    /// <summary>
    /// Linear recoil progress from 0 to 1, used as the time input to recoilCurve.
    /// </summary>
    private float _recoilBlend;
    /// <summary>
    /// Either +1 or -1 once PlayEmerge runs; before that it is 0, so charge and recoil produce no
    /// lean.
    /// </summary>
    private float _fireAngleSign;
    /// <summary>
    /// Set true only when EmergeSequence finishes and false in PlayDormant; while false, Update
    /// leaves the transform to the coroutines.
    /// </summary>
    private bool _isActive;
    private bool _isCharging;

    // Read by TurretController to know how long to hold fire after enabling the child.
    public float EmergeDuration => emergeDuration;

    // ── Lifecycle ────────────────────────────────────────────────────────────

    private void Awake()
    {
        if (visualRoot == null)
        {
            visualRoot = spriteRenderer != null
                ? spriteRenderer.transform
                : transform;
        }

        // A zero rest scale would make every scale multiply to zero, so a collapsed scale is reset
        // before it is recorded.
        if (visualRoot.localScale.sqrMagnitude < 0.001f)
        {
            visualRoot.localScale = Vector3.one;
        }

        _restScale = visualRoot.localScale;
        _restLocalPos = visualRoot.localPosition;

        // half-height in visualRoot's local units (divides out any parent scale).
        if (spriteRenderer != null)
        {
            // Bounds are in world space; dividing by the parent's Y scale gives the parent-space
            // units that localPosition uses, e.g. 2 world units tall under a parent scale of 2
            // gives 0.5.
            float worldHeight = spriteRenderer.bounds.size.y;
            float parentScaleY = visualRoot.parent != null ? visualRoot.parent.lossyScale.y : 1f;
            // A near-zero or negative parent scale falls back to the raw world half-height.
            _restHalfHeight = parentScaleY > 0.001f ? worldHeight / (2f * parentScaleY) : worldHeight * 0.5f;
        }
        if (spriteRenderer != null)
        {
            _mpb = new MaterialPropertyBlock();
            // Ensure emission keyword is on so baseColor=black renders no halo.
            if (spriteRenderer.sharedMaterial != null)
            {
                // The keyword is set on the shared material, so it affects every renderer using
                // that material.
                spriteRenderer.sharedMaterial.EnableKeyword("_EMISSION");
            }
            // Runs after the property block exists, because SetColor returns early while it is
            // null.
            SetColor(baseColor, emissionBlend: 0f);
        }

        SetSprite(dormantSprite);
        // Starts at rest size with no position offset, matching the dormant sprite.
        SetScalePinned(1f, 1f);

        if (pointLight != null)
        {
            pointLight.intensity = lightBaseIntensity;
        }
    }

    private void Update()
    {
        // The light is updated before the active check, so it keeps breathing while dormant or
        // emerging.
        UpdateLight();
        if (!_isActive) return;

        // Sway time only advances while active, so the sway picks up from the same phase after a
        // dormant period.
        _swayTime += Time.deltaTime;
        UpdateTransform();
    }

    private void OnDestroy()
    {
        // No static state to unregister — each animator owns its own MPB.
    }

    // ── Public API ────────────────────────────────────────────────────────────

    public void PlayEmerge(float fireDirectionX)
    {
        StopAllCoroutines();
        _chargeBlend = 0f;
        _recoilBlend = 0f;
        SetColor(baseColor, emissionBlend: 0f);
        // A direction of exactly 0 counts as facing positive X.
        _fireAngleSign = fireDirectionX >= 0f ? 1f : -1f;
        StartCoroutine(EmergeSequence());
    }

    /// <summary>
    /// SmoothStep eases the ramp, e.g. at 0.1625 s of a 0.65 s windup t is 0.25 and the blend is
    /// 0.156. A windup of 0 or less skips the loop and jumps straight to 1.
    /// </summary>
    public System.Collections.IEnumerator PlayCharge()
    {
        _isCharging = true;
        SetSprite(chargeSprite);
        float elapsed = 0f;
        while (elapsed < chargeWindupDuration)
        {
            elapsed += Time.deltaTime;
            _chargeBlend = Mathf.SmoothStep(0f, 1f, elapsed / chargeWindupDuration);
            Color chargeColor = Color.Lerp(baseColor, chargeGlowColor, _chargeBlend);
            SetColor(chargeColor, emissionBlend: _chargeBlend);
            yield return null;
        }
        // Pins the blend to exactly 1 even if the last frame's step stopped short.
        _chargeBlend = 1f;
    }

    public void PlayShoot()
    {
        _isCharging = false;
        // With the blend back at 0, UpdateLight switches from a direct set to MoveTowards, so the
        // light falls off from its charge intensity instead of cutting out.
        _chargeBlend = 0f;
        SetColor(baseColor, emissionBlend: 0f);
        SetSprite(idleSprite);
        // No coroutines are stopped first, so any earlier recoil coroutine still running also
        // writes _recoilBlend.
        StartCoroutine(RecoilSequence());
    }

    // Called if charge is interrupted (e.g. mid-windup override).
    public void CancelCharge()
    {
        StopCoroutine(nameof(PlayCharge));
        _isCharging = false;
        _chargeBlend = 0f;
        SetColor(baseColor, 0f);
        SetSprite(idleSprite);
    }

    public void PlayDormant()
    {
        StopAllCoroutines();
        // Clearing the flag first stops Update writing the transform, so DormantSequence's scaling
        // is not overwritten.
        _isActive = false;
        _isCharging = false;
        _chargeBlend = 0f;
        _recoilBlend = 0f;
        SetColor(baseColor, emissionBlend: 0f);
        StartCoroutine(DormantSequence());
    }

    // ── Sequences ─────────────────────────────────────────────────────────────

    private System.Collections.IEnumerator EmergeSequence()
    {
        bool spriteSwitched = false;
        float elapsed = 0f;
        while (elapsed < emergeDuration)
        {
            elapsed += Time.deltaTime;
            // Clamped because the last frame can push elapsed past the duration.
            float norm  = Mathf.Clamp01(elapsed / emergeDuration);
            float yMult = emergeMorphCurve.Evaluate(norm);
            // X is the inverse of Y so the plant looks like it condenses as it shoots up.
            float xMult = Mathf.Lerp(1f, 1f / Mathf.Sqrt(Mathf.Max(yMult, 0.2f)), 0.5f);
            SetScalePinned(xMult, yMult);

            // The sprite swaps at 60% progress, just before the curve's 1.35 peak at 0.65, so the
            // stretch hides the change.
            if (!spriteSwitched && norm >= 0.6f)
            {
                SetSprite(idleSprite);
                spriteSwitched = true;
            }
            yield return null;
        }

        // Snaps to rest size in case the final frame sampled the curve short of 1.
        SetScalePinned(1f, 1f);
        if (!spriteSwitched) SetSprite(idleSprite);
        // Only now does Update begin applying sway.
        _isActive = true;
    }

    private System.Collections.IEnumerator RecoilSequence()
    {
        float elapsed = 0f;
        while (elapsed < recoilDuration)
        {
            elapsed += Time.deltaTime;
            _recoilBlend = Mathf.Clamp01(elapsed / recoilDuration);
            yield return null;
        }
        // Reset to 0 so the lean ends at exactly zero on the next UpdateTransform.
        _recoilBlend = 0f;
    }

    private System.Collections.IEnumerator DormantSequence()
    {
        bool spriteSwitched = false;
        float elapsed = 0f;
        while (elapsed < emergeDuration)
        {
            elapsed += Time.deltaTime;
            float norm  = Mathf.Clamp01(elapsed / emergeDuration);
            // Play the emerge curve backward so it retracts cleanly into dormant shape.
            float yMult = emergeMorphCurve.Evaluate(1f - norm);
            float xMult = Mathf.Lerp(1f, 1f / Mathf.Sqrt(Mathf.Max(yMult, 0.2f)), 0.5f);
            SetScalePinned(xMult, yMult);

            if (!spriteSwitched && norm >= 0.4f)
            {
                SetSprite(dormantSprite);
                spriteSwitched = true;
            }
            yield return null;
        }
        // Ends at rest size with the dormant sprite; _isActive stays false until the next emerge.
        SetScalePinned(1f, 1f);
        if (!spriteSwitched) SetSprite(dormantSprite);
    }

    // ── Internal ─────────────────────────────────────────────────────────────

    private void UpdateTransform()
    {
        // Primary sway — smooth sine with a secondary micro-sway to break monotony
        float sinPrimary = Mathf.Sin((_swayTime + swayPhaseOffset) * Mathf.PI * 2f * swayFrequency);
        float sinSecondary = Mathf.Sin((_swayTime + swayPhaseOffset) * Mathf.PI * 2f * swayFrequency2);
        // The weights add to 1, so the sway never exceeds swayAngle; with 6 degrees the peak is
        // reached only when both sines hit 1 together.
        _swayRotation = (sinPrimary * 0.7f + sinSecondary * 0.3f) * swayAngle;

        // Squash-at-peak: shorter Y when sway is at maximum deflection
        float swaySquashMul = 1f - Mathf.Abs(sinPrimary) * swaySquash;

        // Charge lean: opposite to fire direction
        float chargeRotOffset = -_fireAngleSign * chargeLeanAngle * _chargeBlend;

        // Charge stretch — applied multiplicatively with sway squash so they don't fight.
        float chargeStretch = 1f + (chargeStretchY - 1f) * _chargeBlend;

        // Recoil lean: spring forward on fire, using the curve for snap + settle
        float recoilCurveVal = recoilCurve.Evaluate(_recoilBlend);
        // The recoil leans toward the fire direction: up to +18 degrees at the curve's peak and
        // about -2.7 at its -0.15 overshoot.
        float recoilRotOffset = _fireAngleSign * recoilAngle * recoilCurveVal;

        float finalRot = _swayRotation + chargeRotOffset + recoilRotOffset;
        float finalScaleY = swaySquashMul * chargeStretch;

        // Rotation is rebuilt from scratch each frame, not accumulated.
        visualRoot.localRotation = Quaternion.Euler(0f, 0f, finalRot);
        // While active only Y is animated; X always returns to the rest width.
        SetScalePinned(1f, finalScaleY);
    }

    private void SetSprite(Sprite sprite)
    {
        // An unassigned sprite is ignored, so the current sprite stays on screen.
        if (sprite == null || spriteRenderer == null) return;
        spriteRenderer.sprite = sprite;

        // Re-apply normal map whenever sprite changes.
        if (spriteRenderer.TryGetComponent<SpriteNormalMap>(out var normalMap))
        {
            normalMap.Apply();
        }
    }

    private void UpdateLight()
    {
        if (pointLight == null) return;

        // With the defaults this swings between 0.65 and 1.35.
        float breathing = lightBaseIntensity + Mathf.Sin(Time.time * Mathf.PI * 2f * lightBreathFrequency) * lightBreathAmplitude;
        float wanted = Mathf.Lerp(breathing, lightChargeIntensity, _chargeBlend);
        // While any charge is present the light tracks the blend exactly, without smoothing.
        if (_chargeBlend > 0f)
        {
            pointLight.intensity = wanted;
            return;
        }

        // After a shot, falling from 8 to about 1 at 20 units per second takes roughly 0.35
        // seconds.
        pointLight.intensity = Mathf.MoveTowards(pointLight.intensity, wanted, lightDimSpeed * Time.deltaTime);
    }

    /// <summary>
    /// Sets scale while keeping the sprite bottom pivot locked to its idle position.
    /// Without this, scaling moves the pivot and the sprite appears to slide up/down.
    /// </summary>
    private void SetScalePinned(float scaleX, float scaleY)
    {
        visualRoot.localScale = new Vector3(_restScale.x * scaleX, _restScale.y * scaleY, _restScale.z);
        // Offset local pos upward by half of how much the height grew, keeping bottom fixed.
        float heightDelta = _restHalfHeight * (scaleY - 1f);
        visualRoot.localPosition = new Vector3(_restLocalPos.x, _restLocalPos.y + heightDelta, _restLocalPos.z);
    }

    // Uses MaterialPropertyBlock so no material instance is allocated.
    private void SetColor(Color tint, float emissionBlend)
    {
        if (spriteRenderer == null || _mpb == null) return;
        // Reading the renderer's current block first keeps any other properties already set on it.
        spriteRenderer.GetPropertyBlock(_mpb);
        _mpb.SetColor(ColorID, tint);
        // Emission always uses the glow color scaled by the blend, whatever tint is passed, so a
        // blend of 0 writes black.
        _mpb.SetColor(EmissionColorID, chargeGlowColor * emissionBlend);
        spriteRenderer.SetPropertyBlock(_mpb);
    }
}
