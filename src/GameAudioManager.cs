using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

/// <summary>
/// Singleton that holds every sound of the game and plays them. It survives scene loads, so the
/// volume set in the main menu is the one the pause menu of a level reads back.
///
/// Each sound is a SoundEntry (a set of clips and a volume) assigned in the Inspector. Callers pass
/// an entry to one of the play methods:
///   Play          — a one-shot at a point in the world (3D).
///   Play2D        — an interface one-shot with no position; it stays audible while the game is paused.
///   PlayCharacter — a character's own one-shot (2D), routed through that character's mixer group.
///   PlayLoop      — a looping 3D source on its own child object of a transform; the caller owns it.
///   StopLoop      — fades a loop out, then stops and destroys it.
/// A null entry, or one with no clips, plays nothing.
///
/// MasterVolume (the menus' volume sliders) scales every sound the manager starts, including the
/// ones already playing. FadeOutAll and the intro mode move the overall listener volume instead;
/// a new scene starts at full listener volume again.
/// </summary>
public class GameAudioManager : MonoBehaviour
{
    public static GameAudioManager Instance { get; private set; }

    // ── Sound entry ───────────────────────────────────────────────────────────

    [System.Serializable]
    public class SoundEntry
    {
        [Tooltip("Clips picked from at random on each play. With none, the sound plays nothing.")]
        public AudioClip[] clips;
        [Tooltip("Volume of this sound before the master volume is applied.")]
        [Range(0f, 1f)]
        public float volume = 1f;
    }

    // ── Serialized ────────────────────────────────────────────────────────────

    [Header("Mixing")]
    [Tooltip("Global SFX mixer group; used when a caller passes no group of its own.")]
    [SerializeField] private AudioMixerGroup sfxGroup;
    [Tooltip("Master volume (0–1) at start; the menus' volume sliders change it.")]
    [Range(0f, 1f)]
    [SerializeField] private float masterVolume = 1f;
    [Tooltip("Overall listener volume while the intro cinematic runs (SetIntroMode).")]
    [Range(0f, 1f)]
    [SerializeField] private float introModeVolume = 0.4f;
    [Tooltip("Landing impact speed (units/second) from which the hard landing plays instead of the normal one.")]
    [SerializeField] private float hardLandingThreshold = 15f;

    [Header("3D Sounds")]
    [Tooltip("Distance within which a world sound plays at full volume.")]
    [SerializeField] private float minDistance = 2f;
    [Tooltip("Distance beyond which a world sound is no longer attenuated further.")]
    [SerializeField] private float maxDistance = 40f;

    [Header("Character")]
    public SoundEntry jump                  = new SoundEntry();
    public SoundEntry doubleJump            = new SoundEntry();
    public SoundEntry dash                  = new SoundEntry();
    public SoundEntry land                  = new SoundEntry();
    public SoundEntry landHard              = new SoundEntry();
    public SoundEntry footstep              = new SoundEntry();
    public SoundEntry directionChange       = new SoundEntry();
    public SoundEntry clingAttach           = new SoundEntry();
    public SoundEntry clingDetach           = new SoundEntry();
    public SoundEntry clingFootstep         = new SoundEntry();
    public SoundEntry burrowEnter           = new SoundEntry();
    public SoundEntry burrowLoop            = new SoundEntry();
    public SoundEntry burrowLaunch          = new SoundEntry();
    public SoundEntry burrowExit            = new SoundEntry();
    public SoundEntry burrowBoost           = new SoundEntry();
    public SoundEntry redirectActivate      = new SoundEntry();
    public SoundEntry redirectLaunch        = new SoundEntry();
    public SoundEntry death                 = new SoundEntry();
    public SoundEntry respawn               = new SoundEntry();

    [Header("Ambient")]
    public SoundEntry ambientCave           = new SoundEntry();
    public SoundEntry ambientWind           = new SoundEntry();
    public SoundEntry ambientDeepRumble     = new SoundEntry();
    public SoundEntry ambientNature         = new SoundEntry();
    public SoundEntry ambientMystical       = new SoundEntry();
    public SoundEntry waterAmbientLoop      = new SoundEntry();
    [Tooltip("Random drips and pebbles played in Cave and DeepRumble zones.")]
    public SoundEntry ambientCaveOneShots   = new SoundEntry();

