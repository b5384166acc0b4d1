using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Track coins. A stage with explicit micro-events takes its coins from `layout.coins`; otherwise
/// every 420 m cell may hold one row of coins along the track (TrackPath.CoinRowInCell). Flying
/// through a coin adds to the score and shows the value rising at the spot. Taken coins stay gone
/// until the ship respawns.
/// </summary>
public class CoinManager : MonoBehaviour
{
    public ShipController ship;
    public Material beamMaterial;
    public SfxSound sfx;
    public Camera vectorCamera;

    const float Cell = 420f;            // cell length of TrackPath.CoinRowInCell
    const float RowSpacing = 7f;        // metres between the coins of a row
    const int CoinValue = 100;
    const float Radius = 0.55f;
    const float Height = 1.1f;          // coin centre above the floor
    const float PickS = 2.5f;           // pickup reach along the track
    const float PickLat = 1.6f;         // pickup reach across the track
    const float DrawBehind = 5f, DrawAhead = 260f;
    const float PopupTime = 0.7f;
    static readonly Color CoinColor = new Color(1f, 0.85f, 0.3f, 1f);

    struct Coin { public int key; public float s, lat; }
    struct Popup { public Vector3 pos; public float t; }

    readonly List<Coin> _coins = new List<Coin>();
    readonly HashSet<int> _taken = new HashSet<int>();
    readonly List<Popup> _popups = new List<Popup>();
    BeamMesh _beams;
    BeamMesh _popupBeams;
    string _valueText;

    void Start()
    {
        _beams = BeamMesh.Create("CoinBeams", transform, beamMaterial);
        // Detached and reset to identity so the world-space segments are drawn where computed.
        _beams.transform.SetParent(null);
        _beams.transform.position = Vector3.zero;
        _beams.transform.rotation = Quaternion.identity;
        _beams.transform.localScale = Vector3.one;
        _popupBeams = BeamMesh.Create("CoinPopups", transform, beamMaterial);
        _popupBeams.transform.SetParent(null);
        _popupBeams.transform.position = Vector3.zero;
        _popupBeams.transform.rotation = Quaternion.identity;
        _popupBeams.transform.localScale = Vector3.one;
        _popupBeams.Tint = CoinColor;
        _valueText = CoinValue.ToString();
        if (ship != null) ship.OnRespawned += ResetCoins;
    }

    void OnDestroy()
    {
        if (ship != null) ship.OnRespawned -= ResetCoins;
        if (_beams != null) Destroy(_beams.gameObject);
        if (_popupBeams != null) Destroy(_popupBeams.gameObject);
    }

    void OnEnable() => TrackPath.OnOriginShift += HandleOriginShift;
    void OnDisable() => TrackPath.OnOriginShift -= HandleOriginShift;

    /// <summary>Popups live in world space and move with an origin shift.</summary>
    void HandleOriginShift(float dz)
    {
        var off = new Vector3(0f, 0f, dz);
        for (int i = 0; i < _popups.Count; i++)
        {
            var p = _popups[i];
            p.pos -= off;
            _popups[i] = p;
        }
    }

    /// <summary>New run (respawn): every coin is back.</summary>
    void ResetCoins()
    {
        _taken.Clear();
        _popups.Clear();
    }

    /// <summary>Coins between s0 and s1 that are still there.</summary>
    void Collect(float s0, float s1)
    {
        _coins.Clear();
        if (TrackPath.ExplicitMicro)
        {
            var list = TrackPath.Layout != null ? TrackPath.Layout.coins : null;
            if (list == null) return;
            for (int i = 0; i < list.Length; i++)
            {
                // Explicit coins use negative keys, so they never meet the cell keys.
                int key = -1 - i;
                if (list[i].s < s0 || list[i].s > s1 || _taken.Contains(key)) continue;
                _coins.Add(new Coin { key = key, s = list[i].s, lat = list[i].latFrac * TrackPath.HalfWidth(list[i].s) });
            }
            return;
        }
        int k0 = Mathf.FloorToInt(s0 / Cell) - 1;
        int k1 = Mathf.FloorToInt(s1 / Cell);
        for (int k = k0; k <= k1; k++)
        {
            if (!TrackPath.CoinRowInCell(k, out float rowS, out float rowLatFrac, out int count)) continue;
            for (int j = 0; j < count; j++)
            {
                float cs = rowS + j * RowSpacing;
                // Key = cell * 64 + coin index in the row.
                int key = k * 64 + j;
                if (cs < s0 || cs > s1 || _taken.Contains(key)) continue;
                _coins.Add(new Coin { key = key, s = cs, lat = rowLatFrac * TrackPath.HalfWidth(cs) });
            }
        }
    }

    void LateUpdate()
    {
        if (_beams == null || ship == null) return;
        float ps = ship.DistanceS;
        Collect(ps - DrawBehind, ps + DrawAhead);
        bool canTake = ship.inputEnabled && !ship.IsDead && !ship.warp && !ship.HiddenForMenu;
        _beams.Clear();
        float spin = Time.time * 3f;
        for (int i = 0; i < _coins.Count; i++)
        {
            Coin c = _coins[i];
            TrackPath.Frame(c.s, out Vector3 center, out Vector3 fwd, out Vector3 right, out Vector3 up);
            Vector3 at = center + right * c.lat + up * Height;
            if (canTake && Mathf.Abs(ps - c.s) < PickS && Mathf.Abs(ship.Lateral - c.lat) < PickLat)
            {
                _taken.Add(c.key);
                ship.AddScore(CoinValue);
                if (sfx != null) sfx.PlayCoin();
                _popups.Add(new Popup { pos = at + up * 0.8f, t = 0f });
                continue;
            }
            // A ring standing on the track, turning about the up axis.
            Vector3 axis = right * Mathf.Cos(spin + c.s * 0.1f) + fwd * Mathf.Sin(spin + c.s * 0.1f);
            Vector3 prev = at + axis * Radius;
            for (int k = 1; k <= 8; k++)
            {
                float a = k * Mathf.PI * 0.25f;
                Vector3 next = at + axis * (Radius * Mathf.Cos(a)) + up * (Radius * Mathf.Sin(a));
                _beams.AddSegment(prev, next, CoinColor);
                prev = next;
            }
        }
        _beams.Apply();
        DrawPopups();
    }

    /// <summary>The coin value rises and fades where the coin was, facing the camera.</summary>
    void DrawPopups()
    {
        _popupBeams.Clear();
        if (_popups.Count > 0 && vectorCamera != null)
        {
            float dt = Time.deltaTime;
            Vector3 right = vectorCamera.transform.right, up = vectorCamera.transform.up;
            float half = VectorFont.Measure(_valueText, 0.42f, 0.16f) * 0.5f;
            for (int i = _popups.Count - 1; i >= 0; i--)
            {
                var p = _popups[i];
                p.t += dt;
                if (p.t >= PopupTime) { _popups.RemoveAt(i); continue; }
                _popups[i] = p;
                if (ChaseCamera.CinematicNow) continue;
                float k = p.t / PopupTime;
                Vector3 at = p.pos + Vector3.up * (k * 1.4f);
                VectorFont.DrawOriented(_popupBeams, _valueText, at - right * half, right, up, 0.42f, 0.62f, 0.16f, 1f - k * k);
            }
        }
        _popupBeams.Apply();
    }
}
