/*
 * Keeps one live instance that tracks registered LightZSource components and, every LateUpdate,
 * copies up to eight of their world positions into a fixed Vector4 buffer sent to shaders as a
 * global array plus a count. Sources are added and removed through Register and Unregister.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Singleton MonoBehaviour that collects all registered LightZSource positions
/// each LateUpdate and pushes them as global shader properties.
/// </summary>
public class LightPositionBroadcaster : MonoBehaviour
{
    public static LightPositionBroadcaster Instance { get; private set; }

    private const int MaxLights = 8;
    private static readonly int ZLightPositionsId = Shader.PropertyToID("_ZLightPositions");
    private static readonly int ZLightCountId     = Shader.PropertyToID("_ZLightCount");

    private readonly List<LightZSource> _registeredLights = new List<LightZSource>();
    private readonly Vector4[]          _positionBuffer   = new Vector4[MaxLights];

    private void Awake()
    {
        // A second copy destroys its own GameObject, so the first stays as Instance.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    private void OnDestroy()
    {
        // Only the current singleton clears Instance, so a destroyed duplicate leaves it intact.
        if (Instance == this) Instance = null;
    }

    public void Register(LightZSource source)
    {
        // Duplicates are ignored, so each source takes one slot.
        if (!_registeredLights.Contains(source))
            _registeredLights.Add(source);
    }

    public void Unregister(LightZSource source)
    {
        _registeredLights.Remove(source);
    }

    public int RegisteredCount => _registeredLights.Count;

    private void LateUpdate()
    {
        PushToShader();
    }

    private void PushToShader()
    {
        // For example, 11 registered sources give a count of 8, and the later ones are ignored.
        int count = Mathf.Min(_registeredLights.Count, MaxLights);

        for (int i = 0; i < count; i++)
        {
            // A null entry is skipped, and its slot keeps its earlier value.
            if (_registeredLights[i] == null) continue;
            Vector3 pos = _registeredLights[i].transform.position;
            _positionBuffer[i] = new Vector4(pos.x, pos.y, pos.z, 0f);
        }

        Shader.SetGlobalVectorArray(ZLightPositionsId, _positionBuffer);
        Shader.SetGlobalInt(ZLightCountId, count);
    }
}
