/*
 * Covers the screen in black at scene start and fades it out over fadeInDuration seconds, building
 * and then destroying its own overlay canvas; it does nothing when LevelManager.Instance is set.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Fades the scene in from black when the scene loads.
/// Does nothing when a LevelManager instance is present.
/// </summary>
public class SceneFadeIn : MonoBehaviour
{
    [Tooltip("Duration of the fade from black to transparent.")]
    [SerializeField] private float fadeInDuration = 0.8f;

    private void Start()
    {
        if (LevelManager.Instance != null)
            return;
        StartCoroutine(FadeRoutine());
    }

    private System.Collections.IEnumerator FadeRoutine()
    {
        var canvasGo = new GameObject("SceneFadeInCanvas");
        var canvas   = canvasGo.AddComponent<Canvas>();
        canvas.renderMode   = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 999;
        canvasGo.AddComponent<CanvasScaler>();

        var panelGo = new GameObject("FadePanel");
        panelGo.transform.SetParent(canvasGo.transform, false);
        var rect = panelGo.AddComponent<RectTransform>();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
        rect.anchoredPosition = Vector2.zero;

        var img = panelGo.AddComponent<Image>();
        img.color = new Color(0, 0, 0, 1);
        // Blocks clicks on any UI beneath until the canvas is destroyed.
        img.raycastTarget = true;

        float elapsed = 0f;
        while (elapsed < fadeInDuration)
        {
            elapsed += Time.deltaTime;
            // Alpha falls linearly: with 0.8 s total and 0.4 s elapsed it is 1 - 0.5 = 0.5; a zero
            // or negative duration skips the loop and removes the panel at once.
            img.color = new Color(0, 0, 0, 1f - Mathf.Clamp01(elapsed / fadeInDuration));
            yield return null;
        }

        Destroy(canvasGo);
    }
}
