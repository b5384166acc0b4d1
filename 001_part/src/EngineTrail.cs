using UnityEngine;

/// <summary>
/// Exhaust trails of a ship: each nozzle (a local point on the hull) leaves a fading line through
/// the world points it passed in the last fraction of a second, so the trail grows with speed.
/// Drawn in beams with the ship's WireShip material. WireShip.SetVehicle points the trails
/// bound to its ship at the new vehicle's nozzles.
/// </summary>
public class EngineTrail : MonoBehaviour
{
    public ShipController ship;
    /// <summary>Nozzle positions in the ship's local space (Vehicles.Nozzles).</summary>
    public Vector3[] nozzles;

    const int Points = 10;          // samples kept per nozzle
    const float Spacing = 0.025f;   // seconds between samples: the trail spans 0.25 s of travel
    static readonly Color Hot = new Color(1f, 0.7f, 0.35f, 1f);

    BeamMesh _beams;
    Vector3[,] _hist;               // [sample, nozzle], world space, newest at _head
    Vector3[] _bound;               // the nozzle array _hist was made for
    int _head, _count;
    float _acc;

    void Start()
    {
        var ws = ship != null ? ship.GetComponent<WireShip>() : null;
        _beams = BeamMesh.Create("EngineTrail", transform, ws != null ? ws.beamMaterial : null);
        // Detached at the world origin: the samples are world coordinates.
        _beams.transform.SetParent(null);
        _beams.transform.position = Vector3.zero;
        _beams.transform.rotation = Quaternion.identity;
        _beams.transform.localScale = Vector3.one;
        if (ship != null)
        {
            _beams.gameObject.layer = ship.gameObject.layer;
            ship.OnRespawned += HandleRespawn;
        }
    }

    void OnDestroy()
    {
        if (ship != null) ship.OnRespawned -= HandleRespawn;
        if (_beams != null) Destroy(_beams.gameObject);
    }

    void OnEnable() { TrackPath.OnOriginShift += HandleOriginShift; }
    void OnDisable() { TrackPath.OnOriginShift -= HandleOriginShift; }

    void HandleOriginShift(float dz)
    {
        // The samples move with the origin, so the trail stays where the ship really was.
        if (_hist == null) return;
        Vector3 world = new Vector3(0f, 0f, dz);
        for (int i = 0; i < Points; i++)
            for (int k = 0; k < _hist.GetLength(1); k++) _hist[i, k] -= world;
    }

    // A respawn moves the ship away at once: the old trail would stretch across the track.
    void HandleRespawn() => _count = 0;

    void LateUpdate()
    {
        if (_beams == null) return;
        _beams.Clear();
        if (ship == null || nozzles == null || ship.IsDead || ship.visualAlpha <= 0.01f)
        {
            _count = 0;
            _beams.Apply();
            return;
        }
        if (nozzles != _bound)
        {
            _bound = nozzles;
            _hist = new Vector3[Points, nozzles.Length];
            _count = 0;
        }
        Transform t = ship.transform;
        _acc += Time.deltaTime;
        if (_count == 0 || _acc >= Spacing)
        {
            _acc = 0f;
            _head = (_head + 1) % Points;
            for (int k = 0; k < nozzles.Length; k++) _hist[_head, k] = t.TransformPoint(nozzles[k]);
            if (_count < Points) _count++;
        }
        float a = Mathf.Clamp01(ship.Speed01) * ship.visualAlpha;
        if (a > 0.01f)
        {
            for (int k = 0; k < nozzles.Length; k++)
            {
                // From the nozzle as it is now back through the samples, fading with age.
                Vector3 prev = t.TransformPoint(nozzles[k]);
                for (int i = 0; i < _count; i++)
                {
                    Vector3 p = _hist[(_head - i + Points) % Points, k];
                    Color c = Hot;
                    c.a = a * (1f - i / (float)_count);
                    _beams.AddSegment(prev, p, c);
                    prev = p;
                }
            }
        }
        _beams.Apply();
    }
}
