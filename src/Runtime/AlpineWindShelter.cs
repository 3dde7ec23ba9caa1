/*
 * A Harmony prefix on the cold wind zone skips its status update whenever a non-preview build wall
 * stands upwind of the character within 5.12 units. In that case it zeroes the zone's wind factor
 * and sets the climbing stamina minimum multiplier to 1. In every other case the game's own method
 * runs.
 */
using HarmonyLib;
using UnityEngine;

namespace PeakFortnite.Runtime;

[HarmonyPatch(typeof(WindChillZone), "ApplyStatus")]
internal static class AlpineWindShelter
{
    private static bool Prefix(WindChillZone __instance, Character character, Vector3 ___currentWindDirection)
    {
        if (__instance.statusType != CharacterAfflictions.STATUSTYPE.Cold ||
            character == null ||
            !IsSheltered(character.Center, ___currentWindDirection))
            return true;
        __instance.windPlayerFactor = 0f;
        character.refs.climbing.climbingStamMinimumMultiplier = 1f;
        return false;
    }

    internal static bool IsSheltered(Vector3 center, Vector3 windDirection)
    {
        // Casts from the character's centre toward the source of the wind. Only the first hit on
        // the terrain mask counts, ignoring triggers, and that hit must belong to a wall.
        if (!Physics.Raycast(center, -windDirection, out RaycastHit hit, 5.12f,
                BuildSession.TerrainMask, QueryTriggerInteraction.Ignore)) return false;
        BuildPieceTag piece = hit.collider.GetComponentInParent<BuildPieceTag>();
        return piece != null && !piece.Preview && piece.Kind == PeakFortnite.Core.PieceKind.Wall;
    }
}
