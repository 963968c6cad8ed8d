using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Makes a SpriteMask mask a specific sprite at a unique sorting order so
/// the mask affects only its target and not other players standing nearby.
///
/// Setup: make this the child of the sprite it should mask.
/// No serialised fields required — the script finds its parent renderer
/// automatically and assigns a unique sorting order at play time to avoid
/// affecting every sprite at the same order number in the scene.
/// </summary>
[ExecuteAlways]
[RequireComponent(typeof(SpriteMask))]
public class TargetedSpriteMask : MonoBehaviour
{
    private const int UniqueOrderStart = 10000;
    private static readonly HashSet<int> ClaimedOrders = new HashSet<int>();

    private SpriteMask _mask;
    private SpriteRenderer _targetRenderer;
    private int _originalOrder;
    private bool _orderOverridden;
    private int _assignedOrder;

    private int _cachedOrder;
    private int _cachedLayerID;

    // ---------------------------------------------------------------------- //

    void OnEnable()
    {
        _mask = GetComponent<SpriteMask>();
        FindTargetRenderer();
        EnsureUniqueOrder();
        ApplyRange();
    }

    void OnDisable()
    {
        RestoreOriginalOrder();
    }

    void OnDestroy()
    {
        RestoreOriginalOrder();
    }

    void OnTransformParentChanged()
    {
        // The order is restored on the old parent's renderer before a new target is searched for.
        RestoreOriginalOrder();
        FindTargetRenderer();
        EnsureUniqueOrder();
        ApplyRange();
    }

    // ---------------------------------------------------------------------- //

    void Update()
    {
        // The range follows the target when its sorting order or layer is changed at run time.
        if (_targetRenderer != null &&
            (_targetRenderer.sortingOrder != _cachedOrder || _targetRenderer.sortingLayerID != _cachedLayerID))
            ApplyRange();
    }

    // ---------------------------------------------------------------------- //

    /// <summary>
    /// Called when a component is added, removed, or changed in the Inspector
    /// during Edit Mode.  Re-establishes the connection to the parent renderer
    /// so the sorting order is immediately correct.
    /// </summary>
    void OnValidate()
    {
        _mask = GetComponent<SpriteMask>();
        FindTargetRenderer();
        EnsureUniqueOrder();
        ApplyRange();
    }

    // ---------------------------------------------------------------------- //

    void FindTargetRenderer()
    {
        _targetRenderer = null;

        // The search stops at the nearest ancestor with a SpriteRenderer, skipping any ancestors
        // without one.
        for (Transform t = transform.parent; t != null; t = t.parent)
        {
            SpriteRenderer sr = t.GetComponent<SpriteRenderer>();
            if (sr != null)
            {
                _targetRenderer = sr;
                return;
            }
        }

        Debug.LogWarning($"[TargetedSpriteMask] No parent SpriteRenderer found for '{name}'. " +
                         "Make this GameObject a child of the sprite you want to mask.", this);
    }

    void EnsureUniqueOrder()
    {
        if (_targetRenderer == null) return;

        // The original order is captured only before the first override. Otherwise a later call
        // would record the assigned unique order as the original.
        if (!_orderOverridden)
        {
            _originalOrder = _targetRenderer.sortingOrder;
        }

        bool needsOverride = false;
        // Only active renderers are compared, so an inactive renderer sharing this order does not
        // trigger an override.
        SpriteRenderer[] allRenderers = Object.FindObjectsByType<SpriteRenderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        foreach (SpriteRenderer sr in allRenderers)
        {
            if (sr == _targetRenderer) continue;
            if (sr.sortingLayerID != _targetRenderer.sortingLayerID) continue;
            if (sr.sortingOrder == _targetRenderer.sortingOrder)
            {
                needsOverride = true;
                break;
            }
        }

        if (needsOverride)
        {
            // The previous claim is released before choosing a new order, so re-running this keeps
            // at most one claim per mask.
            if (_orderOverridden)
            {
                ClaimedOrders.Remove(_assignedOrder);
            }

            // Orders are claimed upward from 10000, taking the first free one. The static set is
            // shared by every mask in the domain, so no two overridden targets get the same order.
            int order = UniqueOrderStart;
            while (ClaimedOrders.Contains(order))
            {
                order++;
            }

            _targetRenderer.sortingOrder = order;
            _assignedOrder = order;
            _orderOverridden = true;
            ClaimedOrders.Add(order);
        }
    }

    void ApplyRange()
    {
        if (_mask == null || _targetRenderer == null) return;

        _cachedOrder = _targetRenderer.sortingOrder;
        _cachedLayerID = _targetRenderer.sortingLayerID;

        // Front is the target's order and back one below it, as the back bound is exclusive, both on
        // the target's layer, so the custom range covers exactly that one sorting slot.
        _mask.isCustomRangeActive = true;
        _mask.frontSortingOrder = _cachedOrder;
        _mask.backSortingOrder = _cachedOrder - 1;
        _mask.frontSortingLayerID = _cachedLayerID;
        _mask.backSortingLayerID = _cachedLayerID;
    }

    void RestoreOriginalOrder()
    {
        if (_orderOverridden && _targetRenderer != null)
        {
            _targetRenderer.sortingOrder = _originalOrder;
            ClaimedOrders.Remove(_assignedOrder);
            _orderOverridden = false;
        }
    }
}
