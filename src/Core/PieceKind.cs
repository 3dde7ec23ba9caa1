/*
 * Names the four build piece kinds: wall, floor, ramp, roof.
 */
namespace PeakFortnite.Core;

public enum PieceKind { Wall, Floor, Ramp, Roof }
