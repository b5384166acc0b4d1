/*
 * ScriptableObject asset holding five track generation parameter sets.
 */
using UnityEngine;

public class GenDefaults : ScriptableObject
{
    public TrackLayoutGen.GenParams[] levels = new TrackLayoutGen.GenParams[5];
}