    [Header("World")]
    public SoundEntry leverPull             = new SoundEntry();
    public SoundEntry doorOpen              = new SoundEntry();
    public SoundEntry doorSlideLoop         = new SoundEntry();
    public SoundEntry doorBreak             = new SoundEntry();
    public SoundEntry coopDoorOpen          = new SoundEntry();
    public SoundEntry pressurePlateDown     = new SoundEntry();
    public SoundEntry pressurePlateUp       = new SoundEntry();
    public SoundEntry checkpointActivate    = new SoundEntry();
    public SoundEntry abilityStoneInteract  = new SoundEntry();
    public SoundEntry abilityUnlockExplosion = new SoundEntry();
    public SoundEntry killZoneHit           = new SoundEntry();
    public SoundEntry spikePulse            = new SoundEntry();
    public SoundEntry springLogBounce       = new SoundEntry();
    public SoundEntry swingingPlatformCreak = new SoundEntry();
    public SoundEntry chainClink            = new SoundEntry();
    public SoundEntry floatingPlatformSplash = new SoundEntry();
    public SoundEntry treeFall              = new SoundEntry();
    public SoundEntry treeFallImpact        = new SoundEntry();
    public SoundEntry bushRustle            = new SoundEntry();
    public SoundEntry vineRustle            = new SoundEntry();
    public SoundEntry grassRustle           = new SoundEntry();
    public SoundEntry sandDissolve          = new SoundEntry();
    public SoundEntry sandDebris            = new SoundEntry();
    public SoundEntry waterEnter            = new SoundEntry();
    public SoundEntry waterExit             = new SoundEntry();
    public SoundEntry stonePistonMove       = new SoundEntry();
    public SoundEntry stonePistonLoop       = new SoundEntry();
    public SoundEntry stonePistonImpact     = new SoundEntry();
    public SoundEntry turretEmerge          = new SoundEntry();
    public SoundEntry turretCharge          = new SoundEntry();
    public SoundEntry turretFire            = new SoundEntry();
    public SoundEntry projectileLoop        = new SoundEntry();
    public SoundEntry projectileImpact      = new SoundEntry();
    public SoundEntry projectilePortal      = new SoundEntry();

    [Header("UI / Cinematic")]
    public SoundEntry uiPopupShow           = new SoundEntry();
    public SoundEntry uiPopupDismiss        = new SoundEntry();
    public SoundEntry uiPause               = new SoundEntry();
    public SoundEntry uiUnpause             = new SoundEntry();
    public SoundEntry uiNavigate            = new SoundEntry();
    public SoundEntry uiConfirm             = new SoundEntry();
    public SoundEntry characterSwitch       = new SoundEntry();
    public SoundEntry cinematicFadeOut      = new SoundEntry();
    public SoundEntry cinematicFadeIn       = new SoundEntry();
    public SoundEntry cinematicCameraWhoosh = new SoundEntry();
    public SoundEntry screenShakeRumble     = new SoundEntry();

    // ── Public state ──────────────────────────────────────────────────────────

    /// <summary>
    /// Master volume, 0–1. Setting it re-applies entry volume × master to every source the
    /// manager started that is still playing (loops being faded out by StopLoop excepted).
    /// </summary>
    public float MasterVolume
    {
        get => masterVolume;
        set
        {
            masterVolume = Mathf.Clamp01(value);
            for (int i = _voices.Count - 1; i >= 0; i--)
            {
                if (_voices[i].source == null) { _voices.RemoveAt(i); continue; }
                _voices[i].source.volume = _voices[i].entryVolume * masterVolume;
            }
        }
    }

    /// <summary>Landing impact speed at or above which CharacterSFX plays landHard.</summary>
    public float HardLandingThreshold => hardLandingThreshold;

    // ── Private state ─────────────────────────────────────────────────────────

    /// <summary>A source the manager started, with the entry volume that the master scales.</summary>
    private class Voice
    {
        public AudioSource source;
        public float       entryVolume;
    }

    /// <summary>Live one-shots and loops; finished one-shots are destroyed and dropped in Update.</summary>
    private readonly List<Voice> _voices = new List<Voice>();
    /// <summary>Loops being faded out by StopLoop, so a second StopLoop on the same source does nothing.</summary>
    private readonly HashSet<AudioSource> _stopping = new HashSet<AudioSource>();
    private Coroutine _listenerFade;

    // ── Unity lifecycle ───────────────────────────────────────────────────────

