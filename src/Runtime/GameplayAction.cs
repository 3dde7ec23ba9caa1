/*
 * Ten single-bit gameplay action flags covering wall edits, ramps, floors and swaps, so several
 * can combine into one value.
 */
using PeakFortnite.Core;

namespace PeakFortnite.Runtime;

[System.Flags]
internal enum GameplayAction
{
    WallEditEnter = 1 << 0,
    WallEditSelect = 1 << 1,
    WallEditConfirm = 1 << 2,
    WallEditApplied = 1 << 3,
    RampTap = 1 << 4,
    RampApplied = 1 << 5,
    FloorTap = 1 << 6,
    FloorApplied = 1 << 7,
    BlueprintSwap = 1 << 8,
    PickaxeSwap = 1 << 9
}
