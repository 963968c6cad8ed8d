using UnityEngine;

/// <summary>
/// Add ONE of these to a checkpoint GameObject (the one with the 'Checkpoint mesh').
///
/// Each character tracks their own activation independently, and each activation
/// updates that character's respawn position. The torch lights on the first
/// activation by either character.
/// </summary>
public class Checkpoint : MonoBehaviour
{
    /// <summary>
    /// Fill these in, or Start assigns them from the Player-tagged Movements by world Y sign.
    /// </summary>
    [Header("Characters")]
    [SerializeField] private Movement topCharacter;
    [SerializeField] private Movement bottomCharacter;

    [Header("Spawn Offsets")]
    [SerializeField] private Vector3 topSpawnOffset    = new Vector3(0f, 0.5f, 0f);
    [SerializeField] private Vector3 bottomSpawnOffset = new Vector3(0f, 0.5f, 0f);

    [Header("Checkpoint Popup UI")]
    [SerializeField] private AbilityUnlockUI topCheckpointUI;
    [SerializeField] private AbilityUnlockUI bottomCheckpointUI;
    [SerializeField] private string checkpointMessage = "Checkpoint Saved";

    [Header("Detection")]
    [Tooltip("World-space radius within which a character activates this checkpoint.")]
    [SerializeField] private float detectionRadius = 3f;

    [Header("Visual — Torch")]
    [Tooltip("The 'Flame particle' GameObject. Disabled at start; enabled on first activation.")]
    [SerializeField] private GameObject flameRoot;
    [Tooltip("The Point Light inside the flame. Disabled at start; enabled on first activation.")]
    [SerializeField] private Light torchLight;
    [Tooltip("Blue HDR colour applied to the Point Light and particle tint on activation.")]
    [SerializeField] private Color blueFlameColor = new Color(0.15f, 0.45f, 4f, 1f);

    // ---------------------------------------------------------------
    // Public per-character state (read-only from outside)
    // ---------------------------------------------------------------
    public bool IsActivatedForTop    { get; private set; } = false;
    public bool IsActivatedForBottom { get; private set; } = false;

    /// <summary>True when at least one character has activated this checkpoint.</summary>
    public bool IsActivated => IsActivatedForTop || IsActivatedForBottom;

    // ---------------------------------------------------------------
    void Awake()
    {
        // Ensure visuals start hidden regardless of what the prefab was saved with.
        if (flameRoot  != null) flameRoot.SetActive(false);
        if (torchLight != null) torchLight.enabled = false;
    }

    // ---------------------------------------------------------------
    void Start()
    {
        // The fallback runs when either slot is empty and then reassigns both, overwriting an
        // Inspector assignment. A character at exactly Y = 0 counts as top.
        if (topCharacter == null || bottomCharacter == null)
        {
            Movement[] allMoves = FindObjectsByType<Movement>(FindObjectsSortMode.None);
            foreach (Movement m in allMoves)
            {
                if (!m.CompareTag("Player")) continue;
                // With more than two Player-tagged Movements, the last one found on each side
                // wins, and FindObjectsSortMode.None gives no fixed order.
                if (m.transform.position.y >= 0) topCharacter    = m;
                else                             bottomCharacter = m;
            }
        }
    }

    // ---------------------------------------------------------------
    void Update()
    {
        // Once both characters have activated, this checkpoint does no more distance checks.
        if (IsActivatedForTop && IsActivatedForBottom) return;

        if (!IsActivatedForTop && topCharacter != null)
        {
            // Compared as squared distances to avoid a square root. With the default radius 3,
            // anything within sqrMagnitude 9 activates.
            float dTop = (topCharacter.transform.position - transform.position).sqrMagnitude;
            if (dTop <= detectionRadius * detectionRadius)
                TryActivateFor(topCharacter);
        }

        if (!IsActivatedForBottom && bottomCharacter != null)
        {
            float dBot = (bottomCharacter.transform.position - transform.position).sqrMagnitude;
            if (dBot <= detectionRadius * detectionRadius)
                TryActivateFor(bottomCharacter);
        }
    }

    // ---------------------------------------------------------------
    private void TryActivateFor(Movement character)
    {
        // If one Movement were assigned to both slots, a single visit would activate both sides
        // and the torch would never light.
        bool isTop    = (character == topCharacter);
        bool isBottom = (character == bottomCharacter);
        // Only the two assigned characters can activate this checkpoint. Each side can activate at
        // most once.
        if (!isTop && !isBottom) return;
        if (isTop    &&  IsActivatedForTop)    return;
        if (isBottom &&  IsActivatedForBottom) return;

        if (isTop)    IsActivatedForTop    = true;
        if (isBottom) IsActivatedForBottom = true;

        // Always update spawn position so fallen characters can resume here.
        CharacterRespawnManager respawn = CharacterRespawnManager.Instance;
        if (respawn != null)
        {
            // The offset is added in world space and is not rotated by this transform. By default
            // the respawn point is 0.5 above the pivot.
            Vector3 worldOffset = isTop ? topSpawnOffset : bottomSpawnOffset;
            respawn.SetCheckpoint(isTop, transform.position + worldOffset);
        }

        // The "Checkpoint Saved" notice, and the popup above the activating character's head.
        CheckpointManager.Instance?.OnCheckpointActivated(this);
        (isTop ? topCheckpointUI : bottomCheckpointUI)?.Show(checkpointMessage);

        // Light the flame on the first activation only.
        if (IsActivatedForTop != IsActivatedForBottom)
            LightTorch();
    }

    private void LightTorch()
    {
        // The null-conditional leaves audio optional, so this is skipped silently when no
        // GameAudioManager exists.
        GameAudioManager.Instance?.Play(GameAudioManager.Instance.checkpointActivate, transform.position);
        if (flameRoot != null)
        {
            flameRoot.SetActive(true);

            // Always apply an explicit blue tint so the flame reads correctly
            // regardless of what colour the prefab was authored with.
            var mpb = new MaterialPropertyBlock();
            // Set both _TintColor (at half intensity) and _Color so either shader variant picks up the tint.
            mpb.SetColor("_TintColor", new Color(blueFlameColor.r * 0.5f, blueFlameColor.g * 0.5f, blueFlameColor.b * 0.5f, 0.5f));
            mpb.SetColor("_Color",     blueFlameColor);
            // Passing true includes inactive children, so renderers under disabled sub-objects are
            // tinted too.
            foreach (var r in flameRoot.GetComponentsInChildren<ParticleSystemRenderer>(true))
                r.SetPropertyBlock(mpb);
        }
        if (torchLight != null)
        {
            torchLight.enabled = true;
            // The default colour has a blue channel of 4, so the light gets an HDR-bright blue.
            torchLight.color   = blueFlameColor;   // keep Point Light in sync with particles
        }
    }

}
