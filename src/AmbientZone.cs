using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Drop on any GameObject with a Collider (isTrigger = true) to make that zone
/// play a continuous looping ambient sound while a character is inside.
///
/// Setup:
///   1. Add a Box/Capsule Collider, set Is Trigger = true.
///   2. Characters with a Movement component (or a parent that has one) are tracked.
///   3. Assign the loop clip/bus in GameAudioManager → the ambient section,
///      then set zoneType to match.
///
/// On Divided (two-character mode):
///   - The loop plays only while the ACTIVE character is inside the zone.
///   - OnCharacterSwitched() starts/stops loops so only the ACTIVE character's
///     world hears the ambience — no double-playback.
///
/// Optional one-shots (enableOneShots):
///   - Sporadic drips, pebbles, etc. fire at random intervals while in the zone.
/// </summary>
[RequireComponent(typeof(Collider))]
public class AmbientZone : MonoBehaviour
{
    // ── Enum ──────────────────────────────────────────────────────────────────

    public enum AmbientType { Cave, Wind, DeepRumble, Nature, Mystical, Water }

    // ── Serialized ────────────────────────────────────────────────────────────

    [Tooltip("Which ambient loop from GameAudioManager to play in this zone.")]
    [SerializeField] private AmbientType zoneType;

    /// <summary>
    /// Fades are driven by _loopAlpha from 0 to 1, not by the source volume directly.
    /// </summary>
    [Header("Fade")]
    [Tooltip("Duration of the fade-in when entering the zone.")]
    [SerializeField] private float fadeInDuration  = 1.5f;
    [Tooltip("Duration of the fade-out when leaving the zone.")]
    [SerializeField] private float fadeOutDuration = 2.0f;

    [Header("One-Shots")]
    [Tooltip("Enable random one-shot ambient sounds (drips, pebbles, etc.) while in the zone.")]
    [SerializeField] private bool   enableOneShots           = true;
    [Tooltip("Minimum seconds between random one-shots.")]
    [SerializeField] private float  oneShotIntervalMin       = 3f;
    [Tooltip("Maximum seconds between random one-shots.")]
    [SerializeField] private float  oneShotIntervalMax       = 10f;
    [Tooltip("Radius around the listener to randomise one-shot positions.")]
    [SerializeField] private float  oneShotRadius            = 15f;

    // ── Private state ─────────────────────────────────────────────────────────

    private AudioSource             _loopSource;
    private Coroutine               _fadeCoroutine;
    private Coroutine               _oneShotCoroutine;
    private readonly List<AudioSource> _fadingSources = new List<AudioSource>();   // loops fading out
    /// <summary>
    /// Written only by the fade coroutines; it is 0 after a force stop or once a fade-out starts,
    /// so the next fade-in starts from silence.
    /// </summary>
    private float                   _loopAlpha;          // current interpolation value
    private GameAudioManager.SoundEntry _activeEntry;   // entry currently looping

    // Track which characters are inside this zone, with how many of their colliders are in it
    private readonly Dictionary<Movement, int> _occupants = new Dictionary<Movement, int>();

    /// <summary>
    /// Cached so OnDestroy unsubscribes from the same instance that Start subscribed to.
    /// </summary>
    private CharacterSwitchManager _switchManager;

    // ── Unity lifecycle ───────────────────────────────────────────────────────

    private void Start()
    {
        // With no switch manager, ActiveCharacterIsInZone treats any occupant as active.
        _switchManager = CharacterSwitchManager.Instance;
        if (_switchManager != null)
            _switchManager.OnCharacterSwitched += OnCharacterSwitched;
    }

    private void OnDestroy()
    {
        if (_switchManager != null)
            _switchManager.OnCharacterSwitched -= OnCharacterSwitched;
    }

    /// <summary>
    /// Runs only while a loop is owned. Once a fade-out starts, _loopSource is null and
    /// FadeOutAndDestroy writes the volume itself.
    /// </summary>
    private void Update()
    {
        // Keep LOOP volume synced with slider changes in real time.
        // (The loop is long-lived, so its volume is polled here.)
        if (_loopSource == null || _activeEntry == null) return;
        GameAudioManager mgr = GameAudioManager.Instance;
        float master = (mgr != null) ? mgr.MasterVolume : 1f;
        // For example, alpha 0.5, entry volume 0.8 and master 1 give a volume of 0.4.
        _loopSource.volume = _loopAlpha * _activeEntry.volume * master;
    }

    // ── Trigger events ────────────────────────────────────────────────────────

