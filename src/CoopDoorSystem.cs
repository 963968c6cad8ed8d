using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Singleton that opens the level's co-op doors once both pressure plates are held.
///
/// The level's plates, doors, glow renderers, lights and debris come from a CoopDoorSceneSetup:
/// it hands them over in its own Awake, and when it woke before this system, Start looks it up.
///
/// Every frame each plate is checked for a Player character standing on it, and the plate is told
/// through PressurePlate.OnPlateEntered / OnPlateExited. Each plate lights its own glow renderers
/// on the doors. The first frame both plates are held, the doors unlock (IsUnlocked): the debris
/// bursts, both doors slide open with a rumble of ScreenShakeManager's co-op door shakes while
/// their point lights fade in, and once they are fully open OnDoorsFullyOpen is raised, once.
/// The doors stay open whatever the plates do afterwards.
/// </summary>
public class CoopDoorSystem : MonoBehaviour
{
    public static CoopDoorSystem Instance { get; private set; }

    [Header("Plates")]
    [Tooltip("How far above a plate's top a character still counts as standing on it.")]
    [SerializeField] private float plateDetectionHeight = 0.5f;

    [Header("Doors")]
    [Tooltip("Local-space axis along which both doors slide. (0, 1, 0) = slide up.")]
    [SerializeField] private Vector3 doorOpenAxis = new Vector3(0f, 1f, 0f);
    [Tooltip("Distance in world units each door travels.")]
    [SerializeField] private float doorOpenDistance = 4f;
    [Tooltip("Seconds the doors take to reach the fully open position.")]
    [SerializeField] private float doorOpenDuration = 3f;

    [Header("Door Glow")]
    [Tooltip("HDR emission colour of the door glow renderers.")]
    [ColorUsage(showAlpha: true, hdr: true)]
    [SerializeField] private Color glowColor = new Color(0f, 4.80317f, 10.793f, 1f);
    [Tooltip("Seconds for a plate's door glow to fade fully in or out.")]
    [SerializeField] private float glowFadeDuration = 0.6f;

    [Header("Screen-shake")]
    [Tooltip("Seconds between the rumble pulses while the doors slide.")]
    [SerializeField] private float shakePulseInterval = 0.08f;

    /// <summary>True from the moment both plates unlock the doors.</summary>
    public bool IsUnlocked { get; private set; }

    /// <summary>Raised once, when both doors have finished opening.</summary>
    public event Action OnDoorsFullyOpen;

    private static readonly int EmissionColorID = Shader.PropertyToID("_EmissionColor");

    private CoopDoorSceneSetup _setup;

    // ── Runtime state ─────────────────────────────────────────────────────────
    private bool       _topHeld;
    private bool       _bottomHeld;
    private float      _topGlow;
    private float      _bottomGlow;
    private Material[] _topGlowMats;
    private Material[] _bottomGlowMats;
    private float      _topLightIntensity;
    private float      _bottomLightIntensity;
    private readonly Collider[] _overlaps = new Collider[32];

    // ── Lifecycle ─────────────────────────────────────────────────────────────

