using System.Collections;
using UnityEngine;

/// <summary>
/// A tree that topples about its pivot when the sand starts to flow.
///
/// LeverInteractable calls TriggerFall once the sand fall has visibly begun. The tree then turns
/// about the pivot's position by fallAngle around fallAxis, slowly at first and faster as it goes,
/// like a trunk tipping under its own weight, and plays the tree-fall sound as it goes and the
/// impact sound as it lands. It falls only once.
/// </summary>
public class PivotTreeFall : MonoBehaviour
{
    [Header("Pivot")]
    [Tooltip("The point the tree turns about (usually the base of the trunk). This transform when left empty.")]
    [SerializeField] private Transform pivot;
    [Tooltip("World-space axis the tree turns around. (0, 0, -1) topples it toward +X.")]
    [SerializeField] private Vector3 fallAxis = new Vector3(0f, 0f, -1f);

    [Header("Fall")]
    [Tooltip("Degrees the tree turns from upright to lying down.")]
    [SerializeField] private float fallAngle = 85f;
    [Tooltip("Seconds from the start of the fall to the impact.")]
    [SerializeField] private float fallDuration = 1.6f;

    private bool _fallen;

    // ── Public API ────────────────────────────────────────────────────────────

    /// <summary>Starts the tree's fall; later calls do nothing.</summary>
    public void TriggerFall()
    {
        if (_fallen) return;
        _fallen = true;
        StartCoroutine(FallRoutine());
    }

    // ── Fall ──────────────────────────────────────────────────────────────────

    private IEnumerator FallRoutine()
    {
        GameAudioManager.Instance?.Play(GameAudioManager.Instance.treeFall, transform.position);

        Vector3    pivotPoint    = pivot != null ? pivot.position : transform.position;
        Vector3    startPosition = transform.position;
        Quaternion startRotation = transform.rotation;
        Vector3    axis          = fallAxis.normalized;

        float elapsed = 0f;
        while (elapsed < fallDuration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / fallDuration);
            // Eased in (t²), so the trunk tips slowly and then gathers speed to the ground.
            ApplyAngle(fallAngle * t * t, pivotPoint, startPosition, startRotation, axis);
            yield return null;
        }

        // The last frame can stop short of the full angle; a duration of zero lands at once.
        ApplyAngle(fallAngle, pivotPoint, startPosition, startRotation, axis);

        GameAudioManager.Instance?.Play(GameAudioManager.Instance.treeFallImpact, transform.position);
    }

    /// <summary>Places the tree turned by <paramref name="angle"/> degrees about the pivot point.</summary>
    private void ApplyAngle(float angle, Vector3 pivotPoint, Vector3 startPosition, Quaternion startRotation, Vector3 axis)
    {
        Quaternion turn = Quaternion.AngleAxis(angle, axis);
        transform.SetPositionAndRotation(pivotPoint + turn * (startPosition - pivotPoint), turn * startRotation);
    }
}
