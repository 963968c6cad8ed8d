using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Manages the dual-character end-of-game sequence.
///
/// Each player enters their corridor's end trigger and immediately sees a waiting overlay
/// showing "Waiting for …" above the other character's name. Both overlays simultaneously
/// drive a proximity-based fade — closer to the trigger = more opaque — so characters at
/// the ends always get a clear visual signal. Once both characters are simultaneously
/// inside their respective triggers, all switching stops, all audio fades out over 1.5 s,
/// a 1.5 s full-screen fade to black sweeps the screen (covering all UI), and the level fades in.
/// </summary>
public class EndSequenceTrigger : MonoBehaviour
{
    [Header("Characters")]
    [Tooltip("Movement component of the top character (Lumo).")]
    [SerializeField] private Movement topCharacter;
    [Tooltip("Movement component of the bottom character (Umbra).")]
    [SerializeField] private Movement bottomCharacter;

    [Header("End Triggers")]
    [Tooltip("EndTriggerReceiver at the far end of the top corridor.")]
    [SerializeField] private EndTriggerReceiver topEndReceiver;
    [Tooltip("EndTriggerReceiver at the far end of the bottom corridor.")]
    [SerializeField] private EndTriggerReceiver bottomEndReceiver;

    [Header("Proximity Fade")]
    [Tooltip("Horizontal world-unit distance from the end trigger at which the fade begins. " +
             "The panel reaches full black exactly at the trigger position.")]
    [SerializeField] private float fadeStartDistance = 20f;

    [Header("Commit Fade")]
    [Tooltip("Duration of the full-screen fade to black that plays once both characters are " +
             "simultaneously inside their triggers. This fade covers all UI.")]
    [SerializeField] private float finalFadeDuration = 1.5f;

    [Header("Waiting Text")]
    [Tooltip("TMP font asset for the 'Waiting for…' labels. " +
             "Assign the same bold font used in the ability popup and pause menu.")]
    [SerializeField] private TMP_FontAsset waitingTextFont;
    [Tooltip("Display name of the top character shown in the bottom panel's waiting text.")]
    [SerializeField] private string topCharacterName = "Lumo";
    [Tooltip("Display name of the bottom character shown in the top panel's waiting text.")]
    [SerializeField] private string bottomCharacterName = "Umbra";
    [Tooltip("Seconds between each dot appearing in the waiting dot animation.")]
    [SerializeField] private float dotFlashInterval = 0.5f;
    [Tooltip("Font size of the waiting label.")]
    [SerializeField] private float waitingTextFontSize = 36f;

    private Canvas _canvas;
    private Image  _topPanel;
    private Image  _bottomPanel;
    private Image  _finalFadePanel;

    private TMP_Text _topText;
    private TMP_Text _bottomText;

    private bool _topInTrigger;
    private bool _bottomInTrigger;
    // Colliders of each character inside its trigger; the flag clears when the last one leaves.
    private int _topCollidersIn;
    private int _bottomCollidersIn;
    private bool _sequenceStarted;
    private Coroutine _topDotRoutine;
    private Coroutine _bottomDotRoutine;

    private void Awake()
    {
        BuildCanvas();
    }

    private void Start()
    {
        if (topEndReceiver != null)
        {
            topEndReceiver.TriggerEntered += OnTopEntered;
            topEndReceiver.TriggerExited  += OnTopExited;
        }

        if (bottomEndReceiver != null)
        {
            bottomEndReceiver.TriggerEntered += OnBottomEntered;
            bottomEndReceiver.TriggerExited  += OnBottomExited;
        }
    }

    private void OnDestroy()
    {
        if (topEndReceiver != null)
        {
            topEndReceiver.TriggerEntered -= OnTopEntered;
            topEndReceiver.TriggerExited  -= OnTopExited;
        }

        if (bottomEndReceiver != null)
        {
            bottomEndReceiver.TriggerEntered -= OnBottomEntered;
            bottomEndReceiver.TriggerExited  -= OnBottomExited;
        }
    }

    /// <summary>
    /// Once the final sequence starts, this returns early, so the panels keep the alpha they had
    /// and the trigger flags are never re-read.
    /// </summary>
    private void Update()
    {
        if (_sequenceStarted) return;

        DriveProximityFade(topCharacter,    topEndReceiver,    _topPanel,    _topInTrigger);
        DriveProximityFade(bottomCharacter, bottomEndReceiver, _bottomPanel, _bottomInTrigger);

        // The check runs every frame rather than in the enter handlers, so whichever character
        // arrives second starts the sequence on the next Update.
        if (_topInTrigger && _bottomInTrigger)
            BeginFinalSequence();
    }

