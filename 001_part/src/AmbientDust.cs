using UnityEngine;

/// <summary>
/// Phosphor dust floating in the air around the race camera. Each mote drifts slowly in world
/// space and wraps inside a box around the camera, so the field never runs out; it is drawn as a
/// dot stretched a little against the camera's motion. visibility fades the whole field. When
/// frozen the motes neither drift nor wrap, so the field stays where it was scattered (the finish
/// shot fills the camera frustum with it).
/// </summary>
public class AmbientDust : MonoBehaviour
{
    /// <summary>0..1 fade of the whole field.</summary>
    [Range(0f, 1f)] public float visibility = 1f;
    /// <summary>Motes hold still and stop wrapping around the camera.</summary>
    [System.NonSerialized] public bool frozen;

    const int Count = 260;
    static readonly Vector3 Box = new Vector3(90f, 40f, 140f);
    const float AheadBias = 30f;        // box centre sits this far in front of the camera
    const float StreakPerSpeed = 0.015f; // streak length per m/s of camera motion
    const float MaxStreak = 3f;
    static readonly Color DustColor = new Color(0.75f, 0.95f, 1.2f, 1f);

    Vector3[] _pos;
    Vector3[] _vel;
    float[] _phase;
    Transform _viewer;
    Vector3 _lastViewer;
    bool _haveLast;
    BeamMesh _beams;

    void Start()
    {
        var game = FindFirstObjectByType<VectorRaceGame>();
        if (game != null && game.vectorCamera != null) _viewer = game.vectorCamera.transform;
        _beams = BeamMesh.Create("AmbientDustBeams", transform, game != null ? game.beamMaterial : null);
        // Detached and reset to identity: the motes are stored in world space.
        _beams.transform.SetParent(null);
        _beams.transform.position = Vector3.zero;
        _beams.transform.rotation = Quaternion.identity;
        _beams.transform.localScale = Vector3.one;
        _pos = new Vector3[Count];
        _vel = new Vector3[Count];
        _phase = new float[Count];
        for (int i = 0; i < Count; i++)
        {
            _vel[i] = Random.insideUnitSphere * Random.Range(0.3f, 1.2f);
            _phase[i] = Random.value * 6.28f;
        }
        Redistribute();
    }

    void OnEnable() => TrackPath.OnOriginShift += HandleOriginShift;
    void OnDisable() => TrackPath.OnOriginShift -= HandleOriginShift;

    void OnDestroy()
    {
        if (_beams != null) Destroy(_beams.gameObject);
    }

    /// <summary>World origin moved back by dz along Z: the motes and the camera history follow.</summary>
    void HandleOriginShift(float dz)
    {
        if (_pos == null) return;
        var off = new Vector3(0f, 0f, dz);
        for (int i = 0; i < _pos.Length; i++) _pos[i] -= off;
        _lastViewer -= off;
    }

    Vector3 BoxCenter => _viewer != null ? _viewer.position + _viewer.forward * AheadBias : transform.position;

    /// <summary>Scatters every mote at random inside the box around the camera.</summary>
    public void Redistribute()
    {
        if (_pos == null) return;
        Vector3 c = BoxCenter;
        for (int i = 0; i < _pos.Length; i++)
            _pos[i] = c + new Vector3((Random.value - 0.5f) * Box.x, (Random.value - 0.5f) * Box.y,
                (Random.value - 0.5f) * Box.z);
        _haveLast = false;
    }

    /// <summary>Scatters every mote inside cam's view between the near and far distances.</summary>
    public void RedistributeFrustum(Camera cam, float near, float far)
    {
        if (_pos == null || cam == null) return;
        Transform t = cam.transform;
        float tanY = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float tanX = tanY * cam.aspect;
        for (int i = 0; i < _pos.Length; i++)
        {
            // Depth goes with the square of a uniform value, so about a third of the motes land
            // in the nearest tenth of the range, where the beam fade still shows them.
            float r = Random.value;
            float d = near + (far - near) * r * r;
            float x = (Random.value * 2f - 1f) * tanX * d;
            float y = (Random.value * 2f - 1f) * tanY * d;
            _pos[i] = t.position + t.right * x + t.up * y + t.forward * d;
        }
        _haveLast = false;
    }

    void LateUpdate()
    {
        if (_beams == null) return;
        float dt = Time.deltaTime;
        // Camera velocity from its last position; the first frame after a scatter has none.
        Vector3 viewerPos = _viewer != null ? _viewer.position : transform.position;
        Vector3 viewerVel = _haveLast && dt > 0f ? (viewerPos - _lastViewer) / dt : Vector3.zero;
        _lastViewer = viewerPos;
        _haveLast = true;

        if (!frozen && _pos != null)
        {
            Vector3 c = BoxCenter;
            for (int i = 0; i < _pos.Length; i++)
            {
                _pos[i] += _vel[i] * dt;
                // Each axis wraps inside +-half the box, so a mote that leaves one side comes back
                // on the other.
                Vector3 rel = _pos[i] - c;
                rel.x = Mathf.Repeat(rel.x + Box.x * 0.5f, Box.x) - Box.x * 0.5f;
                rel.y = Mathf.Repeat(rel.y + Box.y * 0.5f, Box.y) - Box.y * 0.5f;
                rel.z = Mathf.Repeat(rel.z + Box.z * 0.5f, Box.z) - Box.z * 0.5f;
                _pos[i] = c + rel;
            }
        }

        _beams.Clear();
        if (visibility > 0.001f && _pos != null)
        {
            Vector3 streak = -viewerVel * StreakPerSpeed;
            if (streak.magnitude > MaxStreak) streak = streak.normalized * MaxStreak;
            float time = Time.time;
            for (int i = 0; i < _pos.Length; i++)
            {
                Color col = DustColor;
                // Slow twinkle between 0.35 and 0.85.
                col.a = visibility * (0.6f + 0.25f * Mathf.Sin(time * 1.7f + _phase[i]));
                _beams.AddSegment(_pos[i], _pos[i] + streak, col);
            }
        }
        // Apply also runs when nothing was added, so a faded field leaves nothing on screen.
        _beams.Apply();
    }
}
