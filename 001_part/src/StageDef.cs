/*
 * Serializable inspector data for one stage: its menu symbol and labels, an optional song clip and
 * MIDI that make it a music stage, its color and style, and difficulty values such as checkpoints,
 * curve scale, wall gap chance and storm spacing.
 */
using System;
using UnityEngine;

[Serializable]
public class StageDef
{
    [Tooltip("Indice del simbolo vettoriale (vedi VectorSymbols).")]
    public int symbol;

    [Header("Stage musicale (opzionale)")]
    [Tooltip("Canzone dello stage: se assegnata (col MIDI), la pista e' costruita dalla canzone e la musica e' sempre questa.")]
    public AudioClip song;
    [Tooltip("MIDI della canzone (file .bytes): battute, batteria e melodie.")]
    public TextAsset songMidi;

    /// <summary>
    /// Both the clip and the MIDI must be assigned; either one alone does not make a music stage.
    /// </summary>
    public bool IsSong => song != null && songMidi != null;

    public string name = "STAGE";
    [Tooltip("Etichetta di difficolta' mostrata nel menu (es. CADET, LEGEND).")]
    public string difficulty = "CADET";
    [Tooltip("Colore della pista (e del simbolo nel menu).")]
    public Color trackColor = new Color(0.6f, 0.9f, 1f);

    [Header("Difficolta'")]
    [Tooltip("Checkpoint da superare per completare lo stage.")]
    public int checkpoints = 5;
    [Tooltip("Moltiplicatore delle curve (1 = difficolta' base attuale).")]
    public float curveScale = 1f;
    [Range(0f, 0.7f), Tooltip("Probabilita' dei varchi nei muri (base attuale: 0.3).")]
    public float gapChance = 0.3f;
    [Tooltip("Scala degli intervalli tra tempeste (1 = base; piu' basso = piu' tempeste).")]
    public float stormIntervalScale = 1f;
    [Tooltip("Titolo della canzone (etichetta musica e frase del via). Il nome dello stage e' quello del CIRCUITO.")]
    public string songTitle = "";
    /// <summary>
    /// A value of -1 falls back to the symbol's own style, as the tooltip states.
    /// </summary>
    [Tooltip("Bioma estetico (cielo, muri, traverse): -1 = quello del simbolo.")]
    public int style = -1;
}