    // -------------------------------------------------------------------------

    private void DriveProximityFade(
        Movement character,
        EndTriggerReceiver receiver,
        Image panel,
        bool inTrigger)
    {
        if (character == null || receiver == null || panel == null) return;

        float alpha;
        if (inTrigger)
        {
            alpha = 1f;
        }
        else
        {
            // Scale from fade start distance (0 opacity) to trigger position (1 opacity).
            float dist = Mathf.Abs(character.transform.position.x - receiver.transform.position.x);
            // The Max guards against division by zero when fadeStartDistance is 0 or negative.
            // Example: with 20, a character 5 units away gives alpha 1 - 0.25 = 0.75, and anything
            // 20 or more units away gives 0.
            alpha = 1f - Mathf.Clamp01(dist / Mathf.Max(fadeStartDistance, 0.001f));
        }

        var c = panel.color;
        c.a = alpha;
        panel.color = c;
    }

    // -------------------------------------------------------------------------

    private void OnTopEntered(Collider other)
    {
        // A second collider of the same character entering is only counted, so it doesn't start a
        // second dot coroutine and lose the handle to the first.
        if (_sequenceStarted) return;
        if (!BelongsTo(other, topCharacter)) return;
        if (_topCollidersIn++ > 0) return;

        _topInTrigger = true;
        ShowWaitingText(_topText, bottomCharacterName, ref _topDotRoutine);
    }

    private void OnTopExited(Collider other)
    {
        // The flag clears only when the last of the character's colliders has left the trigger.
        if (_sequenceStarted || !_topInTrigger) return;
        if (!BelongsTo(other, topCharacter)) return;
        if (--_topCollidersIn > 0) return;

        _topInTrigger = false;
        HideWaitingText(_topText, ref _topDotRoutine);
    }

    private void OnBottomEntered(Collider other)
    {
        if (_sequenceStarted) return;
        if (!BelongsTo(other, bottomCharacter)) return;
        if (_bottomCollidersIn++ > 0) return;

        _bottomInTrigger = true;
        ShowWaitingText(_bottomText, topCharacterName, ref _bottomDotRoutine);
    }

    private void OnBottomExited(Collider other)
    {
        if (_sequenceStarted || !_bottomInTrigger) return;
        if (!BelongsTo(other, bottomCharacter)) return;
        if (--_bottomCollidersIn > 0) return;

        _bottomInTrigger = false;
        HideWaitingText(_bottomText, ref _bottomDotRoutine);
    }

    private static bool BelongsTo(Collider col, Movement character)
    {
        if (character == null) return false;
        // Children count so that colliders on child objects of the character still match.
        return col.transform == character.transform || col.transform.IsChildOf(character.transform);
    }

    // -------------------------------------------------------------------------

    private void ShowWaitingText(TMP_Text label, string waitingForName, ref Coroutine dotRoutine)
    {
        if (label == null) return;
        label.gameObject.SetActive(true);
        // The returned handle is stored by ref so HideWaitingText can stop this exact coroutine
        // later.
        dotRoutine = StartCoroutine(AnimateDotsRoutine(label, "Waiting for " + waitingForName));
    }

    private void HideWaitingText(TMP_Text label, ref Coroutine dotRoutine)
    {
        if (dotRoutine != null)
        {
            StopCoroutine(dotRoutine);
            dotRoutine = null;
        }
        if (label != null)
            label.gameObject.SetActive(false);
    }

    private IEnumerator AnimateDotsRoutine(TMP_Text label, string baseText)
    {
        int dotCount = 0;
        while (true)
        {
            // The dots cycle through 0, 1, 2, 3 and back to 0, so the label grows to three dots
            // and then resets.
            label.text = baseText + new string('.', dotCount);
            dotCount = (dotCount + 1) % 4;
            yield return new WaitForSeconds(dotFlashInterval);
        }
    }

    // -------------------------------------------------------------------------

    private void BeginFinalSequence()
    {
        // Set first so the enter and exit handlers and Update ignore everything from here on,
        // including exits caused by freezing.
        _sequenceStarted = true;

        HideWaitingText(_topText,    ref _topDotRoutine);
        HideWaitingText(_bottomText, ref _bottomDotRoutine);

        // Stop all character movement and switching.
        FreezeCharacter(topCharacter);
        FreezeCharacter(bottomCharacter);
        CharacterSwitchManager.Instance?.SetSwitchingEnabled(false);

        // Fade all audio to silence over the same window as the visual fade.
        GameAudioManager.Instance?.FadeOutAll(finalFadeDuration);

        StartCoroutine(FinalSequenceRoutine());
    }

