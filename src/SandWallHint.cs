/*
 * Shows a pulsing downward chevron when an allowed Player-tagged character comes near, tinted for
 * whichever allowed character is nearest. Awake builds two LineRenderer arms that share one
 * runtime material and hides them. Start, and every Update while either character is missing,
 * looks the characters up by tag and name. Each frame Update takes the nearest allowed character's
 * distance, derives a target alpha (zero while that character is digging), eases the current alpha
 * toward it, and then either hides the arms or redraws them through DrawChevron.
 */
using UnityEngine;

/// <summary>
/// A visual pointer that appears above a soft wall when a character is nearby,
/// communicating that the player needs to dig through it.
///
/// Simple geometry (a downward chevron) drawn in a saturated colour chosen per
/// character. The hint fades in smoothly as a character approaches and fades out
/// when they move away or start burrowing.
///
/// USAGE:
///   Attach to any empty GameObject positioned near a soft wall. The hint finds the
///   characters (tagged "Player") itself — no other wiring needed.
///
/// The chevron always points DOWN (along -transform.up) and pulses gently.
/// </summary>
public class SandWallHint : MonoBehaviour
{
    // -------------------------------------------------------
    // Inspector
    // -------------------------------------------------------

    [Header("Distances")]
    [Tooltip("Character must be closer than this to trigger the hint.")]
    [SerializeField] private float activationRadius = 3.5f;
    [Tooltip("Hint begins fading at this distance (must be <= activationRadius).")]
    [SerializeField] private float fadeStartRadius = 2.5f;

    [Tooltip("Length of each chevron arm.")]
    [SerializeField] private float armLength = 0.45f;
    [Tooltip("Half-angle of the chevron opening in degrees.")]
    [SerializeField] private float armAngle = 35f;
    [Header("Chevron Shape")]
    [Tooltip("Size of the chevron tip offset from this transform's position.")]
    [SerializeField] private float tipOffset = 0f;
    [Tooltip("Line width of the chevron.")]
    [SerializeField] private float lineWidth = 0.12f;

    [Header("Animation")]
    [Tooltip("Pulse speed in radians/second.")]
    [SerializeField] private float pulseSpeed = 3.5f;
    [Tooltip("±Scale pulse amplitude (0 = none).")]
    [SerializeField] private float pulseAmplitude = 0.15f;
    [Tooltip("How fast the alpha fades in/out (higher = snappier).")]
    [SerializeField] private float fadeSpeed = 8f;

    [Header("Colour")]
    [SerializeField] private Color whiteCharColor = new Color(2f, 1.5f, 0.3f, 1f);
    [SerializeField] private Color blackCharColor = new Color(0.2f, 1f, 2.2f, 1f);

    [Header("Which character triggers this hint")]
    [SerializeField] private CharacterFilter allowedCharacters = CharacterFilter.Both;

    public enum CharacterFilter { Both, WhiteOnly, BlackOnly }

    // -------------------------------------------------------
    // Private state
    // -------------------------------------------------------

    private LineRenderer _armL;
    private LineRenderer _armR;
    private Material _mat;

    private Transform    _charWhite;
    private Transform    _charBlack;
    private DiggingAbility _diggingWhite;
    private DiggingAbility _diggingBlack;

    /// <summary>
    /// Smoothed opacity, eased toward the target each frame; it also decides whether the arms are
    /// drawn at all.
    /// </summary>
    private float _alpha;
    private float _pulsePhase;

    /// <summary>
    /// Absolute world Z given to every chevron point, independent of this object's own Z.
    /// </summary>
    private const float HintZ = -0.5f;

    // -------------------------------------------------------
    // Unity lifecycle
    // -------------------------------------------------------

    private void Awake()
    {
        BuildRenderers();
        SetVisible(false);
    }

    private void Start()
    {
        FindCharacters();
    }

    private void OnDestroy()
    {
        // The shared arm material was created at runtime in BuildRenderers.
        Destroy(_mat);
    }

