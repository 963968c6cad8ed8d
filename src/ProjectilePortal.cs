using UnityEngine;

/// <summary>
/// Marks a portal object. Projectiles find it on the parents of a collider they touch
/// (GetComponentInParent&lt;ProjectilePortal&gt;) and never count a portal collider as a hit, so a
/// shot passes through the portal's colliders instead of ending on them.
///
/// Setup: add to the portal's root; its colliders go on it or its children.
/// </summary>
public class ProjectilePortal : MonoBehaviour
{
}
