/*
 * Bit flags choosing auto-confirm for edits, resets, or both combined.
 */
namespace PeakFortnite.Runtime;

[System.Flags]
internal enum AutoConfirmEdits
{
    None = 0,
    Edit = 1 << 0,
    Reset = 1 << 1,
    Both = Edit | Reset
}
