/*
 * Runs an obstacle event as a four-phase state machine driven from Update. Idle picks a zone from
 * the layout's obstacleZones or from a random timer. Announce waits for the ship to reach the zone
 * start. Run moves a destruction front behind the ship, checks hits and pays rewards, and Cooldown
 * keeps pushing the front until the ship is well past the zone. Barrier rows are never stored:
 * Row, RowLat and H recompute them from _zoneStart, the row index and _zoneClock, so drawing, hits
 * and the AI queries agree. OccluderPanels builds view-aligned quads just past a camera's near
 * plane.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Evento ostacolo: su un tratto di pista compaiono file di barriere che
/// scorrono di lato, mentre un fronte di distruzione insegue la nave e
/// cancella la pista alle sue spalle. Impatto: danno allo scudo. Una fila
/// superata senza urti = punti.
///
/// Se lo stage dichiara `layout.obstacleZones`, le zone sono quelle;
/// altrimenti gli eventi sono programmati a caso durante la corsa.
/// </summary>
public class ObstacleRun : MonoBehaviour
{
	public ShipController ship;
	public TrackRenderer track;
	public ChaseCamera chaseCamera;
	public Camera vectorCamera;
	public SfxSound sfx;
	public Material beamMaterial;
	[Header("Scheduling (random)")]
	[Tooltip("PRIMO evento della corsa: presto, cosi' sta prima del Leap anche sugli stage corti (su VEGA la finestra utile sono i primi ~2.5 km).")]
	public float firstDelayMin = 28f;
	public float firstDelayMax = 45f;
	/// <summary>
	/// After each cooldown the next random event waits a time drawn uniformly between these two
	/// values.
	/// </summary>
	public float minInterval = 55f, maxInterval = 95f;
	[Tooltip("Tetto di eventi per corsa: oltre, basta (il respawn azzera).")]
	public int maxPerRace = 2;
	[Tooltip("Durata dell'annuncio prima dell'ingresso in zona.")]
	public float announceTime = 2.4f;
	[Header("Sezione")]
	public float zoneLength = 620f;
	[Tooltip("Spaziatura delle file di barriere (m).")]
	public float rowSpacing = 62f;
	[Tooltip("Danno scudo per urto (il muro a strisciata piena fa ~0.1/colpo).")]
	public float hitDamage = 0.25f;
	[Range(0.5f, 1f), Tooltip("Il fronte di distruzione insegue a questa frazione della velocita' massima SENZA boost. Deve stare sotto il tetto a muso su (84%) con margine, o schivare col trim diventa una condanna.")]
	public float chasePace = 0.7f;
	[Tooltip("Dopo un urto il fronte trattiene il passo per questi secondi: la botta non deve diventare una spirale di morte.")]
	public float hitMercy = 1.3f;
	[Header("Aspetto")]
	public Color obstacleColor = new Color(1f, 0.4f, 0.3f);
	public Color warningColor = new Color(1f, 0.2f, 0.15f);
	public float barrierWidth = 4.2f;
	public float barrierHeight = 2.3f;
	[Header("Ricompensa")]
	[Tooltip("Punti per fila di barriere superata senza impatto.")]
	public int passBonus = 150;
	public Color bonusColor = new Color(1f, 0.85f, 0.3f);
	public float popupTime = 0.7f;

	/// <summary>
	/// True from entering Announce until the return to Idle, through ResetAll or the end of
	/// Cooldown.
	/// </summary>
	public static bool Active { get; private set; }
	public static ObstacleRun Instance { get; private set; }

	enum Phase { Idle, Announce, Run, Cooldown }

	struct Popup { public Vector3 pos; public float t; }
	readonly List<Popup> _popups = new();

	Phase _phase;
	float _timer;
	int _runsThisRace;
	int _zoneIdx;
	float _zoneClock;  // tempo della zona: parte dall'annuncio (l'IA predice in anticipo)
	/// <summary>
	/// Seconds the front stays still; set to hitMercy on each hit and counted down every Run frame.
	/// </summary>
	float _frontHold;

	void Start()
	{
		Instance = this;
		_beams = BeamMesh.Create("ObstacleBeams", transform, beamMaterial);
		// Detached and reset to the world origin, so segments computed in world space through
		// TrackPath.Frame need no further transform.
		_beams.transform.SetParent(null);
		_beams.transform.position = Vector3.zero;
		_beams.transform.rotation = Quaternion.identity;
		_beams.transform.localScale = Vector3.one;
		_beams.Tint = obstacleColor;
		// Parented to the vector camera and put on the ship's layer, so the announcement is laid
		// out in camera space.
		_text = BeamMesh.Create("ObstacleText", vectorCamera.transform, beamMaterial);
		_text.gameObject.layer = ship.gameObject.layer;
		_text.Tint = warningColor;
		_popupBeams = BeamMesh.Create("ObstaclePopups", transform, beamMaterial);
		_popupBeams.transform.SetParent(null);
		_popupBeams.transform.position = Vector3.zero;
		_popupBeams.transform.rotation = Quaternion.identity;
		_popupBeams.transform.localScale = Vector3.one;
		_popupBeams.Tint = bonusColor;
		_bonusText = passBonus.ToString();
		_timer = Random.Range(firstDelayMin, firstDelayMax);
		// A respawn cancels any running event and restarts scheduling as at race start.
		if (ship != null) ship.OnRespawned += ResetAll;
	}

	void OnDestroy()
	{
		if (Instance == this) Instance = null;
		if (ship != null) ship.OnRespawned -= ResetAll;
		if (_beams != null) Destroy(_beams.gameObject);
		if (_popupBeams != null) Destroy(_popupBeams.gameObject);
		Clear();
		Active = false;
	}

	void OnEnable() => TrackPath.OnOriginShift += HandleOriginShift;
	void OnDisable() => TrackPath.OnOriginShift -= HandleOriginShift;
	/// <summary>
	/// Popups hold world positions, so they move back by the same dz as the origin. Barriers need
	/// no shift because they are rebuilt from TrackPath every frame. Each struct is read, edited
	/// and written back because the list indexer returns a copy.
	/// </summary>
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

	/// <summary>
	/// The front is withdrawn here only while the phase is still Run.
	/// </summary>
	void Clear()
	{
		TrackPath.ObstacleStartS = float.PositiveInfinity;
		TrackPath.ObstacleEndS = float.NegativeInfinity;
		if (chaseCamera != null) chaseCamera.overheadMode = false;
		if (track != null && _phase == Phase.Run) track.dismantleFrontS = float.NegativeInfinity;
	}

	/// <summary>
	/// Any phase goes back to Idle with counters zeroed, popups dropped and a fresh first delay
	/// drawn.
	/// </summary>
	public void ResetAll()
	{
		Clear();
		if (track != null) track.dismantleFrontS = float.NegativeInfinity;
		_phase = Phase.Idle;
		Active = false;
		_runsThisRace = 0;
		_zoneIdx = 0;
		_frontHold = 0f;
		_popups.Clear();
		_timer = Random.Range(firstDelayMin, firstDelayMax);
	}

	bool Racing => ship != null && ship.inputEnabled && !ship.IsDead && !ship.IsFalling && !ship.cinematic;

	// La zona deve finire prima della fine del mondo e stare lontana da
	// zone Leap e curve sopraelevate.
	bool ZoneFits(float start)
	{
		float end = start + zoneLength;
		if (end + 480f + 300f > TrackPath.WorldEndS) return false;
		for (float x = start - 700f; x <= end + 480f + 550f; x += 150f)
			if (TrackPath.InLeapZone(x) || TrackPath.HardBank01(x) > 0f) return false;
		return true;
	}

	void Update()
	{
		float dt = Time.deltaTime;
		// Leaving the racing state during an active phase (death, fall, cinematic, input off)
		// aborts the event.
		if (_phase != Phase.Idle && !Racing) { ResetAll(); return; }
		// Only the random branch reads _timer, so this key has no effect when a layout is present.
		if (DevKeys.Down(KeyCode.F6) && _phase == Phase.Idle) _timer = 0.01f;

		switch (_phase)
		{
			case Phase.Idle:
				if (TrackPath.Layout != null)
				{
					var zs = TrackPath.Layout.obstacleZones;
					// Zones whose end the ship has already passed are skipped, so a late start
					// never announces a zone behind the ship.
					while (zs != null && _zoneIdx < zs.Length
						&& ship.DistanceS > zs[_zoneIdx] + zoneLength) _zoneIdx++;
					if (Racing && !WormholeRun.Active && zs != null && _zoneIdx < zs.Length
						&& ship.DistanceS > zs[_zoneIdx] - 300f)
					{
						_phase = Phase.Announce;
						Active = true;
						_timer = announceTime;
						_zoneClock = 0f;
						_zoneStart = zs[_zoneIdx];
						_zoneEnd = _zoneStart + zoneLength;
						_zoneIdx++;
						TrackPath.ObstacleStartS = _zoneStart;
						TrackPath.ObstacleEndS = _zoneEnd;
						_lastRowS = _zoneStart;
						// Walks rows until Row returns false. Example: zone start 1000 gives rows
						// at 1150 + 62i below 1530, so the last is 1522.
						for (int r = 0; Row(r, out float brs, out _, out _); r++) _lastRowS = brs;
						_hitRows.Clear();
						_rewardRow = 0;
						if (sfx != null) sfx.Beep(950f, 320f, 0.3f, 2f, sfx.countdownVolume);
						RobotVoice.Say("OBSTACLES AHEAD");
					}
				}
				else if (Racing && !WormholeRun.Active && _runsThisRace < maxPerRace
					&& !TrackPath.InLeapZone(ship.DistanceS))
				{
					_timer -= dt;
					if (_timer <= 0f)
					{
						float start = ship.DistanceS + 280f;
						// A start that does not fit is retried in 6 s; break leaves the phase
						// Idle.
						if (!ZoneFits(start)) { _timer = 6f; break; }
						_phase = Phase.Announce;
						Active = true;
						_runsThisRace++;
						_timer = announceTime;
						_zoneClock = 0f;
						_zoneStart = start;
						_zoneEnd = start + zoneLength;
						TrackPath.ObstacleStartS = _zoneStart;
						TrackPath.ObstacleEndS = _zoneEnd;
						_lastRowS = _zoneStart;
						for (int r = 0; Row(r, out float brs, out _, out _); r++) _lastRowS = brs;
						_hitRows.Clear();
						_rewardRow = 0;
						if (sfx != null) sfx.Beep(950f, 320f, 0.3f, 2f, sfx.countdownVolume);
						RobotVoice.Say("OBSTACLES AHEAD");
					}
				}
				break;

			case Phase.Announce:
				_timer -= dt;
				_zoneClock += dt;
				// The switch to Run depends only on distance; the announce timer does not end this
				// phase.
				if (ship.DistanceS >= _zoneStart)
				{
					_phase = Phase.Run;
					if (chaseCamera != null) chaseCamera.overheadMode = true;
					// The front starts 70 m behind the ship and moves at a fixed fraction of the
					// unboosted top speed.
					_front = ship.DistanceS - 70f;
					_frontSpeed = ship.MaxSpeedUnboosted * chasePace;
					if (track != null) track.dismantleFrontS = _front;
				}
				break;

			case Phase.Run:
				_zoneClock += dt;
				// Superata l'ultima fila di barriere, il fronte si ferma.
				bool frozen = ship.DistanceS > _lastRowS + 6f;
				_frontHold -= dt;
				if (!frozen && _frontHold <= 0f)
				{
					float chase = ship.DistanceS - _front;
					// The front catches up faster when far behind. With the ship 82 m ahead,
					// (82-32)*0.8 adds 40; within 32 m it adds nothing, and the extra is capped at
					// 60.
					float pace = _frontSpeed + Mathf.Clamp((chase - 32f) * 0.8f, 0f, 60f);
					_front += pace * dt;
					if (SongStage.Choreo) _front = Mathf.Min(_front, ship.DistanceS + 46f); // niente incidenti in coreografia
					if (track != null) track.dismantleFrontS = _front;
					// PISTA ESAURITA: il fronte ha superato la nave. Caduta.
					if (_front - 50f > ship.DistanceS + 1.5f)
					{
						// Fires once _front exceeds the ship by more than 51.5 m. The fall takes
						// the ship's current side, with 0 counted as positive.
						ship.ForceFall(ship.Lateral >= 0f ? 1 : -1);
						ResetAll(); return;
					}
				}
				_hitCooldown -= dt;
				CheckHits();
				RewardPassedRows();
				// Past the zone end the hit checks stop, and the overhead camera is released at
				// once.
				if (ship.DistanceS > _zoneEnd)
				{
					_phase = Phase.Cooldown;
					_timer = 1.4f;
					if (chaseCamera != null) chaseCamera.overheadMode = false;
				}
				break;

			case Phase.Cooldown:
				_timer -= dt;
				_front += _frontSpeed * dt; // dietro di te non c'e' piu' nulla
				if (track != null) track.dismantleFrontS = _front;
				// Si chiude solo quando la nave e' ben oltre la fine della zona.
				if (_timer <= 0f && ship.DistanceS > _zoneEnd + 480f + 80f)
				{
					if (track != null) track.dismantleFrontS = float.NegativeInfinity;
					TrackPath.ObstacleStartS = float.PositiveInfinity;
					TrackPath.ObstacleEndS = float.NegativeInfinity;
					_phase = Phase.Idle;
					Active = false;
					// Only random scheduling reads this timer; layout zones wait for distance
					// instead.
					_timer = Random.Range(minInterval, maxInterval);
				}
				break;
		}
	}

	// --- consultati dall'attrattore e dall'IA -------------------------------

	public float AutoDodgeLat(float s, float currentLat, float speed)
		=> AutoDodgeLat(s, currentLat, speed, currentLat, 0);
	/// <summary>
	/// Targets the first row at least 2 m ahead of s, returning 0 outside Announce or Run or when
	/// no row remains. Each candidate c, in 0.5 m steps across the track, scores its clearance from
	/// the nearest barrier at arrival, capped at 6. It then loses 0.08 per metre from currentLat
	/// and preferWeight per metre from preferLat. Strict comparison keeps the leftmost of tied
	/// scores.
	/// </summary>
	public float AutoDodgeLat(float s, float currentLat, float speed, float preferLat, float preferWeight)
	{
		if (_phase != Phase.Run && _phase != Phase.Announce) return 0f;
		for (int r = 0; Row(r, out float brs, out int count, out float w); r++)
		{
			if (brs < s + 2f) continue;
			// Tempo in cui la nave arriva alla fila.
			float t = _zoneClock + (brs - s) / Mathf.Max(speed, 10f);
			float range = TrackPath.HalfWidth(brs) - 1.4f;
			float best = 0f, bestScore = float.MinValue;
			for (float c = -range; c <= range; c += 0.5f)
			{
				// Spazio libero piu' largo, senza spostarsi troppo dalla
				// posizione attuale.
				float gap = float.MaxValue;
				for (int i = 0; i < count; i++)
					gap = Mathf.Min(gap, Mathf.Abs(c - RowLat(r, i, t)) - (w * 0.5f + 1.1f));
				float score = Mathf.Min(gap, 6f) - Mathf.Abs(c - currentLat) * 0.08f
					- Mathf.Abs(c - preferLat) * preferWeight;
				if (score > bestScore) { bestScore = score; best = c; }
			}
			return best;
		}
		return 0f;
	}

	// Vero se (s, lat) cade dentro una barriera; restituisce la sua posizione laterale.
	public bool HitTest(float s, float lat, out float barrierLat)
	{
		barrierLat = 0f;
		if (_phase != Phase.Run && _phase != Phase.Announce) return false;
		for (int r = 0; Row(r, out float brs, out int count, out float w); r++)
		{
			if (Mathf.Abs(s - brs) > 2.6f) continue;
			for (int i = 0; i < count; i++)
			{
				float c = RowLat(r, i, _zoneClock);
				if (Mathf.Abs(lat - c) < w * 0.5f + 1.1f) { barrierLat = c; return true; }
			}
		}
		return false;
	}

	// Posizione laterale della prima barriera della fila quando la nave la raggiunge.
	public bool PredictRowLat(int row, float s, float speed, out float lat)
	{
		lat = 0f;
		if (_phase != Phase.Run && _phase != Phase.Announce) return false;
		if (!Row(row, out float brs, out _, out _) || brs < s - 3f) return false;
		float t = _zoneClock + Mathf.Max(brs - s, 0f) / Mathf.Max(speed, 10f);
		lat = RowLat(row, 0, t);
		return true;
	}

	// --- file di barriere: posizioni deterministiche -------------------------

	bool Row(int i, out float rs, out int count, out float w)
	{
		// Rows start 150 m into the zone, one every rowSpacing, and stop 90 m before the end. The
		// outputs are filled even when this returns false, and callers stop there. Seed h depends
		// only on zone start and row index, so a zone always produces the same rows.
		rs = _zoneStart + 150f + i * rowSpacing;
		int h = (int)(_zoneStart * 0.37f) + i * 17;
		// H below 0.3 gives a pair of barriers; the width ranges from 0.85 to 1.25 times
		// barrierWidth.
		count = H(h, 1) < 0.3f ? 2 : 1;
		w = barrierWidth * (0.85f + 0.4f * H(h, 2));
		return rs < _zoneEnd - 90f;
	}

	/// <summary>
	/// Each barrier swings sinusoidally across the track at 0.55 to 1.3 rad/s from a hashed phase.
	/// The second barrier is offset by pi, so it always mirrors the first about the centre line.
	/// </summary>
	float RowLat(int i, int which, float t)
	{
		int h = (int)(_zoneStart * 0.37f) + i * 17;
		float range = TrackPath.HalfWidth(_zoneStart + 150f + i * rowSpacing) - barrierWidth * 0.5f - 1.2f;
		float speed = 0.55f + 0.75f * H(h, 3);
		float phase = H(h, 4) * 6.28f + which * Mathf.PI;
		return Mathf.Sin(t * speed + phase) * range;
	}

	/// <summary>
	/// Takes the fractional part of a scaled sine, giving a repeatable value in [0,1); each salt
	/// yields an independent value for the same seed.
	/// </summary>
	static float H(int i, int salt)
	{
		float v = Mathf.Sin(i * 127.1f + salt * 311.7f) * 43758.5453f;
		return v - Mathf.Floor(v);
	}

	// --- impatti e ricompense -----------------------------------------------

	void CheckHits()
	{
		if (_hitCooldown > 0f || ship.IsAirborne) return;
		float s = ship.DistanceS;
		for (int r = 0; Row(r, out float brs, out int count, out float w); r++)
		{
			if (Mathf.Abs(s - brs) > 2.6f) continue;
			for (int i = 0; i < count; i++)
			{
				float c = RowLat(r, i, _zoneClock);
				if (Mathf.Abs(ship.Lateral - c) < w * 0.5f + 1.1f)
				{
					ship.HitObstacle(hitDamage);
					_hitRows.Add(r);
					_hitCooldown = 0.7f;
					_frontHold = hitMercy;
					return;
				}
			}
		}
	}

	int _rewardRow;
	float _zoneStart, _zoneEnd;
	float _front, _frontSpeed, _hitCooldown;
	float _lastRowS;
	readonly HashSet<int> _hitRows = new();

	/// <summary>
	/// Rows are judged in order once the ship is 4 m past each. That is beyond the 2.6 m hit
	/// window, so any hit is already recorded. _rewardRow is zeroed on zone entry.
	/// </summary>
	void RewardPassedRows()
	{
		while (Row(_rewardRow, out float brs, out _, out _) && ship.DistanceS > brs + 4f)
		{
			if (!_hitRows.Contains(_rewardRow))
			{
				ship.AddScore(passBonus);
				if (sfx != null) sfx.PlayCoin();
				TrackPath.Frame(brs, out Vector3 c, out _, out Vector3 right, out Vector3 up);
				// The popup appears above the ship's own lateral position at the row, 2.2 m up.
				_popups.Add(new Popup { pos = c + right * ship.Lateral + up * 2.2f, t = 0f });
			}
			_rewardRow++;
		}
	}

	// --- aspetto: paratie di vettoriale che pulsano rosse -------------------

	BeamMesh _beams;
	BeamMesh _text;
	BeamMesh _popupBeams;
	string _bonusText;

	void LateUpdate()
	{
		// Le barriere vicine alla nave si ridisegnano ogni frame.
		_beams.Clear();
		if (_phase == Phase.Announce || _phase == Phase.Run)
		{
			float t = _zoneClock;
			for (int r = 0; Row(r, out float brs, out int count, out float w); r++)
			{
				// Only rows from 15 m behind to 260 m ahead of the ship are drawn.
				if (brs < ship.DistanceS - 15f || brs > ship.DistanceS + 260f) continue;
				// r*3+i gives each barrier its own pulse offset.
				for (int i = 0; i < count; i++) DrawBarrier(brs, RowLat(r, i, t), w, r * 3 + i);
			}
		}
		_beams.Apply();
		// Punti del bonus: salgono e svaniscono, orientati verso la camera.
		_popupBeams.Clear();
		if (_popups.Count > 0 && vectorCamera != null)
		{
			float dt = Time.deltaTime;
			Vector3 right = vectorCamera.transform.right, up = vectorCamera.transform.up;
			float half = VectorFont.Measure(_bonusText, 0.42f, 0.16f) * 0.5f;
			// Iterates backwards so RemoveAt keeps the indices still to visit valid.
			for (int i = _popups.Count - 1; i >= 0; i--)
			{
				var p = _popups[i];
				p.t += dt;
				if (p.t >= popupTime) { _popups.RemoveAt(i); continue; }
				_popups[i] = p;
				// During cinematics popups keep aging and expiring but are not drawn.
				if (ChaseCamera.CinematicNow) continue;
				float k = p.t / popupTime;
				// Example: halfway through, k = 0.5 gives alpha 0.75 and a rise of 0.7 m.
				float a = 1f - k * k;
				Vector3 at = p.pos + Vector3.up * (k * 1.4f);
				VectorFont.DrawOriented(_popupBeams, _bonusText, at - right * half, right, up, 0.42f, 0.62f, 0.16f, a);
			}
		}
		_popupBeams.Apply();
		// Scritta d'annuncio lampeggiante davanti alla camera.
		_text.Clear();
		if (_phase == Phase.Announce && vectorCamera != null && !ChaseCamera.CinematicNow)
		{
			// h is the view height at unit distance, so the text size and placement scale with the
			// field of view.
			float h = 2f * Mathf.Tan(vectorCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
			// Toggles between full and quarter intensity, with roughly a 0.7 s period.
			float flash = Mathf.Sin(Time.time * 9f) > 0f ? 1f : 0.25f;
			float sz = h * 0.055f, intensity = sz * 0.45f;
			VectorFont.Draw(_text, "OBSTACLES AHEAD", -VectorFont.Measure("OBSTACLES AHEAD", sz, intensity) * 0.5f,
				h * 0.4f, 2f, sz, h * 0.085f, intensity, flash);
		}
		_text.Apply();
	}

	/// <summary>
	/// Draws a rectangle of height barrierHeight standing on the track frame at rs, plus one
	/// diagonal. The brightness pulses between 0.4 and 1.0.
	/// </summary>
	void DrawBarrier(float rs, float lat, float w, int flick)
	{
		TrackPath.Frame(rs, out Vector3 center, out _, out Vector3 right, out Vector3 up);
		Vector3 a = center + right * lat;
		Vector3 half = right * (w * 0.5f);
		Vector3 ht = up * barrierHeight;
		float k = 0.7f + 0.3f * Mathf.Sin(Time.time * 7f + flick * 1.3f);
		_beams.AddSegment(a - half, a + half, k);
		_beams.AddSegment(a + half, a + half + ht, k);
		_beams.AddSegment(a + half + ht, a - half + ht, k);
		_beams.AddSegment(a - half + ht, a - half, k);
		// diagonale: si legge come pannello, non come cornice vuota
		_beams.AddSegment(a - half, a + half + ht, k);
	}
}

/// <summary>
/// Pannelli opachi piatti appena oltre il near plane della camera: coprono
/// il vettoriale che sta dietro di loro.
/// </summary>
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class OccluderPanels : MonoBehaviour
{
	readonly List<Vector3> _v = new();
	readonly List<int> _t = new();
	Mesh _mesh;

	public static OccluderPanels Create(string name, Transform parent)
	{
		var go = new GameObject(name) { layer = parent.gameObject.layer };
		// Parenting happens before AddComponent, so Awake's GetComponentInParent can already find
		// the camera.
		go.transform.SetParent(parent, false);
		var o = go.AddComponent<OccluderPanels>();
		var mr = go.GetComponent<MeshRenderer>();
		mr.sharedMaterial = Foreground.Occluder;
		mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		mr.receiveShadows = false;
		return o;
	}

	void Awake()
	{
		_mesh = new Mesh { name = "OccluderPanels" };
		// Flagged dynamic because the vertices are rebuilt on each Clear, AddRect and Apply cycle.
		_mesh.MarkDynamic();
		GetComponent<MeshFilter>().sharedMesh = _mesh;
		_cam = GetComponentInParent<Camera>();
	}

	Camera _cam;

	public void Clear() { _v.Clear(); _t.Clear(); }

	// Rettangolo allineato alla vista, proiettato dal piano planeZ su un quad
	// appena oltre il near plane della camera.
	public void AddRect(float x0, float y0, float x1, float y1, float planeZ)
	{
		float near = (_cam != null ? _cam.nearClipPlane : 0.3f) * 1.03f;
		float k = near / Mathf.Max(planeZ, 0.001f);
		int i = _v.Count;
		_v.Add(new Vector3(x0 * k, y0 * k, near));
		_v.Add(new Vector3(x1 * k, y0 * k, near));
		_v.Add(new Vector3(x1 * k, y1 * k, near));
		_v.Add(new Vector3(x0 * k, y1 * k, near));
		// Both triangles share the same winding order, i-2-1 and i-3-2.
		_t.Add(i); _t.Add(i + 2); _t.Add(i + 1);
		_t.Add(i); _t.Add(i + 3); _t.Add(i + 2);
	}

	public void Apply()
	{
		_mesh.Clear(false);
		_mesh.SetVertices(_v);
		// Bounds are skipped here and recalculated once after vertices and indices are both set.
		_mesh.SetTriangles(_t, 0, false);
		_mesh.RecalculateBounds();
	}
}