    private void Awake()
    {
        // The first manager survives scene loads; a later scene's copy destroys its GameObject.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnDestroy()
    {
        if (Instance != this) return;
        Instance = null;
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    private void Update()
    {
        // One-shots are released once their clip has finished; loops only end through StopLoop or
        // when their object is destroyed.
        for (int i = _voices.Count - 1; i >= 0; i--)
        {
            AudioSource src = _voices[i].source;
            if (src == null) { _voices.RemoveAt(i); continue; }
            if (src.loop || src.isPlaying) continue;
            Destroy(src.gameObject);
            _voices.RemoveAt(i);
        }
    }

    /// <summary>
    /// A faded-out ending (FadeOutAll) or the intro mode does not carry into the next scene.
    /// </summary>
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (mode != LoadSceneMode.Single) return;
        if (_listenerFade != null) { StopCoroutine(_listenerFade); _listenerFade = null; }
        AudioListener.volume = 1f;
    }

    // ── Playback ──────────────────────────────────────────────────────────────

    /// <summary>Plays a one-shot at a point in the world (3D).</summary>
    public void Play(SoundEntry entry, Vector3 worldPos)
    {
        AudioSource src = CreateSource(entry, transform, "SFX_");
        if (src == null) return;
        src.transform.position = worldPos;
        src.spatialBlend       = 1f;
        src.Play();
    }

    /// <summary>
    /// Plays an interface one-shot with no position. It ignores AudioListener.pause, so the pause
    /// menu's own sounds are heard while the game is paused.
    /// </summary>
    public void Play2D(SoundEntry entry)
    {
        AudioSource src = CreateSource(entry, transform, "UI_");
        if (src == null) return;
        src.spatialBlend        = 0f;
        src.ignoreListenerPause = true;
        src.Play();
    }

    /// <summary>
    /// Plays a character's own one-shot, not spatialised, through <paramref name="group"/> (the
    /// character's world mixer group) or the global SFX group when none is given.
    /// </summary>
    public void PlayCharacter(SoundEntry entry, AudioMixerGroup group = null)
    {
        AudioSource src = CreateSource(entry, transform, "Char_");
        if (src == null) return;
        src.spatialBlend = 0f;
        if (group != null) src.outputAudioMixerGroup = group;
        src.Play();
    }

    /// <summary>
    /// Starts a looping 3D source on a new child object of <paramref name="parent"/>, so it follows
    /// the parent and dies with it. The caller owns the source: it may change its volume or
    /// spatial blend, stop it with StopLoop, or destroy its object. Returns null when the entry
    /// has nothing to play.
    /// </summary>
    public AudioSource PlayLoop(SoundEntry entry, Transform parent, AudioMixerGroup group = null)
    {
        AudioSource src = CreateSource(entry, parent, "Loop_");
        if (src == null) return null;
        src.transform.localPosition = Vector3.zero;
        src.loop         = true;
        src.spatialBlend = 1f;
        if (group != null) src.outputAudioMixerGroup = group;
        src.Play();
        return src;
    }

    /// <summary>
    /// Fades a loop from its current volume to silence over <paramref name="fadeSeconds"/> of real
    /// time, then stops it and destroys its object. A source already fading or already gone is
    /// left alone.
    /// </summary>
    public void StopLoop(AudioSource source, float fadeSeconds)
    {
        if (source == null || !_stopping.Add(source)) return;
        _voices.RemoveAll(v => v.source == source);
        StartCoroutine(FadeOutAndRelease(source, fadeSeconds));
    }

    // ── Overall volume ────────────────────────────────────────────────────────

    /// <summary>Fades all audio (the listener volume) to silence over <paramref name="duration"/> seconds.</summary>
    public void FadeOutAll(float duration)
    {
        FadeListenerTo(0f, duration);
    }

    /// <summary>
    /// Switches the intro audio mode on (listener volume down to introModeVolume) or off (back to
    /// full), fading over <paramref name="fadeSeconds"/>.
    /// </summary>
    public void SetIntroMode(bool on, float fadeSeconds)
    {
        FadeListenerTo(on ? introModeVolume : 1f, fadeSeconds);
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Creates a stopped source for a clip picked at random from the entry, on its own object
    /// under <paramref name="parent"/>, at entry volume × master, tracked for master changes.
    /// Returns null for a null entry, an entry with no clips, or an empty clip slot.
    /// </summary>
    private AudioSource CreateSource(SoundEntry entry, Transform parent, string prefix)
    {
        if (entry == null || entry.clips == null || entry.clips.Length == 0) return null;
        AudioClip clip = entry.clips[Random.Range(0, entry.clips.Length)];
        if (clip == null) return null;

        var go = new GameObject(prefix + clip.name);
        go.transform.SetParent(parent, false);
        AudioSource src = go.AddComponent<AudioSource>();
        src.playOnAwake           = false;
        src.clip                  = clip;
        src.volume                = entry.volume * masterVolume;
        src.outputAudioMixerGroup = sfxGroup;
        src.rolloffMode           = AudioRolloffMode.Linear;
        src.minDistance           = minDistance;
        src.maxDistance           = maxDistance;
        _voices.Add(new Voice { source = src, entryVolume = entry.volume });
        return src;
    }

    private IEnumerator FadeOutAndRelease(AudioSource source, float fadeSeconds)
    {
        float startVolume = source.volume;
        float elapsed     = 0f;
        // Real time, so loops still end while the game is paused. The source may die with its
        // parent at any point during the fade.
        while (elapsed < fadeSeconds && source != null)
        {
            elapsed      += Time.unscaledDeltaTime;
            source.volume = Mathf.Lerp(startVolume, 0f, elapsed / fadeSeconds);
            yield return null;
        }

        _stopping.Remove(source);
        if (source == null) yield break;
        source.Stop();
        Destroy(source.gameObject);
    }

    private void FadeListenerTo(float target, float duration)
    {
        if (_listenerFade != null) StopCoroutine(_listenerFade);
        _listenerFade = StartCoroutine(FadeListener(target, duration));
    }

    private IEnumerator FadeListener(float target, float duration)
    {
        float start   = AudioListener.volume;
        float elapsed = 0f;
        // Real time, so the fade runs on while timeScale is 0.
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            AudioListener.volume = Mathf.Lerp(start, target, elapsed / duration);
            yield return null;
        }
        AudioListener.volume = target;
        _listenerFade = null;
    }
}
