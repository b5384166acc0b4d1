using UnityEngine;

/*
VEHICLES

Nine ships, nine pilots. Each vehicle is a wireframe silhouette paired with a
pilot name, and tuned with five stats — SPEED, ACCEL, HANDLING, SHIELD and
BOOST — as small multipliers off the track's own tuning. Index 0 is the original
Bullet at neutral 3s, so its multipliers are all exactly 1 and its silhouette is
WireShip's own edges.

Rivals take the roster in order from the second ship on; a rival that would
drive the player's own ship gets the Bullet instead.
*/
public static class Vehicles {
	public const int Count=9;

	// Bullet, Falce, Catamarano, Scheggia, Martello, Glaive, Stinger, Trident, Manta.
	public static readonly string[] Names={"BULLET","SCYTHE","CATAMARAN","SHARD","HAMMER","GLAIVE","STINGER","TRIDENT","MANTA"};
	/// <summary>
	/// The empty first entry belongs to the Bullet.
	/// </summary>
	public static readonly string[] Pilots={"","DENEB","SPICA","MIZAR","POLLUX","CASTOR","ALGOL","HADAR","MIRA"};

	static int _player=0;
	/// <summary>
	/// Out-of-range picks are clamped into 0..Count-1, so Player always indexes the roster.
	/// </summary>
	public static int Player { get=>_player; set=>_player=Mathf.Clamp(value,0,Count-1); }
	/// <summary>
	/// While the song stage and the video director are both active the racing ship is always the
	/// Bullet, whatever the player picked.
	/// </summary>
	public static int Racing { get=>SongStage.Active && VideoDirector.Active ? 0 : _player; }
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	static void ResetOnBoot() { _player=0; }

	/// <summary>
	/// Rival i drives ship i+1, clamped to 1..Count-1, so rival 0 gets SCYTHE and every rival from
	/// 7 on gets MANTA. The swap below compares against Racing, not Player, so during the video no
	/// rival is bumped to the Bullet.
	/// </summary>
	public static int ForRival(int i) {
		int v=Mathf.Clamp(i+1,1,Count-1);
		// When the rival's ship matches the racing ship it falls back to index 0.
		return v==Racing ? 0 : v;
	}

	// SPEED, ACCEL, HANDLING, SHIELD, BOOST. One point off neutral is 4% top speed,
	// 15% acceleration, 12% steering and 10% grip, 15% shield, and 20% boost.
	public const int StatCount=5;
	public const int StatMax=5;
	public static readonly string[] StatNames={"SPEED","ACCEL","HANDLING","SHIELD","BOOST"};
	/// <summary>
	/// Rows follow Names, columns follow StatNames, and values stay within 1..StatMax.
	/// </summary>
	static readonly int[,] Points={
		{3,3,3,3,3}, // BULLET
		{5,3,2,2,3}, // SCYTHE
		{2,3,4,4,2}, // CATAMARAN
		{3,5,4,1,2}, // SHARD
		{4,1,2,5,3}, // HAMMER
		{4,3,3,3,2}, // GLAIVE
		{4,4,2,2,3}, // STINGER
		{3,2,3,4,3}, // TRIDENT
		{2,3,5,3,2}, // MANTA
	};
	/// <summary>
	/// Neutral is 3, so the delta runs from -2 to +2. For example SCYTHE's speed of 5 gives TopMul
	/// 1+0.04*2 = 1.08.
	/// </summary>
	static float Delta(int v,int stat) { return Stat(v,stat)-3f; }
	public static float TopMul(int v) { return 1f+0.04f*Delta(v,0); }
	public static float AccelMul(int v) { return 1f+0.15f*Delta(v,1); }
	public static float SteerMul(int v) { return 1f+0.12f*Delta(v,2); }
	/// <summary>
	/// HANDLING drives both steering and grip. HANDLING 5 gives SteerMul 1.24 and GripMul 1.20, and
	/// HANDLING 1 gives 0.76 and 0.80.
	/// </summary>
	public static float GripMul(int v) { return 1f+0.10f*Delta(v,2); }
	/// <summary>
	/// HAMMER's shield of 5 gives 1.30, and SHARD's shield of 1 gives 0.70.
	/// </summary>
	public static float ShieldMul(int v) { return 1f+0.15f*Delta(v,3); }
	public static float BoostMul(int v) { return 1f+0.20f*Delta(v,4); }

