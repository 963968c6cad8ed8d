using UnityEngine;

/// <summary>
/// Drives Trail Time and the start width of the character's
/// TrailRenderer based on whether the character is on the ground,
/// airborne, or dashing. Attach to the character root GameObject.
/// </summary>
[RequireComponent(typeof(Movement))]
public class CharacterTrail : MonoBehaviour
{
    [Header("References")]
    [Tooltip("The TrailRenderer to drive. Should be on a child of this GameObject.")]
    [SerializeField] private TrailRenderer trail;

    [Header("Trail Time (seconds of history kept)")]
    [Tooltip("Trail time while on the ground.")]
    [SerializeField] private float groundTrailTime = 0.08f;
    [Tooltip("Trail time while airborne — lengthens to follow the arc.")]
    [SerializeField] private float airTrailTime    = 0.45f;
    [Tooltip("Trail time during a dash — very long for the speed blur effect.")]
    [SerializeField] private float dashTrailTime   = 0.9f;
    [Tooltip("How fast trail time transitions between states. Higher = snappier.")]
    [SerializeField] private float trailTimeLerpRate = 6f;

    [Header("Trail Width Multiplier")]
    [Tooltip("Width scale while on the ground.")]
    [SerializeField] private float groundWidthScale = 0.4f;
    [Tooltip("Width scale while airborne.")]
    [SerializeField] private float airWidthScale    = 0.75f;
    [Tooltip("Width scale during a dash.")]
    [SerializeField] private float dashWidthScale   = 1.4f;
    [Tooltip("How fast width transitions between states.")]
    [SerializeField] private float widthLerpRate    = 8f;

    [Header("Floatiness")]
    [Tooltip("Seconds after leaving the ground before the trail begins elongating. Gives a small gap so tiny hops don't trigger the full air trail.")]
    [SerializeField] private float airTrailDelay = 0.06f;

    private Movement _movement;
    private GravityShiftAbility _gravityShift;
    private float _currentTrailTime;
    private float _currentWidthScale;
    private float _airborneTimer;
    private float _baseStartWidth;    // captured from editor at runtime
    private bool  _wasClinging;       // tracks cling state for one‑shot clear

    private void Awake()
    {
        _movement    = GetComponent<Movement>();
        // Optional. Without a GravityShiftAbility on this object or a parent, clinging is never
        // detected.
        _gravityShift = GetComponent<GravityShiftAbility>();
        if (_gravityShift == null)
            _gravityShift = GetComponentInParent<GravityShiftAbility>();

        if (trail == null)
            trail = GetComponentInChildren<TrailRenderer>();

        if (trail != null)
        {
            _currentTrailTime  = groundTrailTime;
            _currentWidthScale = groundWidthScale;
            // The Inspector startWidth is read once as the base. Every later width is this value
            // times the current scale.
            _baseStartWidth    = trail.startWidth;
            trail.time         = _currentTrailTime;
            trail.startWidth   = _baseStartWidth * _currentWidthScale;
        }
    }

    private void Update()
    {
        if (trail == null || _movement == null) return;

        // ---- wall-cling: stop trail and clear artifact ----
        bool isClinging = _gravityShift != null && _gravityShift.IsClinging;
        // Clear runs only on the frame clinging begins. Emitting then stays off for the rest of
        // the cling.
        if (isClinging && !_wasClinging)
        {
            // Just started clinging — kill the trail and wipe the leftover line
            trail.Clear();
            trail.emitting = false;
        }
        _wasClinging = isClinging;

        if (isClinging)
        {
            // Resetting the timer means leaving a wall waits the full airTrailDelay again. Trail
            // time and width stay frozen at their pre-cling values until the cling ends.
            _airborneTimer = 0f;
            return;                     // skip all other logic while clinging
        }

        // Set every frame so emission resumes on the first frame after a cling.
        trail.emitting = true;

        bool isDashing  = _movement.IsDashing;
        bool isGrounded = _movement.isGrounded;

        // ---- floatiness: track how long we've been airborne ----
        if (!isGrounded)
            _airborneTimer += Time.deltaTime;
        else
            _airborneTimer = 0f;

        // The air trail only kicks in after airTrailDelay seconds off the ground.
        bool useAirTime = !isGrounded && _airborneTimer >= airTrailDelay;

        // ---- pick target values ----
        float targetTrailTime, targetWidthScale;

        // Dashing takes priority over the airborne and grounded states.
        if (isDashing)
        {
            targetTrailTime  = dashTrailTime;
            targetWidthScale = dashWidthScale;
        }
        else if (useAirTime)
        {
            targetTrailTime  = airTrailTime;
            targetWidthScale = airWidthScale;
        }
        else
        {
            targetTrailTime  = groundTrailTime;
            targetWidthScale = groundWidthScale;
        }

        float dt = Time.deltaTime;
        // Lerp with rate × dt closes a fixed share of the remaining gap each frame. At 60 fps and
        // rate 6 that share is 10%. If rate × dt reaches 1, the value snaps to the target.
        _currentTrailTime  = Mathf.Lerp(_currentTrailTime,  targetTrailTime,  trailTimeLerpRate * dt);
        _currentWidthScale = Mathf.Lerp(_currentWidthScale, targetWidthScale, widthLerpRate    * dt);

        // TrailRenderer.time — how many seconds of history to keep
        trail.time = _currentTrailTime;

        // TrailRenderer.startWidth — scaled from the width captured at startup
        trail.startWidth = _baseStartWidth * _currentWidthScale;
    }
}
