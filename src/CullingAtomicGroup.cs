using UnityEngine;

/// <summary>
/// Marker component for a culling group: everything under this GameObject is culled as one.
/// DistanceCullingManager switches the whole GameObject off when it is far from both characters,
/// and VisibilityManager hides all its renderers together when neither camera sees any of them.
/// Holds no data of its own.
/// </summary>
[DisallowMultipleComponent]
public class CullingAtomicGroup : MonoBehaviour
{
}
