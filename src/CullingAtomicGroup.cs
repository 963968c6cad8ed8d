using UnityEngine;

/// <summary>
/// Marker component for a culling group. Holds no data of its own.
/// </summary>
[DisallowMultipleComponent]
public class CullingAtomicGroup : MonoBehaviour
{
}
