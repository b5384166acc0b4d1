using UnityEngine;

/// <summary>
/// The player's wire-frame fighter: a single-mesh delta spaceship.
/// </summary>
public class WireShip : MonoBehaviour
{
    public Material beamMaterial;

    public BeamMesh Beams { get; private set; }

    static readonly Vector3 Nose = new Vector3(0f, 0f, 1.6f);
    static readonly Vector3 TailL = new Vector3(-0.6f, 0.1f, -1.0f);
    static readonly Vector3 TailR = new Vector3(0.6f, 0.1f, -1.0f);
    static readonly Vector3 WingL = new Vector3(-1.35f, -0.15f, -1.2f);
    static readonly Vector3 WingR = new Vector3(1.35f, -0.15f, -1.2f);
    static readonly Vector3 Top = new Vector3(0f, 0.45f, -0.55f);
    static readonly Vector3 Belly = new Vector3(0f, -0.2f, -0.5f);

    /// <summary>
    /// Flat list of endpoint pairs. Its length must stay even because SetVehicle reads it two
    /// entries at a time.
    /// </summary>
    public static readonly Vector3[] Edges =
    {
        Nose, WingL, WingL, TailL, TailL, TailR, TailR, WingR, WingR, Nose, // wing deck outline
        Nose, Top, Top, TailL, Top, TailR, // canopy ridge lines
        Nose, Belly, Belly, TailL, Belly, TailR, // under deck
    };

    /// <summary>Current vehicle index.</summary>
    public int Vehicle { get; private set; } = -1;

    /// <summary>
    /// Beams must exist before SetVehicle, or the hull mesh is skipped.
    /// </summary>
    void Start()
    {
        // Vehicle stays -1 until this first SetVehicle call.
        var beams = BeamMesh.Create("ShipBeams", transform, beamMaterial);
        BeamsRoot = beams.gameObject;
        Beams = beams;
        SetVehicle(Vehicles.Player);
    }

    public GameObject BeamsRoot { get; private set; }

    /// <summary>Swap hull + exhaust nozzles for a race vehicle (or back to the ship).</summary>
    public void SetVehicle(int v)
    {
        Vehicle = v;
        var edges = Vehicles.Edges(v);
        // A call before Start skips the mesh but still updates the explosion edges and the trails.
        if (Beams != null)
        {
            Beams.Clear();
            // Stepping by 2 needs an even edge count; an odd count reads past the end.
            for (int i = 0; i < edges.Length; i += 2) Beams.AddSegment(edges[i], edges[i + 1]);
            Beams.Apply();
        }
        var exp = GetComponent<ShipExplosion>();
        if (exp != null) exp.edges = edges;
        // point the engine trails that follow this ship at the new nozzles
        foreach (var trail in Object.FindObjectsByType<EngineTrail>(FindObjectsSortMode.None))
        {
            // The scan covers every EngineTrail in the scene, so only trails bound to this ship
            // are retargeted.
            if (trail.ship != null && trail.ship.gameObject == gameObject)
                trail.nozzles = Vehicles.Nozzles(v);
        }
    }
}
