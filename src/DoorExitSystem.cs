using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Handles the cooperative exit at the end of a level.
///
/// Both characters must walk through their respective open doors before the scene transitions.
/// Door opening is managed entirely by CoopDoorSystem — this script just listens for it.
/// When only one character has exited, a "Waiting for other character..." label appears
/// next to the open doors.
/// </summary>
public class DoorExitSystem : MonoBehaviour
{
    [Header("Exit Triggers")]
    [Tooltip("Trigger collider that the TOP character (Divided_black) walks through.")]
    [SerializeField] private Collider topExitTrigger;

    [Tooltip("Trigger collider that the BOTTOM character (Divided_white) walks through.")]
    [SerializeField] private Collider bottomExitTrigger;

    [Header("Waiting UI")]
    [Tooltip("TextMeshPro label shown when only one character has passed through.")]
    [SerializeField] private TextMeshProUGUI waitingLabel;

    [Tooltip("Text shown while waiting for the second character.")]
    [SerializeField] private string waitingMessage = "Waiting for other character...";

    [Tooltip("Seconds to fade the waiting label in and out.")]
    [SerializeField] private float labelFadeDuration = 0.4f;

    [Header("Game Reset")]
    [Tooltip("Name of the scene to load when both characters have passed through. " +
             "Should be your main menu / boot scene so the whole game restarts.")]
    [SerializeField] private string resetSceneName = "01 MainMenu";

    [Tooltip("Seconds to wait after both characters enter before resetting.")]
    [SerializeField] private float transitionDelay = 1.5f;

    // ── State ─────────────────────────────────────────────────────────────────
    private bool _doorsOpen;
    private bool _topExited;
    private bool _bottomExited;
    private bool _transitionStarted;


    // ── Lifecycle ─────────────────────────────────────────────────────────────

    private void Awake()
    {
        // Start the label hidden.
        if (waitingLabel != null)
        {
            waitingLabel.text = waitingMessage;
            waitingLabel.alpha = 0f;
            waitingLabel.gameObject.SetActive(false);
        }

    }

    /// <summary>
    /// This can run before CoopDoorSystem.Instance is set, in which case nothing subscribes here
    /// and Start subscribes instead.
    /// </summary>
    private void OnEnable()
    {
        if (CoopDoorSystem.Instance != null)
            CoopDoorSystem.Instance.OnDoorsFullyOpen += HandleDoorsOpen;
    }

    private void OnDisable()
    {
        if (CoopDoorSystem.Instance != null)
            CoopDoorSystem.Instance.OnDoorsFullyOpen -= HandleDoorsOpen;
    }

    private void Start()
    {
        // If subscribing in OnEnable was too late (doors already open), handle immediately.
        if (CoopDoorSystem.Instance != null)
        {
            // Removing before adding leaves exactly one subscription, whether or not OnEnable
            // already added one. Removing a handler that is not attached does nothing.
            CoopDoorSystem.Instance.OnDoorsFullyOpen -= HandleDoorsOpen;
            CoopDoorSystem.Instance.OnDoorsFullyOpen += HandleDoorsOpen;
        }

        if (CoopDoorSystem.Instance != null && CoopDoorSystem.Instance.IsUnlocked)
            HandleDoorsOpen();
    }

    private void HandleDoorsOpen()
    {
        _doorsOpen = true;

        // Unsubscribe after firing once — door open is a one-time event in the new system.
        if (CoopDoorSystem.Instance != null)
            CoopDoorSystem.Instance.OnDoorsFullyOpen -= HandleDoorsOpen;
    }

    // ── Exit detection ────────────────────────────────────────────────────────

    public void OnCharacterExited(bool isTop)
    {
        // Exits before the co-op door unlocks are dropped, not remembered, so that character has to
        // pass through again; one under the still-rising door counts.
        if (!_doorsOpen && (CoopDoorSystem.Instance == null || !CoopDoorSystem.Instance.IsUnlocked)) return;
        // Once the transition has started, later exits are ignored, so BothExited runs only once.
        if (_transitionStarted) return;

        // These flags are only ever set. A repeat pass by the same character only restarts the
        // label fade.
        if (isTop) _topExited = true;
        else _bottomExited = true;

        if (_topExited && _bottomExited)
        {
            _transitionStarted = true;
            StartCoroutine(BothExited());
        }
        else
        {
            // When alpha is already 1, this just holds the label at 1 for labelFadeDuration.
            StartCoroutine(ShowWaitingLabel());
        }
    }

    // ── Waiting label ─────────────────────────────────────────────────────────

    private IEnumerator ShowWaitingLabel()
    {
        if (waitingLabel == null) yield break;

        waitingLabel.gameObject.SetActive(true);
        yield return FadeLabelTo(1f, labelFadeDuration);
    }

    private IEnumerator HideWaitingLabel()
    {
        if (waitingLabel == null) yield break;

        yield return FadeLabelTo(0f, labelFadeDuration);
        waitingLabel.gameObject.SetActive(false);
    }

    // ── Transition ────────────────────────────────────────────────────────────

    private IEnumerator BothExited()
    {
        // Get rid of the label before the scene transition.
        yield return StartCoroutine(HideWaitingLabel());

        // The delay starts after the label fade-out, so the default total wait is about 0.4 + 1.5
        // = 1.9 s.
        yield return new WaitForSeconds(transitionDelay);

        // Prefer LevelManager if it exists (normal gameplay path).
        // Fall back to loading the reset scene directly.
        if (LevelManager.Instance != null)
            LevelManager.Instance.LoadNextLevel();
        else
            SceneManager.LoadScene(resetSceneName);
    }

    // ── Utilities ─────────────────────────────────────────────────────────────

    private IEnumerator FadeLabelTo(float target, float duration)
    {
        if (waitingLabel == null) yield break;

        float start = waitingLabel.alpha;
        float elapsed = 0f;

        // If duration is zero or less, the loop is skipped and alpha jumps straight to target.
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // On the last frame, elapsed / duration can go past 1, and Lerp clamps it to the
            // target.
            waitingLabel.alpha = Mathf.Lerp(start, target, elapsed / duration);
            yield return null;
        }

        waitingLabel.alpha = target;
    }
}
