// Stand-in for TextMesh Pro: text components (values kept), font asset, dropdown, alignment and shader ids.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Text components keep their values without laying out any text. fontMaterial and
    /// fontSharedMaterial share one slot, and a flag marks when that slot already holds this
    /// component's own copy.
    /// </summary>
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : Graphic
    {
        Material m_SharedMaterial;
        bool m_InstancedMaterial;

        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TMP_FontAsset font { get; set; }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }

        public Material fontSharedMaterial { get => m_SharedMaterial; set { m_SharedMaterial = value; m_InstancedMaterial = false; } }

        // Reading gives this text its own copy of the shared material; writing makes it the text's material.
        public Material fontMaterial
        {
            get
            {
                if (!m_InstancedMaterial && m_SharedMaterial != null) { m_SharedMaterial = new Material(m_SharedMaterial); m_InstancedMaterial = true; }
                return m_SharedMaterial;
            }
            set { m_SharedMaterial = value; m_InstancedMaterial = true; }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }

    public class TMP_Dropdown : MonoBehaviour
    {
        public int value { get; set; }
    }

    public static class ShaderUtilities
    {
        public static string Keyword_Glow => "GLOW_ON";
        public static int ID_GlowColor => Shader.PropertyToID("_GlowColor");
        public static int ID_GlowOuter => Shader.PropertyToID("_GlowOuter");
        public static int ID_GlowOffset => Shader.PropertyToID("_GlowOffset");
        public static int ID_GlowInner => Shader.PropertyToID("_GlowInner");
        public static int ID_GlowPower => Shader.PropertyToID("_GlowPower");
    }
}
