using UnityEngine;

// Persistent top-10 high-score table. Stored as individual ints under PlayerPrefs keys
// "vr_hiscore_0..9" (sorted descending). Insert() slots a score and returns its rank (0-9) or -1.
public static class HiScores
{
    const string Key = "vr_hiscore_";
    public const int Count = 10;

    // Returns the 10 scores sorted descending (0 = empty slot).
    public static int[] Load()
    {
        int[] s = new int[Count];
        for (int i = 0; i < Count; i++) s[i] = PlayerPrefs.GetInt(Key + i, 0);
        return s;
    }

    // Insert a final score; returns its rank 0..9, or -1 if it doesn't make the table.
    public static int Insert(int score)
    {
        // Zero marks an empty slot, so non-positive scores never enter.
        if (score <= 0) return -1;
        int[] s = Load();
        int rank = -1;
        for (int i = 0; i < Count; i++)
            if (score > s[i]) { rank = i; break; }
        if (rank < 0) return -1;
        // Shift entries down from the bottom so each slot is copied before being overwritten; the
        // old tenth score drops off.
        for (int i = Count - 1; i > rank; i--) s[i] = s[i - 1];
        s[rank] = score;
        for (int i = 0; i < Count; i++) PlayerPrefs.SetInt(Key + i, s[i]);
        PlayerPrefs.Save();
        return rank;
    }
}