    private IEnumerator FinalSequenceRoutine()
    {
        // Raise the Canvas above the other UI so the final fade paints over all of it.
        _canvas.sortingOrder = 1001;

        var c = _finalFadePanel.color;
        float elapsed = 0f;

        while (elapsed < finalFadeDuration)
        {
            // Because this uses scaled time, a zero timeScale would stall the fade.
            elapsed += Time.deltaTime;
            c.a = Mathf.Clamp01(elapsed / finalFadeDuration);
            _finalFadePanel.color = c;
            yield return null;
        }

        c.a = 1f;
        _finalFadePanel.color = c;

        // Anchor LevelManager's screen fade at full black before hiding our Canvas so the
        // screen remains black, then hand off to LevelManager's outro cutscene and load.
        LevelManager.Instance?.SetFadeOpaque();
        _canvas.gameObject.SetActive(false);
        LevelManager.Instance?.PlayOutroCutsceneThenLoad();
    }

    private static void FreezeCharacter(Movement movement)
    {
        if (movement == null) return;
        // Input is cleared before it is disabled, so a held direction doesn't stay latched in
        // Movement.
        movement.ClearInput();
        movement.inputEnabled = false;

        Rigidbody rb = movement.GetComponent<Rigidbody>();
        if (rb == null) return;
        // Velocities are zeroed before the body turns kinematic, so no residual motion carries
        // over.
        rb.linearVelocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;
        rb.isKinematic    = true;
    }

    // -------------------------------------------------------------------------

    private void BuildCanvas()
    {
        var canvasObj = new GameObject("EndSequenceCanvas");
        canvasObj.transform.SetParent(transform, false);

        _canvas = canvasObj.AddComponent<Canvas>();
        _canvas.renderMode   = RenderMode.ScreenSpaceOverlay;
        // This draws above canvases with lower sorting orders. FinalSequenceRoutine raises it to
        // 1001 later.
        _canvas.sortingOrder = 50;

        canvasObj.AddComponent<CanvasScaler>();
        canvasObj.AddComponent<GraphicRaycaster>();

        // Top panel: covers the upper half of the screen; shown to the top character
        // while they wait for the bottom character.
        _topPanel = BuildHalfPanel(canvasObj.transform, "EndOverlay_Top",
            new Vector2(0f, 0.5f), new Vector2(1f, 1f));

        // Bottom panel: covers the lower half; shown to the bottom character while
        // they wait for the top character.
        _bottomPanel = BuildHalfPanel(canvasObj.transform, "EndOverlay_Bottom",
            new Vector2(0f, 0f), new Vector2(1f, 0.5f));

        _topText    = BuildWaitingLabel(_topPanel.transform,    "WaitingText_Top");
        _bottomText = BuildWaitingLabel(_bottomPanel.transform, "WaitingText_Bottom");

        // Final fade: full-screen panel that fades to black when both characters are in
        // position. Sits on the root canvas so it paints after (over) both child panels.
        _finalFadePanel = BuildHalfPanel(canvasObj.transform, "EndFinalFade",
            Vector2.zero, Vector2.one);
    }

    private static Image BuildHalfPanel(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax)
    {
        var panelObj = new GameObject(name);
        panelObj.transform.SetParent(parent, false);

        var rt = panelObj.AddComponent<RectTransform>();
        rt.anchorMin        = anchorMin;
        rt.anchorMax        = anchorMax;
        rt.offsetMin        = Vector2.zero;
        rt.offsetMax        = Vector2.zero;
        rt.anchoredPosition = Vector2.zero;

        var img = panelObj.AddComponent<Image>();
        img.color          = new Color(0f, 0f, 0f, 0f);
        // Raycast targets are off so the overlays never block clicks on other UI.
        img.raycastTarget  = false;
        return img;
    }

    private TextMeshProUGUI BuildWaitingLabel(Transform parent, string name)
    {
        var obj = new GameObject(name);
        obj.transform.SetParent(parent, false);

        var rt = obj.AddComponent<RectTransform>();
        rt.anchorMin        = new Vector2(0.1f, 0.3f);
        rt.anchorMax        = new Vector2(0.9f, 0.7f);
        rt.offsetMin        = Vector2.zero;
        rt.offsetMax        = Vector2.zero;
        rt.anchoredPosition = Vector2.zero;

        var label = obj.AddComponent<TextMeshProUGUI>();
        label.color     = Color.white;
        label.fontSize  = waitingTextFontSize;
        label.alignment = TextAlignmentOptions.Center;
        label.text      = string.Empty;

        if (waitingTextFont != null)
            label.font = waitingTextFont;

        // Starts hidden. ShowWaitingText activates it when its character enters the trigger.
        obj.SetActive(false);
        return label;
    }
}
