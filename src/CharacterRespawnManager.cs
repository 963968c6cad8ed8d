using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Scene-level singleton that keeps one respawn point per character (top and bottom) and
/// brings a character back there when it dies.
///
/// Each point starts as that character's position at Start and moves to every checkpoint the
/// character activates (Checkpoint and InvisibleCheckpoint call SetCheckpoint). KillZone,
/// SpikeObstacle and projectile hits call Respawn; the pause menu's Unstuck calls RespawnBoth.
///
/// A death plays through the character's CharacterDeathEffect when it has one (the instant
/// flash), holds for respawnDelay, then puts the character back at its point with its velocity
/// cleared. Calls for a character that is already dying are ignored, since hazards call Respawn
/// on every physics step while the character overlaps them.
///
/// Place this once in the level scene.
/// </summary>
public class CharacterRespawnManager : MonoBehaviour
{
    public static CharacterRespawnManager Instance { get; private set; }

    /// <summary>
    /// Fill these in, or Start assigns them from the Player-tagged Movements by world Y sign.
    /// </summary>
    [Header("Characters")]
    [SerializeField] private Movement topCharacter;
    [SerializeField] private Movement bottomCharacter;

    [Header("Timing")]
    [Tooltip("Seconds the death flash shows at the death spot before the character reappears at its respawn point.")]
    [SerializeField] private float respawnDelay = 0.6f;

    // ── Runtime state ─────────────────────────────────────────────────────────

    private Vector3 _topRespawnPoint;
    private Vector3 _bottomRespawnPoint;
    private bool _hasTopPoint;
    private bool _hasBottomPoint;

    // Characters between death and respawn; further Respawn calls for them do nothing.
    private readonly HashSet<GameObject> _dying = new HashSet<GameObject>();

    // ── Unity lifecycle ───────────────────────────────────────────────────────

    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    void Start()
    {
        // A character at exactly Y = 0 counts as top, as everywhere else in the game.
        if (topCharacter == null || bottomCharacter == null)
        {
            foreach (Movement m in FindObjectsByType<Movement>(FindObjectsSortMode.None))
            {
                if (!m.CompareTag("Player")) continue;
                if (m.transform.position.y >= 0f) { if (topCharacter == null) topCharacter = m; }
                else if (bottomCharacter == null) bottomCharacter = m;
            }
        }

        // Until a checkpoint is reached, each character respawns where it started.
        if (!_hasTopPoint && topCharacter != null)
            SetCheckpoint(true, topCharacter.transform.position);
        if (!_hasBottomPoint && bottomCharacter != null)
            SetCheckpoint(false, bottomCharacter.transform.position);
    }

    // ── Public API ────────────────────────────────────────────────────────────

    /// <summary>Records the respawn point of the top (isTop) or bottom character.</summary>
    public void SetCheckpoint(bool isTop, Vector3 worldPos)
    {
        if (isTop) { _topRespawnPoint    = worldPos; _hasTopPoint    = true; }
        else       { _bottomRespawnPoint = worldPos; _hasBottomPoint = true; }
    }

    /// <summary>
    /// Kills the character and brings it back at its respawn point. Ignored while that character
    /// is already dying.
    /// </summary>
    public void Respawn(GameObject character)
    {
        if (character == null || _dying.Contains(character)) return;

        // The assigned characters are matched first; any other character goes by its world Y.
        bool isTop;
        if (topCharacter != null && character == topCharacter.gameObject)            isTop = true;
        else if (bottomCharacter != null && character == bottomCharacter.gameObject) isTop = false;
        else                                                                         isTop = character.transform.position.y >= 0f;
        bool hasPoint = isTop ? _hasTopPoint : _hasBottomPoint;
        Vector3 point = hasPoint ? (isTop ? _topRespawnPoint : _bottomRespawnPoint)
                                 : character.transform.position;

        _dying.Add(character);
        StartCoroutine(RespawnRoutine(character, point));
    }

    /// <summary>Kills and respawns both characters at their last checkpoint (pause menu Unstuck).</summary>
    public void RespawnBoth()
    {
        if (topCharacter    != null) Respawn(topCharacter.gameObject);
        if (bottomCharacter != null) Respawn(bottomCharacter.gameObject);
    }

    // ── Death and respawn ─────────────────────────────────────────────────────

    private IEnumerator RespawnRoutine(GameObject character, Vector3 point)
    {
        UISFX.PlayDeath(character.transform.position);
        // A character that dies in the sand leaves its burrow where it is, and the hole fades.
        character.GetComponent<DiggingAbility>()?.ForceExitBurrow(died: true);

        CharacterDeathEffect effect = character.GetComponent<CharacterDeathEffect>();
        if (effect != null)
        {
            // Freezes the body, hides the mesh and flashes at the death spot.
            effect.PlayDeathInstant();
            yield return new WaitForSeconds(respawnDelay);

            // The character may have been destroyed (scene change) while the flash showed.
            if (character == null) { _dying.Remove(character); yield break; }
            effect.PrepareForRespawn(point);
            effect.ActivateAfterRespawn();
            effect.SpawnRespawnBurst();
        }
        else
        {
            // Without a death effect the character is put back at once.
            Rigidbody rb = character.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.linearVelocity  = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
            character.transform.position = point;
        }

        UISFX.PlayRespawn(point);
        _dying.Remove(character);
    }
}
