using UnityEngine;

namespace Skate
{
    /// <summary>Scrolls the water material's base and detail maps and varies its
    /// ripple depth so the water reads as moving rather than a picture laid on
    /// the floor.</summary>
    public class WaterFlow : MonoBehaviour
    {
        static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
        static readonly int Bump = Shader.PropertyToID("_BumpScale");
        static readonly int Detail = Shader.PropertyToID("_DetailAlbedoMap");
        static readonly int DetailBump = Shader.PropertyToID("_DetailNormalMapScale");

        Material _m;

        void Start()
        {
            var r = GetComponent<Renderer>();
            // Renderer.material returns this renderer's own material instance, so the scrolling
            // affects only this object. Without a Renderer, Update does nothing.
            if (r != null) _m = r.material;
        }

        void Update()
        {
            if (_m == null) return;
            float t = Time.time;
            // The layers drift across instead of running straight down,
            // wobbled by a slow sine so it reads as water rather than a conveyor.
            _m.SetTextureOffset(BaseMap, new Vector2(t * 0.032f + Mathf.Sin(t * 0.25f) * 0.02f,
                                                     t * 0.017f + Mathf.Sin(t * 0.30f) * 0.015f));
            // The detail layer runs against the base layer in x, so the two never line up into one
            // moving picture.
            _m.SetTextureOffset(Detail, new Vector2(-t * 0.045f, t * 0.028f + Mathf.Cos(t * 0.4f) * 0.02f));

            // Breathing ripple depth.
            _m.SetFloat(Bump, 0.7f + 0.3f * Mathf.Sin(t * 0.7f));
            // Ripple depth swings 0.4 to 1.0 on the base layer and 0.25 to 0.65 on the detail
            // layer, out of step with each other.
            _m.SetFloat(DetailBump, 0.45f + 0.2f * Mathf.Sin(t * 1.1f + 1.3f));
        }
    }
}
