/*
 * Parses a Standard MIDI File byte array into per-track note lists with both tick and second
 * timings. The constructor reads the header, then walks each track chunk decoding delta times,
 * track names, tempo changes and channel events, and skips SysEx. It pairs note-on and note-off
 * events per pitch, sorts the notes, and merges every track's tempo events into one sorted map.
 * Seconds are filled in only after that map is complete, because TickToSec depends on it.
 */
using System;
using System.Collections.Generic;
using System.Text;

// Lettore MIDI Standard (SMF 0/1) minimale: note on/off + tempi con la relativa tick map.
public class MidiReader
{
    /// <summary>
    /// dur is measured in ticks. time holds seconds and stays zero until the constructor's final
    /// pass.
    /// </summary>
    public struct Note { public int tick, pitch, vel, dur; public float time; }
    public class Track { public string name = ""; public readonly List<Note> notes = new List<Note>(); }

    public int Division { get; private set; }   // tick per quarto nota
    public readonly List<Track> Tracks = new List<Track>();
    /// <summary>
    /// Holds (tick, microseconds per quarter note) pairs gathered from all tracks.
    /// </summary>
    readonly List<KeyValuePair<int, int>> _tempos = new List<KeyValuePair<int, int>>();

    public MidiReader(byte[] d)
    {
        if (d == null || d.Length < 14 || d[0] != 'M' || d[1] != 'T' || d[2] != 'h' || d[3] != 'd')
            throw new FormatException("MIDI: header MThd mancante");
        int headerLen = BE32(d, 4);
        int nTracks = BE16(d, 10);
        Division = BE16(d, 12);
        if ((Division & 0x8000) != 0) throw new FormatException("MIDI: divisione SMPTE non supportata");

        // Each chunk's 8-byte header is read only for its length; the chunk type is not checked.
        int pos = 8 + headerLen;
        for (int t = 0; t < nTracks && pos + 8 <= d.Length; t++)
        {
            int len = BE32(d, pos + 4);
            int i = pos + 8, end = i + len;
            // pos moves to the next chunk before events are parsed, so the next chunk is located
            // by length alone.
            pos = end;
            var track = new Track();
            var raw = new List<int[]>(); // [tick, status, d1, d2(vel)]
            int tick = 0, running = 0;
            while (i < end)
            {
                tick += VLQ(d, ref i);
                int b = d[i];
                if (b == 0xFF) // meta
                {
                    int mt = d[i + 1]; i += 2; int ml = VLQ(d, ref i);
                    if (mt == 0x03) track.name = Encoding.ASCII.GetString(d, i, ml);
                    else if (mt == 0x51 && ml == 3)
                        _tempos.Add(new KeyValuePair<int, int>(tick, (d[i] << 16) | (d[i + 1] << 8) | d[i + 2]));
                    i += ml;
                }
                else if (b == 0xF0 || b == 0xF7) { i++; int n = VLQ(d, ref i); i += n; }
                else
                {
                    // Running status means a data byte with no status byte reuses the last status.
                    if ((b & 0x80) != 0) { running = b; i++; }
                    int kind = running & 0xF0;
                    // Program change and channel pressure carry one data byte and other kinds
                    // carry two. Masking with 0xF0 drops the channel, so notes from all channels
                    // pair together.
                    if (kind == 0xC0 || kind == 0xD0) { i += 1; }
                    else { raw.Add(new[] { tick, kind, d[i], d[i + 1] }); i += 2; }
                }
            }
            // abbina note on/off con lo stesso pitch, nell'ordine in cui sono iniziate
            var sounding = new Dictionary<int, Queue<int[]>>();
            foreach (var e in raw)
            {
                // A note-on with velocity 0 counts as a note-off.
                bool on = e[1] == 0x90 && e[3] > 0, off = e[1] == 0x80 || (e[1] == 0x90 && e[3] == 0);
                if (on)
                {
                    Queue<int[]> q;
                    if (!sounding.TryGetValue(e[2], out q)) sounding[e[2]] = q = new Queue<int[]>();
                    q.Enqueue(e);
                }
                else if (off && sounding.TryGetValue(e[2], out var q2) && q2.Count > 0)
                {
                    var on0 = q2.Dequeue();
                    track.notes.Add(new Note { tick = on0[0], pitch = on0[2], vel = on0[3], dur = e[0] - on0[0] });
                }
            }
            track.notes.Sort((a, b) => a.tick != b.tick ? a.tick.CompareTo(b.tick) : a.pitch.CompareTo(b.pitch));
            Tracks.Add(track);
        }
        _tempos.Sort((a, b) => a.Key.CompareTo(b.Key));
        // The default of 500000 µs per quarter note is 120 BPM.
        if (_tempos.Count == 0 || _tempos[0].Key != 0) _tempos.Insert(0, new KeyValuePair<int, int>(0, 500000));
        // ticks -> secondi con la tick map
        foreach (var tr in Tracks)
            for (int k = 0; k < tr.notes.Count; k++)
            {
                var n = tr.notes[k]; n.time = TickToSec(n.tick); tr.notes[k] = n;
            }
    }

    public float Bpm => 60000000f / _tempos[0].Value;

    public float TickToSec(int tick)
    {
        double sec = 0; int prevTick = 0; int us = _tempos[0].Value;
        foreach (var tp in _tempos)
        {
            if (tp.Key > tick) break;
            // With Division 480 and the single tempo 500000, TickToSec(960) adds nothing here and
            // then returns 960 × 0.5 / 480 = 1.0 s.
            sec += (tp.Key - prevTick) * (us / 1000000.0) / Division;
            prevTick = tp.Key; us = tp.Value;
        }
        return (float)(sec + (tick - prevTick) * (us / 1000000.0) / Division);
    }

    public Track Find(string name)
    {
        foreach (var tr in Tracks)
            if (string.Equals(tr.name.Trim(), name, StringComparison.OrdinalIgnoreCase)) return tr;
        return null;
    }

    static int BE16(byte[] d, int i) { return (d[i] << 8) | d[i + 1]; }
    static int BE32(byte[] d, int i) { return (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3]; }
    /// <summary>
    /// Each byte adds 7 bits and a set high bit means more bytes follow, so 0x81 0x00 decodes to
    /// 128.
    /// </summary>
    static int VLQ(byte[] d, ref int i)
    {
        int v = 0, b; do { b = d[i++]; v = (v << 7) | (b & 0x7F); } while ((b & 0x80) != 0); return v;
    }
}
