/*
 * Four states an edit view can be in, Unchanged through Missing.
 */
namespace PeakFortnite.Core;

public enum EditViewState
{
    Unchanged,
    AwaitingOwnCommit,
    Changed,
    Missing
}
