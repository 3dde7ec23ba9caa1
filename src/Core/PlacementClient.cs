/*
 * Enums classifying a placement input and a placement request's outcome.
 */
namespace PeakFortnite.Core;

public enum PlacementInputDecision
{
    None,
    Submit,
    Invalid
}

public enum PlacementRequestOutcome
{
    SendFailed,
    Rejected,
    AwaitingVisibility,
    Visible
}
