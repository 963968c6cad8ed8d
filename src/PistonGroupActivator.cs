using System.Collections.Generic;
using UnityEngine;
/// <summary>
/// Proximity detector that controls a group of StonePistonTrap objects as a unit.
/// Pistons start disabled so they don't all trigger on arrival at a checkpoint —
/// this group activates them individually as the character walks through the area.
/// Attach to a parent GameObject; pistons are found automatically as children.
/// </summary>
public class PistonGroupActivator : MonoBehaviour
{
    [Header("Detection")]
    [Tooltip("Which character triggers this group.")]
    [SerializeField] private CharacterTarget targetCharacter = CharacterTarget.Bottom;

    [Tooltip("Horizontal radius (XZ) of the cylindrical detection zone.")]
    [SerializeField] private float detectionRadius = 20f;

    [Tooltip("Total height of the cylindrical detection zone.")]
    [SerializeField] private float detectionHeight = 30f;

    [Tooltip("World-space offset from this transform's position used as the detection centre.")]
    [SerializeField] private Vector3 detectionOffset = Vector3.zero;

    [Header("Settings")]
    [Tooltip("When false (default) pistons start disabled and only activate on proximity. " +
             "Enable to have pistons running from the start regardless of proximity.")]
    [SerializeField] private bool startActive = false;

    [Tooltip("Tag used to identify player characters.")]
    [SerializeField] private string playerTag = "Player";
    public enum CharacterTarget
    {
        Top,
        Bottom,
        Any,
    }

    private StonePistonTrap[] _pistons;
    private Movement[] _characters;
    private bool _isActive;

    private void Awake()
    {
        // Ensure a culling group exists before any piston's Awake runs registration.
        if (GetComponent<CullingAtomicGroup>() == null)
            gameObject.AddComponent<CullingAtomicGroup>();
    }

    private void Start()
    {
        // Passing true also collects pistons on inactive children.
        _pistons = GetComponentsInChildren<StonePistonTrap>(true);

        Movement[] all = FindObjectsByType<Movement>(FindObjectsSortMode.None);
        List<Movement> matches = new();
        foreach (Movement c in all)
        {
            if (!c.CompareTag(playerTag)) continue;
            // Characters are sorted only once, by height at Start: y >= 0 counts as top, and y
            // exactly 0 is top. Later moves across y = 0 are not re-sorted.
            bool isTop = c.transform.position.y >= 0f;
            if (targetCharacter == CharacterTarget.Top    &&  isTop)  matches.Add(c);
            if (targetCharacter == CharacterTarget.Bottom && !isTop)  matches.Add(c);
            // CharacterTarget.Any matches both.
            if (targetCharacter == CharacterTarget.Any)               matches.Add(c);
        }
        // If no tagged character matches, this stays empty and proximity never activates the
        // group.
        _characters = matches.ToArray();

        SetActive(startActive);
    }

    private void Update()
    {
        // With startActive the pistons run regardless of proximity.
        bool shouldBeActive = startActive || IsCharacterInRange();
        // Pistons are called only when the state changes, so Activate and RequestDeactivation run
        // once per change, not every frame.
        if (shouldBeActive != _isActive)
            SetActive(shouldBeActive);
    }

    private void SetActive(bool active)
    {
        _isActive = active;
        if (_pistons == null) return;
        foreach (StonePistonTrap piston in _pistons)
        {
            if (piston == null) continue;
            if (active) piston.Activate();
            else piston.RequestDeactivation();
        }
    }

    private bool IsCharacterInRange()
    {
        // Before Start fills the list, this reports out of range.
        if (_characters == null) return false;

        Vector3 center = transform.position + detectionOffset;
        // Squared distances are compared to avoid a square root. For example, radius 20 gives 400.
        float radiusSq = detectionRadius * detectionRadius;
        // The cylinder is centred on center. Height 30 reaches 15 above and 15 below it.
        float halfH    = detectionHeight * 0.5f;

        foreach (Movement c in _characters)
        {
            if (c == null) continue;
            Vector3 delta = c.transform.position - center;
            float horizSq = delta.x * delta.x + delta.z * delta.z;
            // Both limits are inclusive, so a character exactly on the rim counts as in range.
            if (horizSq <= radiusSq && Mathf.Abs(delta.y) <= halfH)
                return true;
        }
        return false;
    }
}
