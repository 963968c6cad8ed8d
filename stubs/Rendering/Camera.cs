// Stand-in for Unity's Camera (projection maths, no drawing), Light, GL state and frustum tests.
using System;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Computes view and projection matrices, screen rays and frustum planes from the transform and
    /// lens settings, with no drawing; Light and GL only hold values.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1 }
    public enum LightType { Directional = 1, Point = 2, Rectangle = 3 }
    public enum LightShadows { None = 0 }

    public sealed class Camera : Behaviour
    {
        float? m_Aspect;
        Matrix4x4? m_View, m_Projection;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public bool useOcclusionCulling { get; set; } = true;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        // Pixel viewport: the camera rect over the target texture, or over the screen.
        Rect PixelRect()
        {
            float w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height;
            var r = rect;
            return new Rect(r.x * w, r.y * h, r.width * w, r.height * h);
        }

        public float aspect
        {
            get { if (m_Aspect.HasValue) return m_Aspect.Value; var p = PixelRect(); return p.height > 0f ? p.width / p.height : 1f; }
            set => m_Aspect = value;
        }

        // View space looks down -z (right-handed), as in Unity.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (m_View.HasValue) return m_View.Value;
                var t = transform;
                Vector3 r = t.right, u = t.up, f = t.forward, p = t.position;
                return Rows(r.x, r.y, r.z, -Vector3.Dot(r, p), u.x, u.y, u.z, -Vector3.Dot(u, p), -f.x, -f.y, -f.z, Vector3.Dot(f, p), 0f, 0f, 0f, 1f);
            }
            set => m_View = value;
        }

        // OpenGL-style clip space (z in -1..1), as Unity reports it.
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_Projection.HasValue) return m_Projection.Value;
                float n = nearClipPlane, f = farClipPlane, a = aspect;
                if (orthographic)
                {
                    float s = orthographicSize;
                    return Rows(1f / (s * a), 0f, 0f, 0f, 0f, 1f / s, 0f, 0f, 0f, 0f, -2f / (f - n), -(f + n) / (f - n), 0f, 0f, 0f, 1f);
                }
                float c = 1f / MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                return Rows(c / a, 0f, 0f, 0f, 0f, c, 0f, 0f, 0f, 0f, -(f + n) / (f - n), -2f * f * n / (f - n), 0f, 0f, -1f, 0f);
            }
            set => m_Projection = value;
        }

        // Replaces the near plane with clipPlane (given in view space), keeping the far plane's direction.
        public Matrix4x4 CalculateObliqueMatrix(Vector4 clipPlane)
        {
            var m = projectionMatrix;
            float qx = ((clipPlane.x >= 0f ? 1f : -1f) + m.m02) / m.m00;
            float qy = ((clipPlane.y >= 0f ? 1f : -1f) + m.m12) / m.m11;
            float qw = (1f + m.m22) / m.m23;
            float k = 2f / (clipPlane.x * qx + clipPlane.y * qy - clipPlane.z + clipPlane.w * qw);
            m.m20 = clipPlane.x * k - m.m30;
            m.m21 = clipPlane.y * k - m.m31;
            m.m22 = clipPlane.z * k - m.m32;
            m.m23 = clipPlane.w * k - m.m33;
            return m;
        }

        // Ray from the near plane through a screen pixel, from the camera's transform, lens and rect.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            // The ray comes from fieldOfView, orthographicSize and the transform, so a matrix
            // assigned to projectionMatrix or worldToCameraMatrix does not change it, whereas
            // Unity's ray follows the camera's matrices.
            var t = transform;
            var px = PixelRect();
            float nx = px.width > 0f ? 2f * (pos.x - px.x) / px.width - 1f : 0f;
            float ny = px.height > 0f ? 2f * (pos.y - px.y) / px.height - 1f : 0f;
            if (orthographic)
            {
                var o = t.position + t.right * (nx * orthographicSize * aspect) + t.up * (ny * orthographicSize) + t.forward * nearClipPlane;
                return new Ray(o, t.forward);
            }
            float th = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var d = t.right * (nx * th * aspect) + t.up * (ny * th) + t.forward;
            return new Ray(t.position + d * nearClipPlane, d);
        }

        // Enabled cameras on active objects.
        public static Camera[] allCameras => FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.isActiveAndEnabled).ToArray();
        public static Camera main => allCameras.FirstOrDefault(c => c.CompareTag("MainCamera"));

        static Matrix4x4 Rows(float a00, float a01, float a02, float a03, float a10, float a11, float a12, float a13,
                              float a20, float a21, float a22, float a23, float a30, float a31, float a32, float a33)
            => new Matrix4x4
            {
                m00 = a00, m01 = a01, m02 = a02, m03 = a03, m10 = a10, m11 = a11, m12 = a12, m13 = a13,
                m20 = a20, m21 = a21, m22 = a22, m23 = a23, m30 = a30, m31 = a31, m32 = a32, m33 = a33,
            };
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public static class GL
    {
        /// <summary>
        /// Only a stored value in this stub; in Unity it flips which faces get culled.
        /// </summary>
        public static bool invertCulling { get; set; }
    }

    public static class GeometryUtility
    {
        // Planes of projection * view (Gribb-Hartmann), normals inward: left, right, bottom, top, near, far.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            var m = camera.projectionMatrix * camera.worldToCameraMatrix;
            var w = new Vector4(m.m30, m.m31, m.m32, m.m33);
            var rows = new[] { new Vector4(m.m00, m.m01, m.m02, m.m03), new Vector4(m.m10, m.m11, m.m12, m.m13), new Vector4(m.m20, m.m21, m.m22, m.m23) };
            for (int i = 0; i < 6; i++)
            {
                var r = rows[i / 2];
                var p = i % 2 == 0 ? w + r : w - r;
                var n = new Vector3(p.x, p.y, p.z);
                float len = n.magnitude;
                planes[i] = new Plane(n / len, p.w / len);
            }
        }

        // False only when the box lies wholly behind some plane.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (var p in planes)
            {
                var n = p.normal;
                float r = e.x * Math.Abs(n.x) + e.y * Math.Abs(n.y) + e.z * Math.Abs(n.z);
                if (Vector3.Dot(n, c) + p.distance + r < 0f) return false;
            }
            return true;
        }
    }
}