    private void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
    }

    private void Start()
    {
        // A setup that woke before this system found no instance to hand itself to.
        if (_setup == null)
        {
            CoopDoorSceneSetup found = FindFirstObjectByType<CoopDoorSceneSetup>();
            if (found != null) SetupLevelReferences(found);
        }
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
        DestroyMats(_topGlowMats);
        DestroyMats(_bottomGlowMats);
    }

    private void Update()
    {
        if (_setup == null) return;

        // Plate occupancy: the plates are told only on a change.
        _topHeld    = UpdatePlate(_setup.TopPlate,    _topHeld);
        _bottomHeld = UpdatePlate(_setup.BottomPlate, _bottomHeld);

        // Each plate's glow follows its own occupancy, and stays lit once the doors are unlocked.
        _topGlow    = FadeGlow(_topGlowMats,    _topGlow,    _topHeld    || IsUnlocked);
        _bottomGlow = FadeGlow(_bottomGlowMats, _bottomGlow, _bottomHeld || IsUnlocked);

        if (!IsUnlocked && _topHeld && _bottomHeld)
            Unlock();
    }

    // ── Public API ────────────────────────────────────────────────────────────

    /// <summary>Hands the system the level's plates, doors, glow, lights and debris.</summary>
    public void SetupLevelReferences(CoopDoorSceneSetup setup)
    {
        if (setup == null || setup == _setup) return;
        _setup = setup;

        // The door glow starts dark; each renderer gets its own material copy to light.
        DestroyMats(_topGlowMats);
        DestroyMats(_bottomGlowMats);
        _topGlowMats    = InstanceGlowMats(setup.TopGlowRenderers);
        _bottomGlowMats = InstanceGlowMats(setup.BottomGlowRenderers);
        _topGlow = _bottomGlow = 0f;

        // The lights start off; their authored intensity is what they fade in to.
        _topLightIntensity    = DimLight(setup.TopDoorPointLight);
        _bottomLightIntensity = DimLight(setup.BottomDoorPointLight);
    }

    // ── Plates ────────────────────────────────────────────────────────────────

    private bool UpdatePlate(PressurePlate plate, bool wasHeld)
    {
        if (plate == null) return false;
        bool held = IsCharacterOnPlate(plate);
        if (held == wasHeld) return held;

        if (held)
        {
            plate.OnPlateEntered();
            GameAudioManager.Instance?.Play(GameAudioManager.Instance.pressurePlateDown, plate.transform.position);
        }
        else
        {
            plate.OnPlateExited();
            GameAudioManager.Instance?.Play(GameAudioManager.Instance.pressurePlateUp, plate.transform.position);
        }
        return held;
    }

    /// <summary>
    /// True while a Player character's solid collider is inside the plate's box, raised by
    /// plateDetectionHeight above its top. The box is the plate's colliders (or, with none, its
    /// renderers).
    /// </summary>
    private bool IsCharacterOnPlate(PressurePlate plate)
    {
        if (!TryGetPlateBounds(plate, out Bounds zone)) return false;
        zone.Encapsulate(zone.max + new Vector3(0f, plateDetectionHeight, 0f));

        int count = Physics.OverlapBoxNonAlloc(zone.center, zone.extents, _overlaps, Quaternion.identity,
            ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Collider col = _overlaps[i];
            if (col.transform.IsChildOf(plate.transform)) continue;
            Movement character = col.GetComponentInParent<Movement>();
            if (character != null && character.CompareTag("Player")) return true;
        }
        return false;
    }

    private static bool TryGetPlateBounds(PressurePlate plate, out Bounds bounds)
    {
        bounds = default;
        bool any = false;
        foreach (Collider c in plate.GetComponentsInChildren<Collider>())
        {
            if (!any) { bounds = c.bounds; any = true; }
            else bounds.Encapsulate(c.bounds);
        }
        if (any) return true;

        foreach (Renderer r in plate.GetComponentsInChildren<Renderer>())
        {
            if (!any) { bounds = r.bounds; any = true; }
            else bounds.Encapsulate(r.bounds);
        }
        return any;
    }

    // ── Unlock and door opening ───────────────────────────────────────────────

    private void Unlock()
    {
        IsUnlocked = true;

        if (_setup.DebrisSpawners != null)
            foreach (SandDebrisSpawner spawner in _setup.DebrisSpawners)
                spawner?.Spawn();

        StartCoroutine(OpenDoors());
    }

    private IEnumerator OpenDoors()
    {
        Transform topDoor    = _setup.TopDoor;
        Transform bottomDoor = _setup.BottomDoor;
        Light     topLight   = _setup.TopDoorPointLight;
        Light     botLight   = _setup.BottomDoorPointLight;

        Vector3 topStart = topDoor    != null ? topDoor.position    : Vector3.zero;
        Vector3 botStart = bottomDoor != null ? bottomDoor.position : Vector3.zero;
        Vector3 topEnd   = topStart + OpenDirection(topDoor)    * doorOpenDistance;
        Vector3 botEnd   = botStart + OpenDirection(bottomDoor) * doorOpenDistance;

        if (topLight != null) topLight.enabled = true;
        if (botLight != null) botLight.enabled = true;

        // One slide loop on each door, so it is heard from either half of the screen.
        AudioSource topLoop = StartSlideLoop(topDoor);
        AudioSource botLoop = StartSlideLoop(bottomDoor);

        // The initial thud as the doors start moving.
        ScreenShakeManager.Instance?.ShakeCoopDoorBurst();

        float elapsed   = 0f;
        float nextPulse = shakePulseInterval;
        while (elapsed < doorOpenDuration)
        {
            elapsed += Time.deltaTime;
            // SmoothStep eases both ends of the slide; the lights follow the same curve.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / doorOpenDuration));
            if (topDoor    != null) topDoor.position    = Vector3.Lerp(topStart, topEnd, t);
            if (bottomDoor != null) bottomDoor.position = Vector3.Lerp(botStart, botEnd, t);
            if (topLight   != null) topLight.intensity  = _topLightIntensity    * t;
            if (botLight   != null) botLight.intensity  = _bottomLightIntensity * t;

            // Light rumble pulses while the doors are moving.
            if (elapsed >= nextPulse)
            {
                nextPulse += shakePulseInterval;
                ScreenShakeManager.Instance?.ShakeCoopDoorPulse();
            }
            yield return null;
        }

        // Snapped to the end, since the last frame can stop short of it.
        if (topDoor    != null) topDoor.position    = topEnd;
        if (bottomDoor != null) bottomDoor.position = botEnd;
        if (topLight   != null) topLight.intensity  = _topLightIntensity;
        if (botLight   != null) botLight.intensity  = _bottomLightIntensity;

        GameAudioManager.Instance?.StopLoop(topLoop, 0.3f);
        GameAudioManager.Instance?.StopLoop(botLoop, 0.3f);

        // The arrival punch as the doors finish opening.
        ScreenShakeManager.Instance?.ShakeCoopDoorOpened();

        OnDoorsFullyOpen?.Invoke();
    }

    /// <summary>The open axis in world space: through the door's parent when it has one.</summary>
    private Vector3 OpenDirection(Transform door)
    {
        if (door == null) return Vector3.zero;
        return door.parent != null
            ? door.parent.TransformDirection(doorOpenAxis.normalized)
            : doorOpenAxis.normalized;
    }

    private static AudioSource StartSlideLoop(Transform door)
    {
        if (door == null || GameAudioManager.Instance == null) return null;
        return GameAudioManager.Instance.PlayLoop(GameAudioManager.Instance.doorSlideLoop, door, null);
    }

    // ── Glow and lights ───────────────────────────────────────────────────────

    private static Material[] InstanceGlowMats(MeshRenderer[] renderers)
    {
        if (renderers == null) return Array.Empty<Material>();
        var mats = new Material[renderers.Length];
        for (int i = 0; i < renderers.Length; i++)
        {
            // Reading .material gives the renderer its own copy, so the shared material is untouched.
            Material m = renderers[i] != null ? renderers[i].material : null;
            if (m == null) continue;
            m.EnableKeyword("_EMISSION");
            m.SetColor(EmissionColorID, Color.black);
            mats[i] = m;
        }
        return mats;
    }

    /// <summary>Moves a glow level toward on or off and writes it to the materials when it changed.</summary>
    private float FadeGlow(Material[] mats, float level, bool on)
    {
        float target = on ? 1f : 0f;
        if (level == target) return level;

        // A duration of zero or less switches the glow at once.
        level = glowFadeDuration > 0f
            ? Mathf.MoveTowards(level, target, Time.deltaTime / glowFadeDuration)
            : target;

        Color emission = glowColor * level;
        if (mats != null)
            foreach (Material m in mats)
                m?.SetColor(EmissionColorID, emission);
        return level;
    }

    /// <summary>Switches a light off at zero intensity and returns the intensity it was authored with.</summary>
    private static float DimLight(Light light)
    {
        if (light == null) return 0f;
        float authored = light.intensity;
        light.intensity = 0f;
        light.enabled   = false;
        return authored;
    }

    private static void DestroyMats(Material[] mats)
    {
        if (mats == null) return;
        foreach (Material m in mats)
            if (m != null) Destroy(m);
    }
}
