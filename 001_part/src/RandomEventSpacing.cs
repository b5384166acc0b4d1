using UnityEngine;

/// Spaziatura minima comune tra gli eventi casuali di pista: tempesta elettrica e Flyback.
/// Un evento parte solo se l'altro non e' attivo e si e' chiuso da almeno MinGap secondi.
public static class RandomEventSpacing
{
    public const int Storm = 0;
    public const int Flyback = 1;

    /// Gap minimo obbligatorio tra la chiusura di un evento e la partenza del successivo.
    public const float MinGap = 12f;
    static readonly bool[] _busy = new bool[2];
    /// <summary>
    /// Starting far in the past lets either event start immediately at launch.
    /// </summary>
    static readonly float[] _endAt = { -999f, -999f };

    // Stato statico: in Play mode con Domain Reload disabilitato, senza questo azzeramento
    // un _busy lasciato dal run precedente bloccherebbe permanentemente la spaziatura.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        _busy[0] = _busy[1] = false;
        _endAt[0] = _endAt[1] = -999f;
    }

    public static void Report(int who, bool busy)
    {
        // The end time is stamped only on the busy-to-idle transition; repeated idle reports keep
        // the original end time.
        if (_busy[who] && !busy) _endAt[who] = Time.time;
        _busy[who] = busy;
    }

    public static bool CanStart(int who)
    {
        // Only the other event is checked: an event is never held back by its own previous run.
        int other = 1 - who;
        return !_busy[other] && Time.time - _endAt[other] >= MinGap;
    }
}
