using UnityEngine;

/// <summary>
/// One end of a portal pair. A shot (an IRedirectTarget on the touching collider or its parents)
/// that enters this portal's trigger and is not portal-immune is taken in with the portal sound and
/// sent on from the exit portal along its facing at the shot's own speed: a TurretProjectile as a
/// copy that takes the original's settings while the original is removed, any other shot moved
/// there itself. Relaunch makes the shot portal-immune for a moment, so the exit portal does not
/// take it straight back in. Without an exit portal, shots are left alone. Projectiles never count
/// a portal collider as a hit (GetComponentInParent&lt;ProjectilePortal&gt;).
/// The exit's facing is its transform.right, which a Z rotation turns within the XY play plane that
/// Relaunch's 2D direction lies in.
///
/// Setup: add to the portal's root beside its trigger collider; other colliders go on it or its
/// children. Link the other portal as exit, and this one as its exit for a two-way pair.
/// </summary>
public class ProjectilePortal : MonoBehaviour
{
    [Tooltip("The linked portal that shots taken in here come out of. Left empty, shots pass untouched.")]
    [SerializeField] private ProjectilePortal exitPortal;

    // ── Trigger handling ──────────────────────────────────────────────────────

    private void OnTriggerEnter(Collider other)
    {
        if (exitPortal == null) return;
        IRedirectTarget shot = other.GetComponentInParent<IRedirectTarget>();
        if (shot == null || shot.IsPortalImmune) return;

        GameAudioManager.Instance?.Play(GameAudioManager.Instance.projectilePortal, transform.position);

        // Read before SilentDestroy, which stops a turret shot.
        float speed = shot.Speed;
        Transform exit = exitPortal.transform;
        if (shot is TurretProjectile original)
        {
            TurretProjectile copy = Instantiate(original, exit.position, exit.rotation);
            copy.CopySettingsFromSource(original);
            original.SilentDestroy();
            shot = copy;
        }
        else
            ((Component)shot).transform.position = exit.position;

        shot.Relaunch(exit.right, speed);
    }
}
