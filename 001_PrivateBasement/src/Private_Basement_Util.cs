/*
 * Declares enums for a colonist's location, stored as a byte with Free as the zero default, and
 * for the utility bridge's direction or off state.
 */
using RimWorld;
using Verse;
using UnityEngine;
using static UnityEngine.Random;
using System;

namespace PrivateBasement
{
    /// <summary>Where a colonist pawn currently exists.</summary>
    public enum BasementLocation : byte
    {
        Free = 0,
        Surface = 1,
        Basement = 2
    }

    public enum UtilityBridgeState
    {
        Off,
        ToSurface,
        ToBasement
    }

}
