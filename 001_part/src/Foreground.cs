using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shared materials for what stands in front of the vector scene: the occluder that hides the
/// beams behind a surface, and an always-on-top copy of a beam material for camera overlays.
/// </summary>
public static class Foreground
{
    // After the HUD overlays at 3000, so the overlay beams cover them.
    const int OverlayQueue = 3100;
    // UnityEngine.Rendering.CompareFunction.Always, read by the beam shader's ZTest [_ZTest].
    const float ZTestAlways = 8f;

    static Material _occluder;
    static readonly Dictionary<Material, Material> _always = new Dictionary<Material, Material>();

    /// <summary>
    /// Writes depth and no colour, so the beams behind its surfaces fail the depth test. One
    /// material, shared by every occluder.
    /// </summary>
    public static Material Occluder
    {
        get
        {
            if (_occluder == null)
                _occluder = new Material(Shader.Find("Hidden/Vectrex/Occluder")) { name = "Occluder" };
            return _occluder;
        }
    }

    /// <summary>
    /// A copy of beamMaterial that ignores depth and draws after the HUD, so its beams show over
    /// everything, occluders included. One copy per source material.
    /// </summary>
    public static Material BeamAlways(Material beamMaterial)
    {
        if (!_always.TryGetValue(beamMaterial, out Material m) || m == null)
        {
            m = new Material(beamMaterial) { name = beamMaterial.name + " (always)", renderQueue = OverlayQueue };
            m.SetFloat("_ZTest", ZTestAlways);
            _always[beamMaterial] = m;
        }
        return m;
    }
}
