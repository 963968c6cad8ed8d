using UnityEngine;

/// <summary>
/// Feeds the two tracked characters' world positions into the grass
/// interactive receiver's globals each frame. Drop on a manager object
/// in scenes that contain interactive grass tiles.
///
/// Optional — if left without character references, no position data
/// is sent and interactive grass simply won't respond to anyone.
/// </summary>
public class GrassWindManager : MonoBehaviour
{
    /// <summary>
    /// IDs are cached once so each frame avoids a string lookup.
    /// </summary>
    private static readonly int PlayerPos0Id = Shader.PropertyToID("_GrassPlayerPos0");
    private static readonly int PlayerPos1Id = Shader.PropertyToID("_GrassPlayerPos1");

    [Tooltip("First tracked character (e.g., Divided_White). Feeds _GrassPlayerPos0.")]
    [SerializeField] private Transform character0;

    [Tooltip("Second tracked character (e.g., Divided_Black). Feeds _GrassPlayerPos1.")]
    [SerializeField] private Transform character1;

    void Update()
    {
        // An unassigned character sends nothing. The shader global keeps whatever value it last
        // received, which may come from an earlier assignment or another scene.
        if (character0 != null)
            Shader.SetGlobalVector(PlayerPos0Id, character0.position);
        if (character1 != null)
            Shader.SetGlobalVector(PlayerPos1Id, character1.position);
    }
}
