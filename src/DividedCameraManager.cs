using Unity.Cinemachine;
using UnityEngine;

/// <summary>
/// The split-screen camera rig. The top half of the screen shows the top character (Divided
/// Black), the bottom half the bottom character (Divided White).
///
/// Each half is a physical Camera with its own CinemachineBrain, and a CinemachineCamera that
/// follows that half's character. Awake puts each Camera on its half of the screen and gives each
/// half its own output channel: a brain sees only the virtual cameras on its channel, so a
/// cinematic camera wired to one half never takes over the other.
///
/// SetCutsceneMode(true) is called under black before a cutscene camera takes over: both brains
/// then cut instead of blending, so camera changes hidden by the cover are never seen as a sweep.
/// SetCutsceneMode(false) gives the brains their own blends back.
/// </summary>
public class DividedCameraManager : MonoBehaviour
{
    public static DividedCameraManager Instance { get; private set; }

    [Header("Characters")]
    [Tooltip("The top character (Divided Black), followed by the top half's virtual camera when its Follow is empty.")]
    [SerializeField] private Transform topCharacter;
    [Tooltip("The bottom character (Divided White), followed by the bottom half's virtual camera when its Follow is empty.")]
    [SerializeField] private Transform bottomCharacter;

    [Header("Top Half")]
    [Tooltip("Camera rendering the top half of the screen; carries the top CinemachineBrain.")]
    [SerializeField] private Camera topPhysicalCamera;
    [Tooltip("Gameplay follow camera of the top half.")]
    [SerializeField] private CinemachineCamera topVirtualCamera;
    [Tooltip("Output channel of the top half. Cinematic cameras for the top half use the same channel.")]
    [SerializeField] private OutputChannels topChannel = OutputChannels.Channel01;

    [Header("Bottom Half")]
    [Tooltip("Camera rendering the bottom half of the screen; carries the bottom CinemachineBrain.")]
    [SerializeField] private Camera bottomPhysicalCamera;
    [Tooltip("Gameplay follow camera of the bottom half.")]
    [SerializeField] private CinemachineCamera bottomVirtualCamera;
    [Tooltip("Output channel of the bottom half. Cinematic cameras for the bottom half use the same channel.")]
    [SerializeField] private OutputChannels bottomChannel = OutputChannels.Channel02;

    // ── Public surface ────────────────────────────────────────────────────────

    public Camera            TopPhysicalCamera    => topPhysicalCamera;
    public Camera            BottomPhysicalCamera => bottomPhysicalCamera;
    public CinemachineCamera TopVirtualCamera     => topVirtualCamera;
    public CinemachineCamera BottomVirtualCamera  => bottomVirtualCamera;

    // ── Runtime state ─────────────────────────────────────────────────────────

    private CinemachineBrain           _topBrain;
    private CinemachineBrain           _bottomBrain;
    private CinemachineBlendDefinition _topBlend;
    private CinemachineBlendDefinition _bottomBlend;
    private bool                       _cutsceneMode;

    private static readonly Rect TopViewport    = new Rect(0f, 0.5f, 1f, 0.5f);
    private static readonly Rect BottomViewport = new Rect(0f, 0f,   1f, 0.5f);

    // ── Unity lifecycle ───────────────────────────────────────────────────────

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }
        Instance = this;

        _topBrain    = SetUpHalf(topPhysicalCamera,    topVirtualCamera,    topCharacter,    topChannel,    TopViewport);
        _bottomBrain = SetUpHalf(bottomPhysicalCamera, bottomVirtualCamera, bottomCharacter, bottomChannel, BottomViewport);
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    // ── Public API ────────────────────────────────────────────────────────────

    /// <summary>On: both brains cut instead of blending. Off: their own blends come back.</summary>
    public void SetCutsceneMode(bool on)
    {
        if (on == _cutsceneMode) return;
        _cutsceneMode = on;

        var cut = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.Cut, 0f);
        if (on)
        {
            // The brains' own blends are kept to be given back when the cutscene ends.
            if (_topBrain != null)    { _topBlend    = _topBrain.DefaultBlend;    _topBrain.DefaultBlend    = cut; }
            if (_bottomBrain != null) { _bottomBlend = _bottomBrain.DefaultBlend; _bottomBrain.DefaultBlend = cut; }
        }
        else
        {
            if (_topBrain != null)    _topBrain.DefaultBlend    = _topBlend;
            if (_bottomBrain != null) _bottomBrain.DefaultBlend = _bottomBlend;
        }
    }

    // ── Setup ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Puts the camera on its half of the screen, makes its brain see only the half's channel,
    /// puts the virtual camera on that channel and has it follow the character.
    /// </summary>
    private static CinemachineBrain SetUpHalf(Camera physical, CinemachineCamera virtualCamera,
                                              Transform character, OutputChannels channel, Rect viewport)
    {
        CinemachineBrain brain = null;
        if (physical != null)
        {
            physical.rect = viewport;
            brain = physical.GetComponent<CinemachineBrain>();
            if (brain != null) brain.ChannelMask = channel;
        }

        if (virtualCamera != null)
        {
            virtualCamera.OutputChannel = channel;
            if (virtualCamera.Follow == null) virtualCamera.Follow = character;
        }
        return brain;
    }
}