    private void OnTriggerEnter(Collider other)
    {
        // A collider on a child of the character still counts. Each Movement is kept once, with
        // a count of its colliders inside, so it leaves only with the last of them.
        Movement mv = other.GetComponentInParent<Movement>();
        if (mv == null) return;

        _occupants[mv] = _occupants.TryGetValue(mv, out int colliders) ? colliders + 1 : 1;
        RefreshLoop();
    }

    private void OnTriggerExit(Collider other)
    {
        Movement mv = other.GetComponentInParent<Movement>();
        if (mv == null) return;

        if (_occupants.TryGetValue(mv, out int colliders) && colliders > 1) _occupants[mv] = colliders - 1;
        else _occupants.Remove(mv);
        RefreshLoop();
    }

    /// <summary>
    /// Occupants are cleared so the zone starts empty when re-enabled. The loop, and any loop
    /// still fading out, is cut at once, with no fade.
    /// </summary>
    private void OnDisable()
    {
        _occupants.Clear();
        ForceStopLoop();
    }

    // ── Switch handling ───────────────────────────────────────────────────────

    private void OnCharacterSwitched()
    {
        // When a switch happens, re-evaluate whether the ACTIVE character
        // is standing inside this zone and (re)start or stop accordingly.
        RefreshLoop();
    }

    // ── Loop management ───────────────────────────────────────────────────────

    private void RefreshLoop()
    {
        // Acts only when the state changes, so repeated enters by the active character do not
        // restart the loop.
        bool activeInZone = ActiveCharacterIsInZone();

        if (activeInZone && _loopSource == null)
            StartLoop();
        else if (!activeInZone && _loopSource != null)
            StopLoop();
    }

    /// <summary>
    /// Returns true if the character CURRENTLY under the player's control is one of
    /// the Movement objects tracked in _occupants. After a switch this re-evaluates
    /// automatically without needing a re-trigger.
    /// </summary>
    private bool ActiveCharacterIsInZone()
    {
        if (_switchManager == null || _switchManager.ActiveCharacter == null)
            return _occupants.Count > 0;

        // Depends on ActiveCharacter being the same Movement instance that GetComponentInParent
        // found on enter.
        return _occupants.ContainsKey(_switchManager.ActiveCharacter);
    }

    private void StartLoop()
    {
        GameAudioManager mgr = GameAudioManager.Instance;
        if (mgr == null) return;

        GameAudioManager.SoundEntry entry = GetEntry(mgr);
        if (entry == null || entry.clips == null || entry.clips.Length == 0)
        {
            Debug.LogWarning($"[AmbientZone] Zone type '{zoneType}' on '{gameObject.name}' has no clips assigned. " +
                             $"Open GameAudioManager in the Inspector and assign clips to the '{zoneType}' SoundEntry.", this);
            return;
        }

        // Set before the source exists, so Update has an entry to scale by as soon as _loopSource
        // is assigned.
        _activeEntry = entry;

        // Create source if needed
        if (_loopSource == null)
        {
            _loopSource = mgr.PlayLoop(entry, transform, null);
            if (_loopSource != null)
            {
                // Force 2D panning — ambient zones are full-volume background
                // and should never attenuate by distance (player IS inside them).
                _loopSource.spatialBlend = 0f;
                // Update overwrites this every frame from _loopAlpha; the 0 covers the frame
                // before Update first runs.
                _loopSource.volume = 0f; // start silent for fade-in
            }
        }

        if (_loopSource != null)
        {
            if (_fadeCoroutine != null) StopCoroutine(_fadeCoroutine);
            // The fade restarts from the current _loopAlpha and always takes the full
            // fadeInDuration, even when partly faded in.
            _fadeCoroutine = StartCoroutine(FadeAlpha(1f, fadeInDuration));
        }

        // The null check keeps a single scatter coroutine running per zone.
        if (enableOneShots && _oneShotCoroutine == null)
            _oneShotCoroutine = StartCoroutine(OneShotLoop());
    }

    private void StopLoop()
    {
        if (_loopSource == null) return;

        if (_fadeCoroutine != null) StopCoroutine(_fadeCoroutine);
        // FadeOutAndDestroy clears _loopSource at once, so a later RefreshLoop sees no loop and
        // will start a fresh one. The fade-out is not kept in _fadeCoroutine, so a fresh loop's
        // StartLoop cannot cut it short: it ends by destroying the old source, unless
        // ForceStopLoop destroys that first.
        _fadeCoroutine = null;
        StartCoroutine(FadeOutAndDestroy());

        if (_oneShotCoroutine != null)
        {
            StopCoroutine(_oneShotCoroutine);
            _oneShotCoroutine = null;
        }
    }