	public static int Stat(int v,int stat) {
		// Any out-of-range ship or stat reads as neutral 3, so every multiplier becomes exactly 1.
		if(v<0 || v>=Count || stat<0 || stat>=StatCount) return 3;
		return Points[v,stat];
	}

	// Lateral clamp matching the ship's width. Cached per silhouette, since the
	// bounds never change.
	static readonly System.Collections.Generic.Dictionary<Vector3[],Vector2> HalfCache=new System.Collections.Generic.Dictionary<Vector3[],Vector2>();
	/// <summary>
	/// Entries are keyed by array reference. Ships 0 and any unknown index share WireShip.Edges, so
	/// they share one entry.
	/// </summary>
	public static Vector2 HalfSize(int v) {
		var e=Edges(v);
		if(!HalfCache.TryGetValue(e,out var h)) {
			float x=0, z=0;
			// Starting at 0 means the result is the largest absolute extent, never negative.
			// TRIDENT's outer prong at x=1.1 gives a half-width of 1.15.
			foreach(var p in e) { x=Mathf.Max(x,Mathf.Abs(p.x)); z=Mathf.Max(z,Mathf.Abs(p.z)); }
			// A small margin is added past the outermost vertex, 0.05 across and 0.10 along.
			h=new Vector2(x+0.05f, z+0.10f);
			HalfCache[e]=h;
		}
		return h;
	}

	/// <summary>
	/// Any index outside 1..8 falls back to the Bullet's silhouette, the same as Nozzles.
	/// </summary>
	public static Vector3[] Edges(int v) {
		switch(v) {
			case 1: return Falce;
			case 2: return Catamarano;
			case 3: return Scheggia;
			case 4: return Martello;
			case 5: return Glaive;
			case 6: return Stinger;
			case 7: return Trident;
			case 8: return Manta;
			default: return WireShip.Edges;
		}
	}

	static Vector3 V(float x,float y,float z) { return new Vector3(x,y,z); }

	// Takes edges as point pairs and adds the mirror image across x=0 of every
	// pair that is not on the centre line.
	static Vector3[] Mirror(params Vector3[] half) {
		// Each input pair yields either two or four output points, so capacity half.Length*2 is
		// always enough.
		var list=new System.Collections.Generic.List<Vector3>(half.Length*2);
		// The input must have an even length, or half[i+1] runs past the end.
		for(int i=0;i<half.Length;i+=2) {
			Vector3 a=half[i], b=half[i+1];
			list.Add(a);
			list.Add(b);
			// A pair with both ends on x=0 is kept once, so centre-line edges are not drawn twice.
			if(a.x!=0f || b.x!=0f) {
				list.Add(new Vector3(-a.x,a.y,a.z));
				list.Add(new Vector3(-b.x,b.y,b.z));
			}
		}
		return list.ToArray();
	}

	// Engine nozzle positions.
	static readonly Vector3[] BulletNozzles={V(-0.35f,0.05f,-1.05f),V(0.35f,0.05f,-1.05f)};
	public static Vector3[] Nozzles(int v) {
		switch(v) {
			case 1: return FalceNozzles;
			case 2: return CatamaranoNozzles;
			case 3: return ScheggiaNozzles;
			case 4: return MartelloNozzles;
			case 5: return GlaiveNozzles;
			case 6: return StingerNozzles;
			case 7: return TridentNozzles;
			case 8: return MantaNozzles;
			default: return BulletNozzles;
		}
	}
	static readonly Vector3[] FalceNozzles={V(-0.12f,0.04f,-1.05f),V(0.12f,0.04f,-1.05f)};
	static readonly Vector3[] CatamaranoNozzles={V(-0.85f,0.05f,-1.12f),V(0.85f,0.05f,-1.12f)};
	static readonly Vector3[] ScheggiaNozzles={V(-0.20f,0.03f,-1.02f),V(0.20f,0.03f,-1.02f)};
	static readonly Vector3[] MartelloNozzles={V(-1.18f,0.08f,-1.22f),V(1.18f,0.08f,-1.22f)};
	static readonly Vector3[] GlaiveNozzles={V(-0.13f,0.09f,-1.10f),V(0.13f,0.09f,-1.10f)};
	static readonly Vector3[] StingerNozzles={V(-0.25f,0.02f,-0.75f),V(0.25f,0.02f,-0.75f)};
	/// <summary>
	/// TRIDENT has three nozzles, with one on the centre line. Every other ship has a mirrored
	/// pair.
	/// </summary>
	static readonly Vector3[] TridentNozzles={V(-0.90f,0.15f,-1.02f),V(0f,0.20f,-1.02f),V(0.90f,0.15f,-1.02f)};
	static readonly Vector3[] MantaNozzles={V(-0.45f,0.02f,-0.78f),V(0.45f,0.02f,-0.78f)};