    private void Update()
    {
        // Retries the tag search every frame until both characters are cached, so characters that
        // appear after Start are still picked up.
        if (_charWhite == null || _charBlack == null) FindCharacters();

        float dist = NearestRelevantDist(out bool burrowing);

        float targetAlpha;
        if (burrowing)
            targetAlpha = 0f;
        else if (dist <= activationRadius)
        {
            // InverseLerp runs from activationRadius down to fadeStartRadius and clamps. With the
            // defaults 3.5 and 2.5, a character at 3.0 units gets 0.5, and anything at 2.5 or
            // closer gets 1.
            targetAlpha = Mathf.InverseLerp(activationRadius, fadeStartRadius, dist);
        }
        else
        {
            targetAlpha = 0f;
        }

        // Easing depends on frame rate: at 60 fps with fadeSpeed 8, about 13% of the remaining gap
        // closes per frame. Lerp clamps its factor, so a frame longer than 1/fadeSpeed seconds
        // snaps straight to the target.
        _alpha = Mathf.Lerp(_alpha, targetAlpha, Time.deltaTime * fadeSpeed);
        _pulsePhase += pulseSpeed * Time.deltaTime;

        // Below this threshold the arms are disabled and drawing is skipped, although the pulse
        // phase has already advanced this frame.
        if (_alpha < 0.005f)
        {
            SetVisible(false);
            return;
        }

        // The colour follows the nearer allowed character, using the same tie rule as
        // NearestRelevantDist, so white wins ties.
        bool useWhite = RelevantCharacterIsWhite();
        Color c = useWhite ? whiteCharColor : blackCharColor;
        DrawChevron(c, _alpha);
    }

    /// <summary>
    /// Returns float.MaxValue when no allowed character is known, which lies past activationRadius
    /// and gives zero alpha. The burrowing flag belongs only to the nearer character: white is
    /// tested first, and black replaces it only when strictly closer. Any phase other than Idle
    /// counts as burrowing, and a character without a DiggingAbility never does.
    /// </summary>
    private float NearestRelevantDist(out bool burrowing)
    {
        burrowing = false;
        float dist = float.MaxValue;

        if (AllowsWhite() && _charWhite != null)
        {
            float d = Vector3.Distance(transform.position, _charWhite.position);
            if (d < dist) { dist = d; burrowing = _diggingWhite != null && _diggingWhite.Phase != DiggingAbility.PhaseType.Idle; }
        }
        if (AllowsBlack() && _charBlack != null)
        {
            float d = Vector3.Distance(transform.position, _charBlack.position);
            if (d < dist) { dist = d; burrowing = _diggingBlack != null && _diggingBlack.Phase != DiggingAbility.PhaseType.Idle; }
        }
        return dist;
    }

    /// <summary>
    /// With a single-character filter the answer is fixed by the filter. With Both, a missing white
    /// character picks black and a missing black one picks white before any distances are compared.
    /// </summary>
    private bool RelevantCharacterIsWhite()
    {
        if (!AllowsWhite()) return false;
        if (!AllowsBlack()) return true;
        if (_charWhite == null) return false;
        if (_charBlack == null)  return true;
        float dw = Vector3.Distance(transform.position, _charWhite.position);
        float db = Vector3.Distance(transform.position, _charBlack.position);
        return dw <= db;
    }

    private bool AllowsWhite() => allowedCharacters == CharacterFilter.Both || allowedCharacters == CharacterFilter.WhiteOnly;
    private bool AllowsBlack() => allowedCharacters == CharacterFilter.Both || allowedCharacters == CharacterFilter.BlackOnly;

    // -------------------------------------------------------
    // Drawing
    // -------------------------------------------------------

    private void DrawChevron(Color color, float alpha)
    {
        // The pulse scales arm length and tip offset together, so with amplitude 0.15 the default
        // 0.45 arms swing between about 0.38 and 0.52 units.
        float pulse    = 1f + pulseAmplitude * Mathf.Sin(_pulsePhase);
        float arm      = armLength * pulse;
        float halfRad  = armAngle * Mathf.Deg2Rad;

        // The chevron always points DOWN (-up).
        // Tip sits tipOffset above the transform origin, arms spread at ±halfAngle.
        Vector3 up   = transform.up;
        Vector3 tip  = transform.position + up * (tipOffset * pulse);
        tip.z        = HintZ;

        // Each arm rotates the up direction by ±halfAngle around Z, so the arms rise from the tip
        Vector3 armLDir = RotateAroundZ(up,  halfRad) * arm;
        Vector3 armRDir = RotateAroundZ(up, -halfRad) * arm;

        Vector3 armLEnd = tip + armLDir; armLEnd.z = HintZ;
        Vector3 armREnd = tip + armRDir; armREnd.z = HintZ;

        _armL.SetPosition(0, tip);
        _armL.SetPosition(1, armLEnd);

        _armR.SetPosition(0, tip);
        _armR.SetPosition(1, armREnd);

        Color col = color;
        col.a = Mathf.Clamp01(alpha);
        _mat.color = col;

        SetVisible(true);
    }