    private void ForceStopLoop()
    {
        if (_fadeCoroutine   != null) { StopCoroutine(_fadeCoroutine);   _fadeCoroutine = null; }
        if (_oneShotCoroutine != null) { StopCoroutine(_oneShotCoroutine); _oneShotCoroutine = null; }
        if (_loopSource != null)
        {
            _loopSource.Stop();
            Destroy(_loopSource.gameObject);
            _loopSource = null;
        }
        foreach (AudioSource fading in _fadingSources) { fading.Stop(); Destroy(fading.gameObject); }
        _fadingSources.Clear();
        _loopAlpha   = 0f;
        _activeEntry = null;
    }

    // ── Fade coroutines ───────────────────────────────────────────────────────

    private IEnumerator FadeAlpha(float targetAlpha, float duration)
    {
        float startAlpha = _loopAlpha;
        float elapsed    = 0f;

        // Unscaled time lets fades progress while timeScale is 0. A duration of 0 or less skips
        // the loop and snaps to the target.
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            // Elapsed can overshoot the duration on the last frame; Lerp clamps t to 1.
            _loopAlpha = Mathf.Lerp(startAlpha, targetAlpha, elapsed / duration);
            yield return null;
        }

        _loopAlpha    = targetAlpha;
        _fadeCoroutine = null;
    }

    private IEnumerator FadeOutAndDestroy()
    {
        // The fields are moved into locals, so this coroutine now owns the source and Update stops
        // touching it.
        AudioSource src = _loopSource;
        GameAudioManager.SoundEntry entry = _activeEntry;
        _loopSource  = null;
        _activeEntry = null;
        _fadingSources.Add(src);

        float startAlpha = _loopAlpha;
        // The alpha now belongs to the next loop, a new silent source that fades in from 0.
        _loopAlpha = 0f;
        float elapsed    = 0f;
        GameAudioManager mgr = GameAudioManager.Instance;

        // The fade ends early if ForceStopLoop has taken the source off the list and destroyed it.
        while (elapsed < fadeOutDuration && _fadingSources.Contains(src))
        {
            elapsed   += Time.unscaledDeltaTime;
            float alpha  = Mathf.Lerp(startAlpha, 0f, elapsed / fadeOutDuration);
            float master = (mgr != null) ? mgr.MasterVolume : 1f;
            // A null entry falls back to a per-entry volume of 1.
            src.volume   = alpha * (entry != null ? entry.volume : 1f) * master;
            yield return null;
        }

        if (!_fadingSources.Remove(src)) yield break;
        src.Stop();
        Destroy(src.gameObject);
    }

    // ── One-shot scatter ──────────────────────────────────────────────────────

    private IEnumerator OneShotLoop()
    {
        // The manager is fetched once; the loop runs until StopLoop or ForceStopLoop stops it.
        GameAudioManager mgr = GameAudioManager.Instance;
        while (mgr != null)
        {
            float wait = Random.Range(oneShotIntervalMin, oneShotIntervalMax);
            // WaitForSeconds uses scaled time, unlike the fades, so one-shots pause while
            // timeScale is 0. With the defaults, the gap is 3 to 10 seconds.
            yield return new WaitForSeconds(wait);

            GameAudioManager.SoundEntry entry = GetOneShotEntry(mgr);
            // Zone types without a one-shot bank get null, so the loop keeps waiting but plays
            // nothing.
            if (entry != null)
            {
                Vector3 offset = Random.insideUnitSphere * oneShotRadius;
                // Flattening z keeps one-shots in the play plane. They scatter in a disc of
                // oneShotRadius around this zone's transform.
                offset.z = 0f;
                mgr.Play(entry, transform.position + offset);
            }
        }
    }

    // ── Entry lookup ──────────────────────────────────────────────────────────

    private GameAudioManager.SoundEntry GetEntry(GameAudioManager mgr)
    {
        switch (zoneType)
        {
            case AmbientType.Cave:        return mgr.ambientCave;
            case AmbientType.Wind:        return mgr.ambientWind;
            case AmbientType.DeepRumble:  return mgr.ambientDeepRumble;
            case AmbientType.Nature:      return mgr.ambientNature;
            case AmbientType.Mystical:    return mgr.ambientMystical;
            // Water reads waterAmbientLoop rather than an ambient-prefixed field.
            case AmbientType.Water:       return mgr.waterAmbientLoop;
            default:                      return null;
        }
    }

    /// <summary>
    /// Returns the one-shot bank entry for the chosen zoneType.
    /// </summary>
    private GameAudioManager.SoundEntry GetOneShotEntry(GameAudioManager mgr)
    {
        switch (zoneType)
        {
            case AmbientType.Cave:        return mgr.ambientCaveOneShots;
            case AmbientType.DeepRumble:  return mgr.ambientCaveOneShots; // shares the Cave bank
            default:                      return null;
        }
    }
}
