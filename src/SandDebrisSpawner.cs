/*
 * Spawns a burst of short-lived debris, one coroutine per piece, with each coroutine creating,
 * moving, fading and destroying its own GameObject. Motion is integrated by hand every frame with
 * scaled delta time rather than through a physics body. Calls to Spawn are independent, so
 * repeated calls add overlapping bursts.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Throws a burst of sprite debris around this transform. Each piece is launched
/// inside an upward cone, falls under gravity, spins, and fades out over its lifetime
/// before being destroyed.
/// </summary>
public class SandDebrisSpawner : MonoBehaviour
{
    [Header("Sprites")]
    [Tooltip("Pool of sprites to pick from randomly for each debris piece.")]
    [SerializeField] private Sprite[] sprites;

    [Header("Spawn")]
    [Tooltip("How many debris pieces to spawn per call.")]
    [SerializeField] private int spawnCount = 25;
    [Tooltip("Scatter radius around this transform's position.")]
    [SerializeField] private float spawnRadius = 1.2f;

    [Header("Physics")]
    [Tooltip("Initial speed range (world units/s) — applied in a random upward cone.")]
    [SerializeField] private float minLaunchSpeed = 2f;
    [SerializeField] private float maxLaunchSpeed = 7f;
    [Tooltip("Half-angle of the upward launch cone in degrees. 90 = full hemisphere.")]
    [SerializeField] private float launchConeAngle = 65f;
    [Tooltip("Gravity scale applied to each piece (positive = down).")]
    [SerializeField] private float gravity = 9.8f;
    [Tooltip("Random spin speed range (degrees/s).")]
    [SerializeField] private float minSpin = 90f;
    [SerializeField] private float maxSpin = 400f;

    [Header("Appearance")]
    [SerializeField] private float minScale = 0.15f;
    [SerializeField] private float maxScale = 0.55f;
    [Tooltip("How long each debris piece lives before fully fading out (seconds).")]
    [SerializeField] private float lifetime = 2.5f;
    [Tooltip("Optional: tint colour applied to all debris sprites.")]
    [SerializeField] private Color tint = Color.white;

    // ── Public API ────────────────────────────────────────────────────────────

    public void Spawn()
    {
        // With no sprites there is nothing to pick from, so the call only warns and spawns
        // nothing.
        if (sprites == null || sprites.Length == 0)
        {
            Debug.LogWarning("[SandDebrisSpawner] No sprites assigned.", this);
            return;
        }

        for (int i = 0; i < spawnCount; i++)
            StartCoroutine(RunDebrisPiece());
    }

    // ── Piece simulation ──────────────────────────────────────────────────────

    private IEnumerator RunDebrisPiece()
    {
        // The piece is not parented to the spawner, so it keeps flying in world space if the
        // spawner moves.
        var go = new GameObject("SandDebrisPiece");

        // Scatter flattened vertically and in depth.
        Vector3 scatter = new Vector3(
            Random.Range(-spawnRadius, spawnRadius),
            Random.Range(-spawnRadius * 0.3f, spawnRadius * 0.3f),
            Random.Range(-spawnRadius * 0.5f, spawnRadius * 0.5f));
        go.transform.position   = transform.position + scatter;
        go.transform.localScale = Vector3.one * Random.Range(minScale, maxScale);

        var sr = go.AddComponent<SpriteRenderer>();
        // The integer overload of Random.Range excludes its maximum, so the index stays within 0
        // to Length - 1.
        sr.sprite           = sprites[Random.Range(0, sprites.Length)];
        sr.color            = tint;
        sr.sortingLayerName = "Default";
        sr.sortingOrder     = 10;

        // Random direction inside the upward cone, squashed in depth.
        float speed   = Random.Range(minLaunchSpeed, maxLaunchSpeed);
        float coneRad = launchConeAngle * Mathf.Deg2Rad;
        float azimuth = Random.Range(0f, Mathf.PI * 2f);
        // The polar angle is uniform in angle rather than over the cone's surface area, so
        // directions bunch toward straight up.
        float polar   = Random.Range(0f, coneRad);
        // Before scaling by speed this is a unit vector except for the depth component, which is
        // cut to 30%.
        Vector3 velocity = new Vector3(
            Mathf.Sin(polar) * Mathf.Cos(azimuth),
            Mathf.Cos(polar),
            Mathf.Sin(polar) * Mathf.Sin(azimuth) * 0.3f) * speed;

        // Either spin direction is equally likely.
        float spin = Random.Range(minSpin, maxSpin) * (Random.value > 0.5f ? 1f : -1f);

        float elapsed = 0f;
        while (elapsed < lifetime)
        {
            // Scaled delta time means pieces freeze while the time scale is zero.
            float dt = Time.deltaTime;
            elapsed    += dt;
            // Velocity is updated before position, so gravity already affects the first step.
            velocity.y -= gravity * dt;
            go.transform.position += velocity * dt;
            go.transform.Rotate(0f, 0f, spin * dt);

            // Fully opaque for the first 60% of the lifetime, then fade to zero.
            float fadeStart = lifetime * 0.6f;
            // With lifetime 2.5 the fade starts at 1.5, so at elapsed 2.0 alpha is 1 - 0.5 / 1.0 =
            // 0.5. A lifetime of zero or less skips the loop entirely.
            float alpha = elapsed < fadeStart
                ? 1f
                : 1f - Mathf.Clamp01((elapsed - fadeStart) / (lifetime - fadeStart));
            Color c = sr.color;
            c.a = alpha;
            sr.color = c;

            yield return null;
        }

        // The loop ends once elapsed reaches lifetime, so the last frame's alpha is already
        // clamped to zero.
        Destroy(go);
    }
}