    /// <summary>
    /// This is a standard counter-clockwise 2D rotation by rad radians. The input Z is dropped and
    /// the result's Z is 0, so callers reset Z afterwards.
    /// </summary>
    private static Vector3 RotateAroundZ(Vector3 v, float rad)
    {
        float cos = Mathf.Cos(rad);
        float sin = Mathf.Sin(rad);
        return new Vector3(v.x * cos - v.y * sin, v.x * sin + v.y * cos, 0f);
    }

    private void SetVisible(bool v)
    {
        if (_armL) _armL.enabled = v;
        if (_armR) _armR.enabled = v;
    }

    // -------------------------------------------------------
    // Renderer construction
    // -------------------------------------------------------

    private void BuildRenderers()
    {
        Shader shader = Shader.Find("Custom/IndicatorOverlay");
        if (shader == null) shader = Shader.Find("Sprites/Default");

        // Both arms share this one material, so a single colour write recolours both. The overlay
        // queue draws it after transparent geometry.
        _mat = new Material(shader) { renderQueue = (int)UnityEngine.Rendering.RenderQueue.Overlay };

        _armL = MakeSegment("HintArmL");
        _armR = MakeSegment("HintArmR");
    }

    /// <summary>
    /// Creates a child GameObject holding a two-point LineRenderer. World-space positions let
    /// DrawChevron write world coordinates directly, and 32767 is the largest sorting order value,
    /// placing the arms above lower-ordered renderers in their sorting layer.
    /// </summary>
    private LineRenderer MakeSegment(string goName)
    {
        var go = new GameObject(goName);
        go.transform.SetParent(transform, false);
        var lr = go.AddComponent<LineRenderer>();
        lr.useWorldSpace        = true;
        lr.positionCount        = 2;
        lr.startWidth           = lineWidth;
        lr.endWidth             = lineWidth;
        lr.sharedMaterial       = _mat;
        lr.shadowCastingMode    = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows       = false;
        lr.sortingOrder         = 32767;
        return lr;
    }

    // -------------------------------------------------------
    // Character finder
    // -------------------------------------------------------

    private void FindCharacters()
    {
        // Every Player-tagged object is classified by name: one containing "white" in any case, or
        // the digit 1 (e.g. "Player1"), becomes white, and any other becomes black. When several
        // objects fall on one side, the last one found wins, and its DiggingAbility may be null.
        var all = GameObject.FindGameObjectsWithTag("Player");
        foreach (var go in all)
        {
            var digging = go.GetComponent<DiggingAbility>();
            bool isWhite = go.name.Contains("white", System.StringComparison.OrdinalIgnoreCase)
                        || go.name.Contains("1");
            if (isWhite) { _charWhite = go.transform; _diggingWhite = digging; }
            else         { _charBlack = go.transform; _diggingBlack = digging; }
        }
    }

    // -------------------------------------------------------
    // Gizmos
    // -------------------------------------------------------

    private void OnDrawGizmosSelected()
    {
        // The faint outer sphere marks activationRadius and the solid inner one marks
        // fadeStartRadius. The line shows transform.up, the direction the chevron arms open
        // toward.
        Gizmos.color = new Color(1f, 0.8f, 0.2f, 0.5f);
        Gizmos.DrawWireSphere(transform.position, activationRadius);

        Gizmos.color = new Color(1f, 0.8f, 0.2f, 1f);
        Gizmos.DrawWireSphere(transform.position, fadeStartRadius);

        Gizmos.DrawLine(transform.position, transform.position + transform.up * 0.8f);
    }
}
