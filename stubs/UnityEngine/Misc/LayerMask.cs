// Stand-in for Unity's LayerMask: a bit mask plus the project's layer name table (filled by the host).
using System;

namespace UnityEngine
{
    public struct LayerMask
    {
        static readonly string[] _names = new string[32];
        static LayerMask()
        {
            _names[0] = "Default"; _names[1] = "TransparentFX"; _names[2] = "Ignore Raycast"; _names[4] = "Water"; _names[5] = "UI";
        }

        int _mask;
        public int value { get => _mask; set => _mask = value; }

        public static implicit operator int(LayerMask m) => m._mask;
        public static implicit operator LayerMask(int v) => new LayerMask { _mask = v };

        /// <summary>
        /// Unity has no such method, since its layer names come from the project's tag and layer
        /// settings.
        /// </summary>
        public static void SetLayerName(int layer, string name)
        {
            if (layer < 0 || layer > 31) throw new ArgumentOutOfRangeException(nameof(layer));
            _names[layer] = string.IsNullOrEmpty(name) ? null : name;
        }

        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(_names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }
}
