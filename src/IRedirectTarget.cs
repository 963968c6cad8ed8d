using UnityEngine;

/// <summary>
/// A shot that RedirectAbility can catch, hold in place while the player aims, and send back.
/// Projectile and TurretProjectile implement it and add themselves to RedirectAbility.ActiveTargets
/// while enabled.
/// </summary>
public interface IRedirectTarget
{
    /// <summary>True while the shot can still be caught (false once it has been redirected).</summary>
    bool IsCatchable { get; }

    /// <summary>True for shots fired by a turret.</summary>
    bool IsTurretShot { get; }

    /// <summary>True while a portal must let the shot pass without taking it in.</summary>
    bool IsPortalImmune { get; }

    /// <summary>World position of the shot.</summary>
    Vector3 Position { get; }

    /// <summary>Current speed in units per second.</summary>
    float Speed { get; }

    /// <summary>Holds the shot still while the player aims.</summary>
    void FreezePhysics();

    /// <summary>Sends the shot along newDirection at speed, as the player's own shot.</summary>
    void Redirect(Vector2 newDirection, float speed);

    /// <summary>Removes the shot without any impact effect.</summary>
    void SilentDestroy();

    /// <summary>Sends the shot on again along direction at speed after it leaves a portal.</summary>
    void Relaunch(Vector2 direction, float speed);
}
