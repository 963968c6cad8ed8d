using UnityEngine;

/// <summary>
/// Per-level setup component for the co-op door puzzle scene.
///
/// Put one of these in the same GameObject as the CoopDoorSystem singleton,
/// OR in each level scene where the puzzle exists.
/// It wires up the Inspector references that the CoopDoorSystem needs at Awake.
/// </summary>
public class CoopDoorSceneSetup : MonoBehaviour
{
    [Header("Pressure Plates")]
    [Tooltip("PressurePlate component on the top-world pressure plate.")]
    [SerializeField] private PressurePlate topPlate;
    [Tooltip("PressurePlate component on the bottom-world pressure plate.")]
    [SerializeField] private PressurePlate bottomPlate;

    [Header("Doors")]
    [Tooltip("The child Transform of the top-world door that physically slides.")]
    [SerializeField] private Transform topDoor;
    [Tooltip("The child Transform of the bottom-world door that physically slides.")]
    [SerializeField] private Transform bottomDoor;

    [Header("Door Glow")]
    [Tooltip("MeshRenderers that glow when the TOP plate is occupied (one per door).")]
    [SerializeField] private MeshRenderer[] topGlowRenderers;
    [Tooltip("MeshRenderers that glow when the BOTTOM plate is occupied (one per door).")]
    [SerializeField] private MeshRenderer[] bottomGlowRenderers;

    [Header("Point Lights")]
    [Tooltip("Point Light that fades in behind the top door as it opens.")]
    [SerializeField] private Light topDoorPointLight;
    [Tooltip("Point Light that fades in behind the bottom door as it opens.")]
    [SerializeField] private Light bottomDoorPointLight;

    [Header("Debris Spawners")]
    [Tooltip("SandDebrisSpawner(s) triggered at the moment the doors unlock.")]
    [SerializeField] private SandDebrisSpawner[] debrisSpawners;

    /// <summary>
    /// Hands this level's references to the singleton while this object wakes up; nothing is handed
    /// over if no instance exists yet.
    /// </summary>
    private void Awake()
    {
        CoopDoorSystem.Instance?.SetupLevelReferences(this);
    }

    // ── Accessors read by CoopDoorSystem.SetupLevelReferences ────────────

    public PressurePlate TopPlate    => topPlate;
    public PressurePlate BottomPlate => bottomPlate;

    public Transform TopDoor    => topDoor;
    public Transform BottomDoor => bottomDoor;

    public MeshRenderer[] TopGlowRenderers    => topGlowRenderers;
    public MeshRenderer[] BottomGlowRenderers => bottomGlowRenderers;

    public Light TopDoorPointLight    => topDoorPointLight;
    public Light BottomDoorPointLight => bottomDoorPointLight;

    public SandDebrisSpawner[] DebrisSpawners => debrisSpawners;
}
