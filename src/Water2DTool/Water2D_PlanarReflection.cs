using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Water2DTool
{
    /// <summary>
    /// Renders a reflection RenderTexture from a chosen world camera, mirrored across
    /// the horizontal water surface plane (y = water Y). The texture is pushed to every
    /// material on this GameObject that exposes a reflection-sample property:
    ///   - "_ReflectionTex"   : the Universal RP default Water / WaterBlenderShader.shadergraph
    ///   - "_FMReflectionTex" : the water3D_* shaders
    /// Both properties are set simultaneously via a MaterialPropertyBlock, so the same
    /// component can drive one water surface hosting either shader.
    ///
    /// HOW TO USE:
    ///  1. Select the water surface GameObject (the one with Water2D_Tool + a water material).
    ///  2. Add Component -> Water 2D Planar Reflection.
    ///  3. Assign "Source Camera" — either leave empty and set "Source Camera Name" to the
    ///     target camera's GameObject name, or drag the camera reference directly.
    /// </summary>
    [ExecuteAlways]
    public class Water2D_PlanarReflection : MonoBehaviour
    {
        /// <summary>
        /// The camera used as the source for the reflection. The reflection camera mirrors
        /// this camera's transform across the water plane. If left empty, falls back to a
        /// camera whose name matches <see cref="sourceCameraName"/>, then to Camera.main.
        /// </summary>
        [Tooltip("The camera whose view is mirrored into the reflection. Assign the camera that actually renders this water surface (e.g. BottomCamera). Falls back to Camera.main if left empty.")]
        [SerializeField] private Camera sourceCamera;

        [Tooltip("Resolution of the reflection render texture.")]
        [Range(32, 1024)]
        [SerializeField] private int textureSize = 256;

        /// <summary>
        /// Layers to include in the reflection render. Excludes the water layer itself.
        /// </summary>
        [Tooltip("Only layers in this mask are rendered into the reflection.")]
        public LayerMask m_ReflectLayers = ~0;

        /// <summary>Far clip plane of the reflection camera.</summary>
        [Tooltip("Far clip plane of the reflection camera.")]
        [SerializeField] private float reflectionFarClip = 50f;

        /// <summary>
        /// Small positive offset along the water normal used when building the oblique
        /// projection matrix. Prevents self-reflection of the water plane itself.
        /// </summary>
        [Tooltip("Small bias to avoid self-reflection artifacts on the water surface.")]
        [SerializeField, Range(0f, 0.5f)] private float clipPlaneOffset = 0.07f;

        /// <summary>
        /// Runtime GameObject name of the camera that renders this water surface. Used as a
        /// fallback when the Source Camera reference is broken (e.g. the camera lives in a
        /// different scene than the one containing this component, or was nulled by
        /// reparenting). Cached into <see cref="sourceCamera"/> on first successful lookup.
        /// </summary>
        [Tooltip("When Source Camera is unassigned, search for a camera with this name at startup. Useful when the target camera lives in another scene (e.g. a Persistent scene).")]
        [SerializeField] private string sourceCameraName = "BottomCamera";

        private static readonly int ReflectionTexId = Shader.PropertyToID("_ReflectionTex");
        private static readonly int FMReflectionTexId = Shader.PropertyToID("_FMReflectionTex");
        private static readonly int ReflectionVPId = Shader.PropertyToID("_ReflectionVP");

        private Camera _reflectionCamera;
        private RenderTexture _reflectionTexture;
        private Renderer _renderer;
        private Water2D_Tool _water2D;
        private MaterialPropertyBlock _block;

        /// <summary>No-op.</summary>
        public void setMaterial() { }

        /// <summary>No-op.</summary>
        public void RefreshMaterial() { }

        private void Awake()
        {
            _renderer = GetComponent<Renderer>();
            _water2D = GetComponentInParent<Water2D_Tool>();
            _block = new MaterialPropertyBlock();
        }

        private void OnEnable()
        {
            if (_renderer == null) _renderer = GetComponent<Renderer>();
            if (_water2D == null) _water2D = GetComponentInParent<Water2D_Tool>();
            if (_block == null) _block = new MaterialPropertyBlock();

            EnsureReflectionObjects();
            // Each subscription here is paired with an unsubscribe in OnDisable; otherwise
            // re-enabling would add duplicate handlers.
            RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
            RenderPipelineManager.endCameraRendering += OnEndCameraRendering;
        }

        private void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
            RenderPipelineManager.endCameraRendering -= OnEndCameraRendering;
            Cleanup();
        }

        /// <summary>
        /// Cleanup can run after OnDisable already ran, because it nulls what it destroys.
        /// </summary>
        private void OnDestroy() => Cleanup();

        // -------------------------------------------------------------------
        // Camera invert-culling bracketing.
        //
        // The reflection camera's mirrored view matrix flips the winding
        // order, so it needs GL.invertCulling = true while it draws, and
        // false again once it has finished rendering.
        // -------------------------------------------------------------------
        private void OnBeginCameraRendering(ScriptableRenderContext ctx, Camera cam)
        {
            if (cam == _reflectionCamera) GL.invertCulling = true;
        }

        private void OnEndCameraRendering(ScriptableRenderContext ctx, Camera cam)
        {
            if (cam == _reflectionCamera) GL.invertCulling = false;
        }

        private void LateUpdate()
        {
            // The reflection camera is null between Cleanup and the next OnEnable.
            if (_reflectionCamera == null || _renderer == null) return;
            Camera cam = ActiveCamera();
            // Mirroring the reflection camera onto itself would feed its own output back, so the
            // frame is skipped.
            if (cam == null || cam == _reflectionCamera) return;
            EnsureTexture();
            UpdateReflectionCamera(cam);
            PushTexture();
        }

        private void EnsureReflectionObjects()
        {
            // OnEnable can run many times, but at most one reflection camera exists per component.
            // The instance ID keeps names distinct across several water surfaces.
            if (_reflectionCamera != null) return;
            var go = new GameObject($"WaterReflCam_{GetInstanceID()}")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            _reflectionCamera = go.AddComponent<Camera>();
            _reflectionCamera.enabled = true;
            // The low depth places this camera early in camera ordering, ahead of cameras with
            // higher depth.
            _reflectionCamera.depth = -100;
            _reflectionCamera.clearFlags = CameraClearFlags.Skybox;
            _reflectionCamera.backgroundColor = Color.black;
            _reflectionCamera.cullingMask = m_ReflectLayers;
            _reflectionCamera.nearClipPlane = 0.03f;
            _reflectionCamera.farClipPlane = reflectionFarClip;
            _reflectionCamera.useOcclusionCulling = false;
        }

        private void EnsureTexture()
        {
            // The texture is rebuilt only when textureSize changes; it is always square.
            if (_reflectionTexture != null &&
                _reflectionTexture.width == textureSize &&
                _reflectionTexture.height == textureSize)
            {
                return;
            }
            if (_reflectionTexture != null)
            {
                // The camera is detached first so it never targets a destroyed texture.
                _reflectionCamera.targetTexture = null;
                // Destroy is not allowed in edit mode, so inside the editor destruction is always
                // immediate.
                if (Application.isEditor) DestroyImmediate(_reflectionTexture);
                else Destroy(_reflectionTexture);
            }
            // The 16-bit depth buffer lets reflected geometry depth-sort.
            _reflectionTexture = new RenderTexture(textureSize, textureSize, 16)
            {
                name = $"WaterRefl_{GetInstanceID()}",
                hideFlags = HideFlags.DontSave,
                isPowerOfTwo = true
            };
            _reflectionTexture.Create();
            _reflectionCamera.targetTexture = _reflectionTexture;
        }

        private void UpdateReflectionCamera(Camera sourceCam)
        {
            // Mirror the source camera's projection so the reflection's field-of-view
            // exactly matches the on-screen view. Without this, changing the source
            // camera's Field of View leaves the reflection on the old FOV, which
            // produces a visible sky/reflection seam compared to the actual game view.
            _reflectionCamera.fieldOfView = sourceCam.fieldOfView;
            _reflectionCamera.aspect = sourceCam.aspect;
            _reflectionCamera.orthographic = sourceCam.orthographic;
            _reflectionCamera.orthographicSize = sourceCam.orthographicSize;
            // This is recomputed every frame, overriding the mask set at creation. The water's own
            // layer bit is always removed; for example, layer 4 clears bit 1 << 4 = 16.
            _reflectionCamera.cullingMask = m_ReflectLayers & ~(1 << gameObject.layer);

            float surfaceY = WaterSurfaceY();
            Vector3 normal = Vector3.up;

            // Mirror world: w' = w - 2(w.n + d)n where water surface at world y = surfaceY;
            // plane equation n.x = -surfaceY so d = -surfaceY.
            float d = -surfaceY;
            var m = Matrix4x4.identity;
            // With normal = up, only two entries differ from identity: m11 = -1 and m13 = 2 *
            // surfaceY, so y' = 2 * surfaceY - y. For example, with surfaceY = 2, a point at y = 5
            // maps to y = -1.
            m.m00 = 1f - 2f * normal.x * normal.x;
            m.m01 = -2f * normal.x * normal.y;
            m.m02 = -2f * normal.x * normal.z;
            m.m03 = -2f * normal.x * d;
            m.m10 = -2f * normal.y * normal.x;
            m.m11 = 1f - 2f * normal.y * normal.y;
            m.m12 = -2f * normal.y * normal.z;
            m.m13 = -2f * normal.y * d;
            m.m20 = -2f * normal.z * normal.x;
            m.m21 = -2f * normal.z * normal.y;
            m.m22 = 1f - 2f * normal.z * normal.z;
            m.m23 = -2f * normal.z * d;
            m.m30 = 0f;
            m.m31 = 0f;
            m.m32 = 0f;
            m.m33 = 1f;
            // The mirror is applied to world points before the source view, so the reflection
            // camera sees the scene flipped about the water plane. Swapping the product order
            // would mirror in camera space instead.
            _reflectionCamera.worldToCameraMatrix = sourceCam.worldToCameraMatrix * m;

            // This must run after worldToCameraMatrix is set, because the plane is expressed in
            // the reflection camera's mirrored view space.
            Vector4 clipPlane = CameraSpacePlane(_reflectionCamera, surfaceY, normal, clipPlaneOffset);
            // The oblique matrix replaces the near plane with the water plane, so only geometry on
            // one side of the surface reaches the texture. It is built from the source projection
            // so both views share the same frustum shape.
            _reflectionCamera.projectionMatrix = sourceCam.CalculateObliqueMatrix(clipPlane);
        }

        private void PushTexture()
        {
            if (_reflectionTexture == null) return;
            // Reading the existing block first keeps any other overrides already on this renderer.
            _renderer.GetPropertyBlock(_block);
            // Set BOTH reflection properties so the same component drives either kind of
            // water material. Shaders that don't declare one of these properties simply
            // ignore it.
            _block.SetTexture(ReflectionTexId, _reflectionTexture);
            _block.SetTexture(FMReflectionTexId, _reflectionTexture);
            // Projection is applied after view, so the product order matters. The shader receives
            // the same transform the texture was rendered with.
            var vp = _reflectionCamera.projectionMatrix * _reflectionCamera.worldToCameraMatrix;
            _block.SetMatrix(ReflectionVPId, vp);
            _renderer.SetPropertyBlock(_block);
        }

        private void Cleanup()
        {
            if (_reflectionCamera != null)
            {
                _reflectionCamera.targetTexture = null;
                if (Application.isEditor) DestroyImmediate(_reflectionCamera.gameObject);
                else Destroy(_reflectionCamera.gameObject);
                _reflectionCamera = null;
            }
            if (_reflectionTexture != null)
            {
                if (Application.isEditor) DestroyImmediate(_reflectionTexture);
                else Destroy(_reflectionTexture);
                _reflectionTexture = null;
            }
            if (_renderer != null)
            {
                // This clears every override in the block, so the material falls back to its own
                // values.
                _renderer.GetPropertyBlock(_block ?? (_block = new MaterialPropertyBlock()));
                _block.Clear();
                _renderer.SetPropertyBlock(_block);
            }
        }

        private float WaterSurfaceY()
        {
            // handlesPosition holds local-space points; the first one, transformed to world space,
            // gives the surface height. Without handles, the object's pivot height is used.
            if (_water2D != null && _water2D.handlesPosition != null && _water2D.handlesPosition.Count > 0)
            {
                return transform.TransformPoint(_water2D.handlesPosition[0]).y;
            }
            return transform.position.y;
        }

        private static Vector4 CameraSpacePlane(Camera cam, float waterY, Vector3 normal, float offset)
        {
            // The plane is horizontal, so any point at this height lies on it. Raising it by
            // offset clips geometry sitting right at the surface.
            var planeOrigin = new Vector3(0f, waterY + offset, 0f);
            Vector3 cameraPos = cam.worldToCameraMatrix.MultiplyPoint(planeOrigin);
            Vector3 cameraNormal = cam.worldToCameraMatrix.MultiplyVector(normal).normalized;
            // Setting w = -dot(p, n) makes the plane pass through the transformed point p.
            return new Vector4(cameraNormal.x, cameraNormal.y, cameraNormal.z, -Vector3.Dot(cameraPos, cameraNormal));
        }

        private Camera ActiveCamera()
        {
            if (sourceCamera != null) return sourceCamera;
            // Resolve a GameObject by name first (handles cross-scene references).
            // Fall back to Camera.main so the reflection still works when no camera
            // with that name exists.
            if (!string.IsNullOrEmpty(sourceCameraName))
            {
                // GameObject.Find only returns active objects. Until a match is found, the search
                // repeats every frame.
                var go = GameObject.Find(sourceCameraName);
                if (go != null)
                {
                    var cam = go.GetComponent<Camera>();
                    if (cam != null)
                    {
                        sourceCamera = cam;
                        return sourceCamera;
                    }
                }
            }
            // Camera.main is not cached; if no camera carries the main tag, it returns null and
            // LateUpdate skips the frame.
            return Camera.main;
        }
    }
}
