/*
 * Draws one procedural downward triangle for each of two characters and makes it follow its
 * character every frame with a sine bob. When the switch manager raises its switch event, the
 * matching triangle blinks and then fades out. Awake builds each triangle's mesh, material and
 * renderer on a child object and starts both hidden at zero alpha. OnEnable and OnDisable add and
 * remove the event handler. Each switch cancels any blink running on either triangle before
 * starting a new one, so each triangle has at most one coroutine. OnDestroy frees the runtime
 * meshes and materials.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Shows a downward-pointing, blinking triangle above whichever character
/// becomes active after a switch, then fades it out.
///
/// One instance drives both indicators:
/// Inspector → Top Character = Top character
/// Inspector → Bottom Character = Bottom character
///
/// The triangle is rendered additive-blended so it glows in both pixel-art
/// and 3D scenes. No mesh/material asset required — everything is procedural.
/// </summary>
public class CharacterSwitchIndicator : MonoBehaviour
{
    // ------------------------------------------------------------------ Inspector

    [Header("References")]
    [SerializeField] private CharacterSwitchManager switchManager;
    /// <summary>
    /// LateUpdate positions a triangle only while its character is assigned. HandleSwitched
    /// compares the active character with topCharacter only, so any other active character animates
    /// the bottom triangle.
    /// </summary>
    [SerializeField] private Movement               topCharacter;
    [SerializeField] private Movement               bottomCharacter;

    /// <summary>
    /// With the defaults, the tip moves between 1.68 and 1.92 units above the character root (1.8 ±
    /// 0.12).
    /// </summary>
    [Header("Position")]
    [Tooltip("How far above the character root the triangle sits at rest.")]
    [SerializeField] private float yOffset = 1.8f;
    [Tooltip("Vertical bob amplitude in world units.")]
    [SerializeField] private float  bobAmplitude = 0.12f;
    /// <summary>
    /// GetRestPosition multiplies this by 2π, so the value is in cycles per second; 2.5 gives a
    /// period of 0.4 s.
    /// </summary>
    [Tooltip("Bob cycles per second.")]
    [SerializeField] private float  bobSpeed = 2.5f;

    /// <summary>
    /// These are read only in CreateTriangle during Awake, so changing them later does not reshape
    /// the meshes.
    /// </summary>
    [Header("Shape")]
    [Tooltip("Half-width of the triangle base.")]
    [SerializeField] private float triHalfWidth = 0.18f;
    [Tooltip("Height of the triangle (tip to base).")]
    [SerializeField] private float triHeight    = 0.26f;

    /// <summary>
    /// Awake copies these into the base colours, so later edits do not reach a running blink.
    /// </summary>
    [Header("Appearance")]
    [Tooltip("HDR emissive colour for the top character's indicator.")]
    [SerializeField] private Color topColor    = new Color(3f,  3f,  3f, 1f);
    [Tooltip("HDR emissive colour for the bottom character's indicator.")]
    [SerializeField] private Color bottomColor = new Color(3f,  3f,  3f, 1f);

    /// <summary>
    /// With the defaults, the triangle blinks for 2.8 × 0.65 = 1.82 s and then fades for 0.98 s.
    /// </summary>
    [Header("Blink")]
    [Tooltip("Total seconds the indicator is visible (blink + fade).")]
    [SerializeField] private float visibleDuration = 2.8f;
    [Tooltip("Fraction of visibleDuration spent blinking before the final fade.")]
    [SerializeField] [Range(0f, 1f)] private float blinkFraction = 0.65f;
    /// <summary>
    /// PingPong starts at t = 0, so each blink begins at blinkMinAlpha. At 5, t rises to 1 over 0.2
    /// s and falls back over the next 0.2 s.
    /// </summary>
    [Tooltip("Blink frequency in cycles per second during the blink phase.")]
    [SerializeField] private float blinkFrequency = 5f;
    [Tooltip("Minimum alpha during the blink dip (0 = fully invisible).")]
    [SerializeField] [Range(0f, 1f)] private float blinkMinAlpha;

    // ------------------------------------------------------------------ Private

    // Unlit additive — shows the character's emissive HDR colour at full strength.
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    private MeshRenderer _topRenderer;
    private MeshRenderer _botRenderer;
    private Material     _topMat;
    private Material     _botMat;
    private Mesh         _topMesh;
    private Mesh         _botMesh;
    private Transform    _topTriTf;
    private Transform    _botTriTf;
    /// <summary>
    /// CancelRoutine clears these handles after stopping them and skips a triangle whose handle is
    /// null.
    /// </summary>
    private Coroutine    _topRoutine;
    private Coroutine    _botRoutine;
    /// <summary>
    /// Snapshot of the inspector colours; SetAlpha scales these rather than the material's current
    /// colour.
    /// </summary>
    private Color        _topBaseColor;
    private Color        _botBaseColor;

    // ------------------------------------------------------------------ Unity

    private void Awake()
    {
        (_topTriTf, _topRenderer, _topMat) = CreateTriangle("SwitchIndicator_Top", topColor);
        (_botTriTf, _botRenderer, _botMat) = CreateTriangle("SwitchIndicator_Bottom", bottomColor);
        // CreateTriangle does not return the mesh, so it is read back here to be destroyed in
        // OnDestroy.
        _topMesh = _topTriTf.GetComponent<MeshFilter>().sharedMesh;
        _botMesh = _botTriTf.GetComponent<MeshFilter>().sharedMesh;
        _topBaseColor = topColor;
        _botBaseColor = bottomColor;

        // Both triangles stay invisible, with the renderer disabled and alpha at 0, until the
        // first switch.
        SetAlpha(_topMat, _topBaseColor, 0f);
        SetAlpha(_botMat, _botBaseColor, 0f);

        _topRenderer.enabled = false;
        _botRenderer.enabled = false;
    }

    private void OnEnable()
    {
        // Without a manager the handler is never added, so the triangles are never shown.
        if (switchManager != null)
            switchManager.OnCharacterSwitched += HandleSwitched;
    }

    private void OnDisable()
    {
        if (switchManager != null)
            switchManager.OnCharacterSwitched -= HandleSwitched;
    }

    private void OnDestroy()
    {
        // The triangle meshes and materials are created at runtime and owned by no asset, so they
        // are destroyed here.
        if (_topMesh != null) Destroy(_topMesh);
        if (_botMesh != null) Destroy(_botMesh);
        if (_topMat  != null) Destroy(_topMat);
        if (_botMat  != null) Destroy(_botMat);
    }

    /// <summary>
    /// Runs after Update, so the triangles follow where the characters ended up this frame. They
    /// are moved even while hidden. Both use the same Time.time, so they bob in phase.
    /// </summary>
    private void LateUpdate()
    {
        if (_topTriTf != null && topCharacter != null)
            _topTriTf.position = GetRestPosition(topCharacter);

        if (_botTriTf != null && bottomCharacter != null)
            _botTriTf.position = GetRestPosition(bottomCharacter);
    }

    // ------------------------------------------------------------------ Private

    private void HandleSwitched()
    {
        // Only animate the triangle whose character is now active
        bool isActiveTop = switchManager.ActiveCharacter == topCharacter;

        // Cancelling both triangles first means a quick second switch hides the other triangle at
        // once and restarts the blink from the beginning.
        CancelRoutine(ref _topRoutine, _topRenderer, _topMat, _topBaseColor);
        CancelRoutine(ref _botRoutine, _botRenderer, _botMat, _botBaseColor);

        if (isActiveTop)
            _topRoutine = StartCoroutine(BlinkRoutine(_topRenderer, _topMat, _topBaseColor));
        else
            _botRoutine = StartCoroutine(BlinkRoutine(_botRenderer, _botMat, _botBaseColor));
    }

    private IEnumerator BlinkRoutine(MeshRenderer mr, Material mat, Color baseColor)
    {
        mr.enabled = true;

        // If blinkFraction is 1, fadeDuration is 0 and the fade loop is skipped, so alpha drops
        // straight to 0. If visibleDuration is 0, both loops are skipped.
        float blinkDuration = visibleDuration * blinkFraction;
        float fadeDuration  = visibleDuration * (1f - blinkFraction);

        // Blink: ping-pong between blinkMinAlpha and 1
        float elapsed = 0f;
        while (elapsed < blinkDuration)
        {
            // Time is added before alpha is computed, so the first frame already uses one frame's
            // deltaTime.
            elapsed += Time.deltaTime;
            float t     = Mathf.PingPong(elapsed * blinkFrequency, 1f);
            float alpha = Mathf.Lerp(blinkMinAlpha, 1f, t);
            SetAlpha(mat, baseColor, alpha);
            yield return null;
        }

        // Final fade
        elapsed = 0f;
        while (elapsed < fadeDuration)
        {
            elapsed += Time.deltaTime;
            // The fade always starts from 1, whatever alpha the blink ended on. Clamp01 keeps
            // alpha at 0 or above on the frame that overshoots fadeDuration.
            float alpha = Mathf.Lerp(1f, 0f, Mathf.Clamp01(elapsed / fadeDuration));
            SetAlpha(mat, baseColor, alpha);
            yield return null;
        }

        // Ensures the fade ends at exactly 0 before the renderer is hidden.
        SetAlpha(mat, baseColor, 0f);
        mr.enabled = false;
    }

    private Vector3 GetRestPosition(Movement character)
    {
        // Example: with Time.time = 0.1 and bobSpeed 2.5, sin(0.5π) = 1, so bob = +0.12.
        float bob = Mathf.Sin(Time.time * bobSpeed * Mathf.PI * 2f) * bobAmplitude;
        return character.transform.position + Vector3.up * (yOffset + bob);
    }

    private void CancelRoutine(ref Coroutine routine, MeshRenderer mr, Material mat, Color baseColor)
    {
        if (routine == null) return;
        StopCoroutine(routine);
        routine = null;
        SetAlpha(mat, baseColor, 0f);
        mr.enabled = false;
    }

    /// <summary>
    /// Scales the RGB by alpha as well as setting alpha. For base colour (3,3,3) and alpha 0.5, the
    /// colour becomes (1.5,1.5,1.5,0.5). A null material is ignored.
    /// </summary>
    private static void SetAlpha(Material mat, Color baseColor, float alpha)
    {
        if (mat == null) return;
        mat.SetColor(ColorId, new Color(baseColor.r * alpha,
                                        baseColor.g * alpha,
                                        baseColor.b * alpha,
                                        alpha));
    }

    // ------------------------------------------------------------------ Mesh

    private (Transform tf, MeshRenderer mr, Material mat) CreateTriangle(string goName, Color hdrColor)
    {
        // worldPositionStays is false, so the child starts at the parent's origin; LateUpdate then
        // moves it in world space.
        var go = new GameObject(goName);
        go.transform.SetParent(transform, false);

        // Triangle vertices in local space, pointing downward:
        //   (-halfW,  triHeight)   top-left
        //   ( halfW,  triHeight)   top-right
        //   (  0,     0      )     tip (bottom)
        var mesh = new Mesh { name = goName + "_Mesh" };
        // The tip sits at the local origin, so the position set from GetRestPosition is the tip,
        // and the base lies triHeight above it.
        mesh.vertices  = new[]
        {
            new Vector3(0f,          0f,        0f),
            new Vector3(-triHalfWidth, triHeight, 0f),
            new Vector3( triHalfWidth, triHeight, 0f),
        };
        mesh.triangles = new[] { 0, 2, 1 };
        mesh.RecalculateNormals();

        go.AddComponent<MeshFilter>().sharedMesh = mesh;

        // Additive blended unlit material — shows emissive HDR colour directly
        Shader shader = Shader.Find("Sprites/Default");
        // Fallback chain: Sprites/Default, then Unlit/Color, then Standard.
        if (shader == null) shader = Shader.Find("Unlit/Color");
        var mat = new Material(shader != null ? shader : Shader.Find("Standard"))
        {
            name = goName + "_Mat"
        };
        // Sets the source blend factor to source alpha and the destination factor to one, so the
        // colour is added to what is already drawn. Depth writes are turned off.
        mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
        mat.SetInt("_ZWrite",   0);
        // The Overlay queue draws after the geometry and transparent queues.
        mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Overlay;
        mat.SetColor(ColorId, new Color(0f, 0f, 0f, 0f));

        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial       = mat;
        // The triangle neither casts nor receives shadows.
        mr.shadowCastingMode    = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows       = false;

        return (go.transform, mr, mat);
    }
}
