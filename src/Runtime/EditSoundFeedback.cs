/*
 * Edit-mode sound hooks: each helper passes an action name to Play, which notifies Requested
 * subscribers first, then plays it through FortniteAudio.
 */
using System;

namespace PeakFortnite.Runtime;

internal static class EditSoundFeedback
{
    internal static event Action<string> Requested;

    internal static void Enter() => Play("EditEnter");
    internal static void CellChanged() => Play("EditCell");
    internal static void Cancel() => Play("EditCancel");

    private static void Play(string action)
    {
        Requested?.Invoke(action);
        FortniteAudio.PlayAction(action, 1f, 0f);
    }
}
