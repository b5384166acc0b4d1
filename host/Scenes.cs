using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// What the Unity scenes and the Resources folder would hold: the splash scene, the race scene
    /// "VectrexRace" with the fields the Inspector would set, and the assets the code loads.
    /// </summary>
    public static class Scenes
    {
        public const string Splash = "Splash";
        public const string Race = "VectrexRace";

        /// <summary>The level layouts made at start, one per level (TrackLayoutGen).</summary>
        public static TrackLayout[] Levels;

        public static void Register()
        {
            Engine.RegisterScene(Splash, BuildSplash);
            Engine.RegisterScene(Race, BuildRace);
            // Every level gets default GenParams. The same instance is returned each time the
            // resource is loaded.
            var defaults = ScriptableObject.CreateInstance<GenDefaults>();
            for (int i = 0; i < defaults.levels.Length; i++) defaults.levels[i] = new TrackLayoutGen.GenParams();
            Engine.RegisterResource("Layouts/GenDefaults", () => defaults);
            // The editor menu that baked the levels is not here: the five layouts are generated at start.
            Levels = new TrackLayout[TrackLayoutGen.Names.Length];
            // One slot per entry in TrackLayoutGen.Names.
            for (int i = 0; i < Levels.Length; i++)
            {
                var l = ScriptableObject.CreateInstance<TrackLayout>();
                l.name = "Level" + i;
                // A negative result from Generate leaves that slot null and registers no resource
                // under that level's name.
                if (TrackLayoutGen.Generate(l, i, TrackLayoutGen.LengthFor(i)) < 0) continue;
                Levels[i] = l;
                // The lambda captures this per-iteration copy. Capturing i would give every loader
                // the loop's final value.
                int level = i;
                Engine.RegisterResource("Layouts/Level" + i, () => Levels[level]);
            }
            TrackPath.SetLayout(null);
            Engine.RegisterResource("VectrexGlass", () => Shader.Find("VectrexGlass"));
            Engine.RegisterResource(RewiredInput.PrefabName, RewiredPrefab.Create);
        }

        static Material _beam;
        /// <summary>
        /// One beam material, made on first use and shared by every scene that is built.
        /// </summary>
        static Material Beam => _beam != null ? _beam : (_beam = new Material(Shader.Find("Vectrex/Beam")));

        static Camera MakeCamera(GameObject go)
        {
            // The tag is what makes Camera.main return this camera, which Svg.Write relies on.
            go.tag = "MainCamera";
            var cam = go.AddComponent<Camera>();
            cam.fieldOfView = 60f;
            return cam;
        }

        static void BuildSplash()
        {
            var cam = MakeCamera(new GameObject("Main Camera"));
            var go = new GameObject("Splash");
            // Kept inactive while fields are set, so the component's Awake and OnEnable already
            // see them when it is activated.
            go.SetActive(false);
            var splash = go.AddComponent<ThetaSplash>();
            splash.vectorCamera = cam;
            splash.beamMaterial = Beam;
            go.SetActive(true);
        }

        static void BuildRace()
        {
            // Every object is made inactive, filled as the Inspector would, then woken together.
            var root = new GameObject("Scene");
            // Components added under the inactive root do not wake until root.SetActive(true)
            // below, after every reference is set.
            root.SetActive(false);
            var world = Child(root, "World");

            var camGo = Child(root, "Vector Camera");
            var cam = MakeCamera(camGo);
            var chase = camGo.AddComponent<ChaseCamera>();

            var shipGo = Child(root, "Ship");
            var ship = shipGo.AddComponent<ShipController>();
            var wire = shipGo.AddComponent<WireShip>();
            wire.beamMaterial = Beam;

            var sfx = Child(root, "Sfx").AddComponent<SfxSound>();
            var trackGo = Child(world, "Track");
            var track = trackGo.AddComponent<TrackRenderer>();
            track.beamMaterial = Beam;
            track.ship = ship;
            trackGo.AddComponent<PaletteController>();
            var dust = Child(world, "Dust").AddComponent<AmbientDust>();

            var checkpoints = Child(world, "Checkpoints").AddComponent<CheckpointManager>();
            checkpoints.ship = ship;
            checkpoints.beamMaterial = Beam;
            checkpoints.sfx = sfx;

            var music = Child(root, "Music").AddComponent<MusicPlayer>();
            music.tracks = new AudioClip[music.trackLabels.Length];
            // One blank 150-second clip per track label, so the music has clips of the right
            // count.
            for (int i = 0; i < music.tracks.Length; i++) music.tracks[i] = AudioClip.Blank(music.trackLabels[i], 150f);

            // Parented to the camera object, so the HUD follows the camera.
            var hud = Child(camGo, "HUD").AddComponent<VectorHUD>();
            hud.ship = ship;
            hud.beamMaterial = Beam;
            hud.checkpoints = checkpoints;
            hud.music = music;

            var screen = Child(root, "Screen").AddComponent<VectrexScreen>();
            screen.vectorCamera = cam;
            screen.accumulateShader = Shader.Find("Hidden/Vectrex/Accumulate");

            var storm = Child(world, "Storm").AddComponent<CosmicStorm>();
            storm.ship = ship;
            storm.sfx = sfx;
            storm.beamMaterial = Beam;
            storm.vectorCamera = cam;
            storm.viewer = camGo.transform;

            Child(shipGo, "Engine").AddComponent<EngineSound>();

            var game = Child(root, "Game").AddComponent<VectorRaceGame>();
            game.ship = ship;
            game.vectorCamera = cam;
            game.beamMaterial = Beam;
            game.sfx = sfx;
            game.chaseCamera = chase;
            game.track = track;
            game.dust = dust;
            game.hud = hud;
            game.music = music;
            game.checkpoints = checkpoints;
            // The song stage is appended after the stages the game already defines, so its index
            // is the last one.
            game.stages = game.stages.Concat(new[] { SongStageDef() }).ToArray();
            root.SetActive(true);
        }

        /// <summary>The song stage: the shipped MIDI, and a blank clip of the song's length in place of the
        /// missing recording.</summary>
        static StageDef SongStageDef()
        {
            // Read from the program's own directory. If the file is missing, building the race
            // scene throws.
            byte[] midi = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "demo_song.mid"));
            var reader = new MidiReader(midi);
            // The song length is the end of the latest-ending note in any track, converted from
            // ticks to seconds.
            float length = reader.Tracks.SelectMany(t => t.notes).Max(n => reader.TickToSec(n.tick + n.dur));
            return new StageDef
            {
                name = "ALGENIB", difficulty = "SONG", symbol = VectorSymbols.VegvisirIndex, checkpoints = 10,
                songTitle = "VECTOR HEART", trackColor = new Color(1f, 0.5f, 0.9f),
                song = AudioClip.Blank("demo_song", length), songMidi = new TextAsset(midi),
            };
        }

        static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            // false keeps the local position, so a child starts at its parent's origin.
            go.transform.SetParent(parent.transform, false);
            return go;
        }
    }
}
