using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

// pilota.txt: profilo di test del pilota automatico, letto a ogni inizio
// gara. Chiavi (tutte opzionali):
//   attivo = 0|1                  (0 = pilota di serie, come se non ci fosse)
//   nome                          nome del pilota
//   -- veicolo: moltiplicatori sulla nave, 1 = di serie --
//   top_speed, accelerazione, frenata, manovrabilita, tenuta, scudi
//   -- abilità (0-100): 100 = perfetto --
//   riflessi, precisione, frenata_tempo, linea, salto
//   -- personalità (0-100): lo stile --
//   aggressivita, prudenza, avidita, spericolatezza, costanza
public static class PilotProfile
{
    // Interruttore generale: spento, il file non viene nemmeno letto.
#if UNITY_EDITOR || DEVELOPMENT_BUILD
    public static bool Enabled = true;
#else
    public static bool Enabled = false;
#endif
    /// <summary>
    /// Reset to false on every load and set true only by a parsed attivo value other than zero.
    /// </summary>
    public static bool Active;
    public static string Nome = "ROOKIE";
    public static float VTopSpeed = 1f, VAccel = 1f, VBrake = 1f, VSteer = 1f, VGrip = 1f, VShield = 1f;
    public static float Riflessi = 0.5f, Precisione = 0.5f, FrenataTempo = 0.5f, Linea = 0.5f, Salto = 0.5f;
    public static float Aggressivita = 0.5f, Prudenza = 0.5f, Avidita = 0.5f, Spericolatezza = 0.5f, Costanza = 0.5f;

    private static bool _pathLogged;

    private const string Template =
        "# NO TRACE BACK - profilo PILOTA di test (gestionale)\n" +
        "# Letto a OGNI inizio gara: modificalo tra una gara e l'altra.\n" +
        "# Con attivo = 1 e autopilota inserito (F10 in gara), il player e'\n" +
        "# guidato da QUESTO pilota invece che dall'autopilota perfetto.\n" +
        "attivo = 0\n" +
        "nome = ROOKIE\n" +
        "\n" +
        "# --- VEICOLO: moltiplicatori (1 = nave di serie, range 0.4-1.5) ---\n" +
        "top_speed = 1.0\n" +
        "accelerazione = 1.0\n" +
        "frenata = 1.0\n" +
        "manovrabilita = 1.0\n" +
        "tenuta = 1.0\n" +
        "scudi = 1.0\n" +
        "\n" +
        "# --- ABILITA' (0-100): 100 = pilota perfetto ---\n" +
        "# riflessi: quanto in fretta reagisce a varchi/ostacoli (basso = li vede tardi)\n" +
        "# precisione: pulizia dello sterzo (basso = serpeggia e lisca i muri)\n" +
        "# frenata_tempo: punto di frenata (basso = entra lungo e sbatte)\n" +
        "# linea: traiettoria (basso = gira largo/stretto in modo sistematico)\n" +
        "# salto: gestione del trim nel Leap (basso = atterraggi sballati)\n" +
        "riflessi = 50\n" +
        "precisione = 50\n" +
        "frenata_tempo = 50\n" +
        "linea = 50\n" +
        "salto = 50\n" +
        "\n" +
        "# --- PERSONALITA' (0-100): lo stile, non la capacita' ---\n" +
        "# aggressivita: frazione del limite a cui viaggia (alto+incapace = disastro)\n" +
        "# prudenza: margini di sicurezza da muri/varchi, frena prima\n" +
        "# avidita: devia per monete e boost pad\n" +
        "# spericolatezza: si concede decolli sulle creste e bordi\n" +
        "# costanza: bassa = momenti di vuoto (sterzo sbagliato, gas piantato)\n" +
        "aggressivita = 50\n" +
        "prudenza = 50\n" +
        "avidita = 50\n" +
        "spericolatezza = 50\n" +
        "costanza = 50\n";

    private static string FilePath
    {
        // The file sits in the folder above Application.dataPath.
        get { return System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "..", "pilota.txt")); }
    }

    public static void LoadForRace()
    {
        // Cleared first, so a disabled switch, a missing file or a read error all leave the stock
        // pilot in charge.
        Active = false;
        if (!Enabled) return;
        try
        {
            if (!_pathLogged) { _pathLogged = true; }
            if (!System.IO.File.Exists(FilePath))
            {
                // primo giro: si crea il file con tutto a neutro, così c'è da
                // editare e non da indovinare. Resta disattivo (attivo = 0).
                System.IO.File.WriteAllText(FilePath, Template);
                return;
            }
            var kv = new Dictionary<string, string>();
            foreach (string raw in System.IO.File.ReadAllLines(FilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int eq = line.IndexOf('=');
                // A line with no key before the '=' is ignored. Keys are case-insensitive, and a
                // repeated key keeps its last value.
                if (eq <= 0) continue;
                kv[line.Substring(0, eq).Trim().ToLowerInvariant()] = line.Substring(eq + 1).Trim();
            }
            // Parsed with the current culture. A value that is not an integer counts as 0, which
            // means inactive.
            Active = I(kv, "attivo", 0) != 0;
            string n;
            Nome = (kv.TryGetValue("nome", out n) && n.Length > 0) ? n.ToUpperInvariant() : "ROOKIE";
            VTopSpeed = Mathf.Clamp(F(kv, "top_speed", 1f), 0.4f, 1.5f);
            VAccel = Mathf.Clamp(F(kv, "accelerazione", 1f), 0.4f, 1.5f);
            VBrake = Mathf.Clamp(F(kv, "frenata", 1f), 0.4f, 1.5f);
            VSteer = Mathf.Clamp(F(kv, "manovrabilita", 1f), 0.4f, 1.5f);
            VGrip = Mathf.Clamp(F(kv, "tenuta", 1f), 0.4f, 1.5f);
            // Shields can go up to 2, while the other multipliers are capped at 1.5.
            VShield = Mathf.Clamp(F(kv, "scudi", 1f), 0.4f, 2f);
            // Skills and temperament map 0–100 to 0–1. A missing or unreadable value gives 0.5,
            // and values out of range are clamped, so 150 becomes 1.
            Riflessi = P(kv, "riflessi");
            Precisione = P(kv, "precisione");
            FrenataTempo = P(kv, "frenata_tempo");
            Linea = P(kv, "linea");
            Salto = P(kv, "salto");
            Aggressivita = P(kv, "aggressivita");
            Prudenza = P(kv, "prudenza");
            Avidita = P(kv, "avidita");
            Spericolatezza = P(kv, "spericolatezza");
            Costanza = P(kv, "costanza");
        }
        catch (Exception e)
        {
            // Any exception, including a failed write of the template, leaves the pilot inactive.
            // Values already assigned before the failure stay as they are.
            Debug.LogWarning("PilotProfile: lettura fallita (" + e.Message + ") — pilota disattivo, autopilota di serie.");
            Active = false;
        }
    }

    private static float F(Dictionary<string, string> m, string k, float def)
    {
        string s; float v;
        // Invariant culture, so only a point works as the decimal separator. A comma makes the
        // value unreadable, and it falls back to the default.
        return (m.TryGetValue(k, out s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) ? v : def;
    }
    private static int I(Dictionary<string, string> m, string k, int def)
    {
        string s; int v;
        return (m.TryGetValue(k, out s) && int.TryParse(s, out v)) ? v : def;
    }
    private static float P(Dictionary<string, string> m, string k) { return Mathf.Clamp01(F(m, k, 50f) / 100f); }
}