	// FALCE. A pointed nose, a raised centre spine, and swept wings with
	// clipped tips.
	static readonly Vector3[] Falce=Mirror(
		V(0f,0f,1.8f),V(0.2f,0f,0.2f),
		V(0.2f,0f,0.2f),V(0f,0.05f,-1.1f),
		V(0f,0f,1.8f),V(0f,0.3f,-0.2f),
		V(0f,0.3f,-0.2f),V(0f,0.05f,-1.1f),
		V(0f,0.3f,-0.2f),V(0.2f,0f,0.3f),
		V(0.2f,0f,0.3f),V(0.8f,0f,0.05f),
		V(0.8f,0f,0.05f),V(1.2f,-0.02f,-0.4f),
		V(1.2f,-0.02f,-0.4f),V(1.4f,-0.05f,-1.2f),
		V(1.4f,-0.05f,-1.2f),V(1f,0f,-0.75f),
		V(1f,0f,-0.75f),V(0.6f,0f,-0.55f),
		V(0.6f,0f,-0.55f),V(0.2f,0.02f,-0.5f));

	// CATAMARAN. Twin pyramid nacelles joined by cross-pieces, with a tail
	// pylon on the centre line.
	static Vector3[] BuildCatamarano() {
		// Both hulls are built explicitly for side -1 and +1, not through Mirror, since neither
		// lies on x=0.
		var nacelle=new System.Collections.Generic.List<Vector3>();
		for(int side=-1;side<=1;side+=2) {
			float x=0.85f*side;
			var nose=V(x,0f,1.30f);
			var rearL=V(x-0.25f,0.05f,-1.10f);
			var rearR=V(x+0.25f,0.05f,-1.10f);
			var top=V(x,0.38f,-0.65f);
			// Each nacelle is six edges, listed as point pairs: a base triangle plus three edges
			// rising to the top.
			nacelle.AddRange(new[] { nose,rearL,nose,rearR,rearL,rearR, nose,top,top,rearL,top,rearR });
		}
		// cross-pieces between the nacelles
		nacelle.AddRange(new[] {
			V(-0.60f,0.05f,0.25f),V(0.60f,0.05f,0.25f),
			V(-0.60f,0.05f,-0.75f),V(0.60f,0.05f,-0.75f),
			// tail pylon
			V(0f,0.05f,0.25f),V(0f,0.32f,-0.30f),
			V(0f,0.32f,-0.30f),V(0f,0.05f,-0.75f),
		});
		return nacelle.ToArray();
	}
	/// <summary>
	/// This runs in static field order. BuildCatamarano uses only locals and V, so it does not
	/// depend on any later field.
	/// </summary>
	static readonly Vector3[] Catamarano=BuildCatamarano();

	// SCHEGGIA. A wide arrowhead with an upper fin, raised wing planes and a
	// belly fin.
	static readonly Vector3[] Scheggia=Mirror(
		V(0f,0f,1.8f),V(0.55f,0f,-0.3f),
		V(0.55f,0f,-0.3f),V(1.4f,-0.05f,-1f),
		V(1.4f,-0.05f,-1f),V(0.35f,0.02f,-0.8f),
		V(0.35f,0.02f,-0.8f),V(0f,0.04f,-1.15f),
		V(0f,0f,1.8f),V(0f,0.42f,-0.3f),
		V(0f,0.42f,-0.3f),V(0f,0.3f,-0.95f),
		V(0f,0.3f,-0.95f),V(0f,0.04f,-1.15f),
		// upper fin
		V(0f,0.42f,-0.3f),V(0.55f,0f,-0.3f),
		V(0f,0.3f,-0.95f),V(0.35f,0.02f,-0.8f),
		// wing plane
		V(0.55f,0f,-0.3f),V(0.88f,0.14f,-0.62f),
		V(0.88f,0.14f,-0.62f),V(1.4f,-0.05f,-1f),V(0.88f,0.14f,-0.62f),V(0.35f,0.02f,-0.8f),
		// belly fin
		V(0f,0f,1.8f),V(0f,-0.26f,-0.45f),
		V(0f,-0.26f,-0.45f),V(0f,0.04f,-1.15f),
		V(0f,-0.26f,-0.45f),V(0.55f,0f,-0.3f));

