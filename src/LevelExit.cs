using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Place on any GameObject with a trigger collider to create a level exit zone.
///
/// SINGLE PLAYER  — one LevelExit, requiredCount = 1.
///   Attach to a GO with a trigger BoxCollider at the level's exit door.
///
/// CO-OP PLATFORM — two LevelExit components, one per surface, each referencing the other as a
///                  partner. requiredCount = 1 on each.
///                  Drag one GameObject's LevelExit script into the other's "Partner Exits" slot.
///                  The transition only fires when both zones simultaneously hold a valid tagged
///                  object and the configurable delay has elapsed.
///                  Designers set this easily in the Inspector with no code changes.
/// </summary>
public class LevelExit : MonoBehaviour
{
    [Tooltip("Tags that count as valid occupants. Typically { \"Player\" }.")]
    [SerializeField] private string[] requiredTags = { "Player" };

    [Tooltip("How many tagged objects must be inside THIS trigger simultaneously.")]
    [SerializeField] private int requiredCount = 1;

    [Tooltip("Other LevelExit zones that must ALSO be satisfied at the same time. " +
             "Link the two platform exits to each other here.")]
    [SerializeField] private LevelExit[] partnerExits;

    [Tooltip("Seconds all zones must remain satisfied before the transition fires.")]
    [SerializeField] private float activationDelay = 0.5f;

    [Tooltip("Scene to load. Must exactly match the name in Build Settings.")]
    [SerializeField] private string targetScene = "01 MainMenu";

    [Tooltip("Seconds to fade to black before loading.")]
    [SerializeField] private float fadeDuration = 0.8f;

    private readonly System.Collections.Generic.HashSet<GameObject> _inside
        = new System.Collections.Generic.HashSet<GameObject>();

    private int   _insideCount;
    private float _holdTimer;
    private bool  _triggered;

    // ── Public ────────────────────────────────────────────────────────────────

    public bool IsSatisfied => _insideCount >= requiredCount;

    // ── Trigger events ────────────────────────────────────────────────────────

    private void OnTriggerEnter(Collider other)
    {
        if (!IsRequiredTag(other.gameObject)) return;
        // The HashSet ignores a second enter from the same object, so one object is never counted
        // twice.
        if (_inside.Add(other.gameObject)) _insideCount++;
    }

    private void OnTriggerExit(Collider other)
    {
        // Objects that were never added, such as untagged ones, do not change the count.
        if (_inside.Remove(other.gameObject))
        {
            _insideCount--;
            // Any occupant leaving resets the hold, even while the zone stays satisfied.
            _holdTimer = 0f; // require full hold time again after re-entry
        }
    }

    // ── Update ────────────────────────────────────────────────────────────────

    private void Update()
    {
        if (_triggered) return;

        // Each exit keeps its own timer, so in a linked pair both exits run this check and
        // whichever reaches the delay first triggers.
        if (!AllZonesSatisfied()) { _holdTimer = 0f; return; }

        _holdTimer += Time.deltaTime;
        // With the default 0.5 s delay at 60 fps, about 30 consecutive satisfied frames are
        // needed.
        if (_holdTimer >= activationDelay)
            Trigger();
    }

    private bool AllZonesSatisfied()
    {
        if (!IsSatisfied) return false;
        // With no partners assigned, this zone alone decides the transition.
        if (partnerExits == null) return true;
        foreach (var partner in partnerExits)
            if (partner != null && !partner.IsSatisfied) return false;
        return true;
    }

    // ── Transition ────────────────────────────────────────────────────────────

    private void Trigger()
    {
        // Set first so Update never triggers again while the load or fade is running. Partners are
        // marked too, so a linked pair loads once.
        _triggered = true;
        if (partnerExits != null)
            foreach (var partner in partnerExits)
                if (partner != null) partner._triggered = true;

        if (LevelManager.Instance != null)
        {
            // LevelManager, when it exists, takes priority over targetScene, which is then
            // ignored.
            LevelManager.Instance.LoadNextLevel();
            return;
        }

        // No LevelManager — do our own fade then load the named scene directly.
        StartCoroutine(FadeAndLoad());
    }

    private System.Collections.IEnumerator FadeAndLoad()
    {
        var go    = new GameObject("LevelExitFade");
        // The fade canvas belongs to this scene, so the scene load removes it and the next scene
        // shows.

        var canvas          = go.AddComponent<Canvas>();
        canvas.renderMode   = RenderMode.ScreenSpaceOverlay;
        // A high sorting order keeps the black panel above other overlay canvases.
        canvas.sortingOrder = 999;
        go.AddComponent<UnityEngine.UI.CanvasScaler>();

        var panelGo  = new GameObject("FadePanel");
        panelGo.transform.SetParent(go.transform, false);
        var rect     = panelGo.AddComponent<RectTransform>();
        rect.anchorMin  = Vector2.zero;
        rect.anchorMax  = Vector2.one;
        // Stretch anchors with a zero size delta make the panel fill the whole canvas.
        rect.sizeDelta  = Vector2.zero;

        var img              = panelGo.AddComponent<UnityEngine.UI.Image>();
        img.color            = new Color(0f, 0f, 0f, 0f);
        // A raycast target blocks UI clicks while the fade runs.
        img.raycastTarget    = true;

        float elapsed = 0f;
        // If fadeDuration is zero or negative the loop is skipped and the screen goes black at
        // once.
        while (elapsed < fadeDuration)
        {
            elapsed    += Time.deltaTime;
            img.color   = new Color(0f, 0f, 0f, Mathf.Clamp01(elapsed / fadeDuration));
            yield return null;
        }

        // This sets alpha to exactly 1, since the last frame of the loop can fall short of it.
        img.color = new Color(0f, 0f, 0f, 1f);
        SceneManager.LoadScene(targetScene);
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private bool IsRequiredTag(GameObject go)
    {
        foreach (string tag in requiredTags)
            if (go.CompareTag(tag)) return true;
        return false;
    }

    // ── Gizmos ────────────────────────────────────────────────────────────────

    private void OnDrawGizmosSelected()
    {
        // IsSatisfied is only updated by trigger events, so outside Play mode the gizmo always
        // shows orange.
        Gizmos.color = IsSatisfied ? Color.green : new Color(1f, 0.5f, 0f, 0.6f);
        Gizmos.matrix = transform.localToWorldMatrix;

        var col = GetComponent<BoxCollider>();
        // Only a trigger BoxCollider is drawn, in local space through the object's matrix.
        if (col != null && col.isTrigger)
            Gizmos.DrawWireCube(col.center, col.size);
    }
}
