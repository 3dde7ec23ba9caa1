/*
 * Closes the game at a deadline read from an autoclose file in a bridge directory, saving a
 * snapshot first. Arm adds the guard only when that file holds a parseable time in the future, no
 * more than 16 minutes away. It also forces runInBackground so Update keeps running while the
 * window is unfocused. Update waits for the deadline, then calls Save and the supplied quit
 * action, or Application.Quit. Save runs at most once per guard, whether triggered by the
 * deadline, an application quit or destruction.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    /// <summary>Safety valve for an explicitly requested, fixed lab test.</summary>
    internal sealed class LabSessionGuard : MonoBehaviour
    {
        private DateTime _deadline;
        private string _bridge;
        /// <summary>
        /// The exact file text, compared before deletion so that a newer deadline written meanwhile
        /// is left in place.
        /// </summary>
        private string _token;
        private Func<string> _snapshot;
        private Action _quit;
        private bool _quitting;
        private bool _saved;
        /// <summary>
        /// The runInBackground value before arming, restored in OnDestroy.
        /// </summary>
        private bool _background;

        internal static void Arm(GameObject owner, string bridge, Func<string> snapshot, Action quit)
        {
            if (string.IsNullOrWhiteSpace(bridge)) return;
            var file = Path.Combine(bridge, "autoclose-utc.txt");
            if (!File.Exists(file)) return;
            var token = File.ReadAllText(file).Trim();
            if (!DateTime.TryParse(token, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var deadline))
                return;
            deadline = deadline.ToUniversalTime();
            var now = DateTime.UtcNow;
            // With the current time at 10:00 UTC, a deadline of 10:10 is accepted, while 10:20 or
            // 09:59 leaves the guard unarmed.
            if (deadline <= now || deadline > now.AddMinutes(16)) return;
            var guard = owner.AddComponent<LabSessionGuard>();
            guard._deadline = deadline; guard._bridge = bridge; guard._token = token; guard._snapshot = snapshot;
            guard._quit = quit; guard._background = Application.runInBackground;
            Application.runInBackground = true;
            Debug.Log("Lab auto-close armed: " + deadline.ToString("O"));
        }

        private void Update()
        {
            // _quitting stops the quit from being repeated on later frames while shutdown
            // proceeds.
            if (_quitting || DateTime.UtcNow < _deadline) return;
            _quitting = true;
            Save();
            Debug.Log("Lab test deadline reached; closing PEAK.");
            if (_quit != null) _quit();
            else Application.Quit();
        }

        private void Save()
        {
            if (_saved) return;
            _saved = true;
            try
            {
                File.WriteAllText(Path.Combine(_bridge, "session-before-close.txt"),
                    DateTime.UtcNow.ToString("O") + "\n" + _snapshot());
            }
            catch (Exception error) { Debug.LogWarning("Lab snapshot failed: " + error.Message); }
            // Any failure while deleting the file is ignored, so the quit still goes ahead.
            try
            {
                var file = Path.Combine(_bridge, "autoclose-utc.txt");
                if (File.Exists(file) && File.ReadAllText(file).Trim() == _token)
                    File.Delete(file);
            }
            catch { }
        }

        private void OnApplicationQuit() => Save();
        private void OnDestroy() { Save(); Application.runInBackground = _background; }
    }
}
