/*
 * Three results of looking up an edit replay: Missing, Replay, ReusedId.
 */
namespace PeakFortnite.Core;

public enum EditReplayLookup
{
    Missing,
    Replay,
    ReusedId
}
