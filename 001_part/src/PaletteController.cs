using UnityEngine;

/// <summary>
/// Colour palette of the race scene. The stage's track colour is applied as the tint of the
/// track's beam mesh, so the white track lines take the stage colour.
/// </summary>
public class PaletteController : MonoBehaviour
{
    [Tooltip("Colore della pista (dallo stage).")]
    public Color trackColor = new Color(0.6f, 0.9f, 1f);

    TrackRenderer _track;

    void LateUpdate()
    {
        if (_track == null) _track = FindFirstObjectByType<TrackRenderer>();
        // The track mesh is created in TrackRenderer.Start, so it may not exist yet on the first
        // frames. BeamMesh.Tint ignores an unchanged value.
        if (_track != null && _track.Beams != null) _track.Beams.Tint = trackColor;
    }
}