	// MARTELLO. A boxy hull, slightly wider at the rear than the nose, with a
	// pod on each side.
	static readonly Vector3[] Martello=Mirror(
		// hull
		V(0f, -0.05f,1.2f),V(0.7f,-0.05f,1.2f),
		V(0.7f,-0.05f,1.2f),V(0.75f, 0f,-1.1f),
		V(0f, 0f,-1.1f),   V(0.75f, 0f,-1.1f),
		V(0f, 0.25f,0.5f), V(0.45f,0.25f,0.5f),
		V(0.45f,0.25f,0.5f),V(0.5f, 0.5f,-0.9f),
		V(0f, 0.5f,-0.9f), V(0.5f, 0.5f,-0.9f),
		V(0.7f, -0.05f,1.2f),V(0.45f,0.25f,0.5f),
		V(0.75f, 0f,-1.1f),V(0.5f,0.5f,-0.9f),
		// side pod
		V(1.18f, 0.1f,0.05f),V(1f, -0.05f,-1.2f),
		V(1.18f,0.1f,0.05f),V(1.36f,-0.05f,-1.2f),
		V(1.18f,0.1f,0.05f),V(1.18f, 0.3f,-1.2f),
		V(1f,  -0.05f,-1.2f),V(1.36f,-0.05f,-1.2f),
		V(1.36f,-0.05f,-1.2f),V(1.18f,0.3f,-1.2f),
		V(1.18f,0.3f,-1.2f),V(1f,   -0.05f,-1.2f),
		// strut between hull and pod
		V(0.74f, 0.02f,-0.5f),V(1.06f, 0.05f,-0.5f));

	// GLAIVE. A long tapered nose, a raised canopy and spine, wings swept back
	// to the tail, and a keel beneath.
	static readonly Vector3[] Glaive=Mirror(V(0f,0.02f,1.8f),V(0.62f,-0.06f,0.72f),
		V(0.62f,-0.06f,0.72f),V(0.14f,0.05f,0.55f),
		V(0f,0.02f,1.8f),V(0f,0.24f,0.85f),
		V(0f,0.24f,0.85f),V(0.62f,-0.06f,0.72f),V(0.14f,0.05f,0.55f),V(0.14f,0.05f,0.22f),
		V(0f,0.24f,0.85f),V(0f,0.50f,0.50f),
		V(0f,0.50f,0.50f),V(0f,0.46f,0.10f),
		V(0f,0.50f,0.50f),V(0.15f,0.14f,0.55f),
		V(0f,0.46f,0.10f),V(0.15f,0.14f,0.18f),
		V(0.15f,0.14f,0.55f),V(0.15f,0.14f,0.18f),V(0.14f,0.05f,0.22f),
		V(1.38f,-0.16f,-1.02f),V(1.38f,-0.16f,-1.02f),
		V(0.32f,0.02f,-0.84f),V(0.22f,0.28f,-0.15f),
		V(1.38f,-0.16f,-1.02f),V(0.22f,0.28f,-0.15f),V(0.32f,0.02f,-0.84f),
		V(0f,0.46f,0.10f),V(0f,0.30f,-0.45f),
		V(0f,0.30f,-0.45f),V(0f,0.16f,-1.10f),
		V(0f,0.30f,-0.45f),V(0.22f,0.28f,-0.15f),V(0.32f,0.02f,-0.84f),
		V(0.24f,0.04f,-1.10f),V(0.24f,0.04f,-1.10f),V(0f,0.16f,-1.10f),
		V(0f,0.02f,1.8f),V(0f,-0.20f,0.65f),
		V(0f,-0.20f,0.65f),V(0f,-0.30f,-0.55f),
		V(0f,-0.30f,-0.55f),V(0f,0.00f,-1.10f),
		V(0f,-0.20f,0.65f),V(0.62f,-0.06f,0.72f),V(0f,-0.30f,-0.55f),V(0.32f,0.02f,-0.84f));

