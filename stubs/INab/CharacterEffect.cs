// Stand-in for the INab VFX Assets store asset: CharacterEffect, a VFX prefab played around a character.
using UnityEngine;
using UnityEngine.VFX;
using UnityEngine.VFX.Utility;

namespace INab.VFXAssets
{
    public class CharacterEffect : MonoBehaviour
    {
        public GameObject effectPrefab;
        public GameObject instantiatedEffectPrefab;
        public Renderer meshRenderer;
        public VFXPropertyBinder vfxBinder;
        public VisualEffect vfxComponent;

        // Makes the effect instance (a child of this object) when there is none, then plays it.
        public void StartEffect()
        {
            if (instantiatedEffectPrefab == null && effectPrefab != null)
            {
                instantiatedEffectPrefab = Instantiate(effectPrefab, transform);
                vfxComponent = instantiatedEffectPrefab.GetComponent<VisualEffect>();
                vfxBinder = instantiatedEffectPrefab.GetComponent<VFXPropertyBinder>();
            }
            if (vfxComponent != null) vfxComponent.Play();
        }

        public void StopEffect()
        {
            if (vfxComponent != null) vfxComponent.Stop();
        }
    }
}
