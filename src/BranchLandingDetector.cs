using UnityEngine;

// Attach to every element the player can stand on (branches, ground platforms, etc.).
// Detects the actual moment of collision and sets dip proportional to landing impact:
//   - Heavier landing  -> more dip
//   - Different speed per character changes the outcome automatically
//   - Releasing sets the log bouncing proportional to take-off force
[RequireComponent(typeof(Rigidbody))]
public class BranchLandingDetector : MonoBehaviour
{
    void OnCollisionEnter(Collision col)
    {
        SpringLog log = FindSpringLog(col.collider);
        if (log == null) return;
        // relativeVelocity is the velocity of the other body relative to this one.
        // Positive Y = this body is falling onto it (normal platform landing).
        float impact = Mathf.Max(0f, col.relativeVelocity.y);
        log.Dip(impact);
    }

    void OnCollisionExit(Collision col)
    {
        SpringLog log = FindSpringLog(col.collider);
        if (log == null) return;
        // relativeVelocity.y is negative when this body is moving upward (jumping off).
        float takeoffForce = -col.relativeVelocity.y;
        log.Release(takeoffForce);
    }

    // SpringLog lives on the pivot; colliders may be on ledges nested 1-2 levels below.
    static SpringLog FindSpringLog(Collider col)
    {
        SpringLog log = col.GetComponent<SpringLog>();
        if (log != null) return log;

        // Walk up the hierarchy (covers SE_LogPlatform_Broken > ScalerWrapper > Pivot).
        Transform t = col.transform.parent;
        while (t != null)
        {
            log = t.GetComponent<SpringLog>();
            if (log != null) return log;
            t = t.parent;
        }

        // This is the last resort, for a SpringLog placed below the collider. The search includes
        // inactive children.
        return col.GetComponentInChildren<SpringLog>(true);
    }
}