	// STINGER. A narrow needle hull with forward-swept side wings and a tall
	// curled tail.
	static readonly Vector3[] Stinger=Mirror(V(0f,0f,1.7f),V(0.25f,0f,0.4f),
		V(0.25f,0f,0.4f),V(0.3f,0f,-0.7f),
		V(0f,0f,1.7f),V(0f,0.28f,0f),
		V(0f,0.28f,0f),V(0f,0.2f,-0.8f),V(0.25f,0f,0.2f),
		V(1.35f,-0.02f,0.75f),V(1.35f,-0.02f,0.75f),V(1.25f,-0.02f,0.35f),V(1.25f,-0.02f,0.35f),V(0.3f,0f,-0.55f),
		V(0f,0.2f,-0.8f),V(0f,0.55f,-1.15f),
		V(0f,0.55f,-1.15f),V(0f,0.95f,-0.95f),
		V(0f,0.95f,-0.95f),V(0f,0.9f,-0.6f),V(0f,0.9f,-0.6f),V(0f,0.7f,-0.5f),
		V(0.3f,0f,-0.7f),V(0f,0.2f,-0.8f));

	// TRIDENT. A central body flanked by two prongs, joined at the rear.
	static readonly Vector3[] Trident=Mirror(
		// body
		V(0f,0f,1.8f),V(0.18f,0f,0.4f),
		V(0f,0f,1.8f),V(0f,0.25f,0.3f),
		V(0.18f,0f,0.4f),V(0.25f,0f,-0.9f),
		V(0f,0.25f,0.3f),V(0f,0.3f,-1f),
		// outer prong nose
		V(0.9f,0f,1.2f),V(1.05f,0f,0.2f),
		V(0.9f,0f,1.2f),V(0.75f,0f,0.2f),
		V(0.9f,0f,1.2f),V(0.9f,0.22f,0.2f),
		V(1.05f,0f,0.2f),V(1.1f,0.05f,-1f),
		V(0.75f,0f,0.2f),V(0.7f,0.05f,-1f),
		V(0.9f,0.22f,0.2f),V(0.9f,0.3f,-1f),
		// braces between body and prong
		V(0.25f,0.05f,-0.2f),V(0.75f,0.05f,-0.2f),
		V(0.25f,0.05f,-0.9f),V(0.7f,0.05f,-0.95f),
		// central fin
		V(0.25f,0.05f,-0.9f),V(0f,0.3f,-1f),
		// outer prong deck
		V(0.7f,0.05f,-1f),V(1.1f,0.05f,-1f),
		V(0.9f,0.3f,-1f),V(1.1f,0.05f,-1f));

	// MANTA. Broad swept wings off a short body, a low canopy, and a thin tail
	// spike.
	static readonly Vector3[] Manta=Mirror(V(0f,0.05f,1.3f),V(0.35f,0f,1f),
		V(0.35f,0f,1f),V(0.45f,0f,1.6f),
		V(0.45f,0f,1.6f),V(0.55f,0f,0.9f),
		V(0.55f,0f,0.9f),V(1.1f,-0.02f,0.4f),
		V(1.1f,-0.02f,0.4f),V(1.45f,-0.05f,-0.35f),
		V(1.45f,-0.05f,-0.35f),V(1f,-0.02f,-0.55f),
		V(1f,-0.02f,-0.55f),V(0.45f,0f,-0.75f),
		V(0.45f,0f,-0.75f),V(0f,0.05f,-0.8f),
		V(0f,0.05f,1.3f),V(0f,0.22f,0.2f),
		V(0f,0.22f,0.2f),V(0f,0.05f,-0.8f),V(0f,0.22f,0.2f),V(0.55f,0f,0.9f),V(0f,0.22f,0.2f),V(1f,-0.02f,-0.55f),
		V(0f,0.05f,-0.8f),V(0f,0.08f,-1.2f),V(0f,0.08f,-1.2f),V(0f,0.14f,-1.6f));
}
