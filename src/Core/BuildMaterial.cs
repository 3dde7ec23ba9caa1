/*
 * Names the three build materials: wood, brick and metal.
 */
namespace PeakFortnite.Core;

public enum BuildMaterial { Wood, Brick, Metal }
