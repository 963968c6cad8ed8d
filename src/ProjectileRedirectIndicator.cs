using UnityEngine;

/// <summary>
/// Added at runtime to every projectile (Projectile.Awake, TurretProjectile.Initialize) and
/// configured from its own defaults. Draws a ring around the shot while a RedirectAbility
/// holds it frozen waiting for the player's aim, so the caught shot stands out from the others;
/// RedirectAbility draws the aim arrow from the shot's position. The ring hides again once the
/// shot moves or has been redirected.
/// </summary>
public class ProjectileRedirectIndicator : MonoBehaviour
{
    [Header("Ring")]
    [Tooltip("Radius of the ring around the held shot in world units.")]
    [SerializeField] private float ringRadius = 0.6f;
    [Tooltip("Line width of the ring.")]
    [SerializeField] private float ringWidth = 0.06f;
    [Tooltip("Number of points on the ring.")]
    [SerializeField] private int ringSegments = 32;
    [Tooltip("Emissive colour of the ring. Values > 1 glow through Bloom. Matches the redirect arrow.")]
    [SerializeField] private Color ringColor = new Color(2f, 1.8f, 0.1f, 1f);

    // Below this speed the shot counts as standing still.
    private const float HeldSpeed = 0.01f;

    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

    private IRedirectTarget _target;
    private LineRenderer _ring;
    private Material _ringMat;
    // A shot counts as held only after it has flown, so one not yet launched shows no ring.
    private bool _hasMoved;

    // ── Unity lifecycle ───────────────────────────────────────────────────────

    void Awake()
    {
        _target = GetComponent<IRedirectTarget>();
        BuildRing();
    }

    void LateUpdate()
    {
        if (_target == null) return;

        float speed = _target.Speed;
        if (speed > HeldSpeed) _hasMoved = true;

        bool held = _hasMoved && _target.IsCatchable && speed <= HeldSpeed;
        _ring.enabled = held;
        if (!held) return;

        // World space keeps the ring flat in the gameplay plane whatever the shot's rotation and
        // scale.
        Vector3 centre = _target.Position;
        for (int i = 0; i < ringSegments; i++)
        {
            float a = i * Mathf.PI * 2f / ringSegments;
            _ring.SetPosition(i, centre + new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * ringRadius);
        }
    }

    void OnDestroy()
    {
        if (_ringMat != null) Destroy(_ringMat);
    }

    // ── Ring ──────────────────────────────────────────────────────────────────

    /// <summary>Builds the hidden ring as a child; LateUpdate places its points while it shows.</summary>
    private void BuildRing()
    {
        var go = new GameObject("RedirectIndicatorRing");
        go.transform.SetParent(transform, false);

        _ringMat = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
        _ringMat.SetColor(BaseColorId, ringColor);

        _ring = go.AddComponent<LineRenderer>();
        _ring.useWorldSpace = true;
        _ring.loop          = true;
        _ring.startWidth    = ringWidth;
        _ring.endWidth      = ringWidth;
        _ring.material      = _ringMat;
        _ring.positionCount = ringSegments;
        _ring.enabled       = false;
    }
}
