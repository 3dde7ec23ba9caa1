/*
 * Tracks first-person melee timing from timestamps the caller passes in, with no engine types
 * involved. Tick does nothing while unequipped, so Equip starts it in the Equip phase. Each Tick
 * moves the phase on by the time since PhaseStarted and returns one-shot events for a swing start,
 * its sound and its contact. The _sound and _hit flags make each of those fire once per swing, and
 * held input chains swings that alternate between variants 1 and 2.
 */
namespace PeakFortnite.Core {
    /// <summary>Local first-person melee timing, independent of Unity/Photon.</summary>
    public sealed class MeleeComboClock {
        public MeleePhase Phase { get; private set; }
        public int Variant { get; private set; } = 1;
        public int Sequence { get; private set; }      // changes once per swing
        public double PhaseStarted { get; private set; }
        private bool _hit, _sound;
        public bool Swinging { get { return Phase == MeleePhase.Swing; } }
        public bool Recovering { get { return Phase == MeleePhase.Recovery; } }

        public void Equip(double now) {
            Phase = MeleePhase.Equip; PhaseStarted = now; Variant = 1; Sequence = 0;
            _hit = _sound = false;
        }

        public void Stop() {
            Phase = MeleePhase.Unequipped; _hit = _sound = false;
        }

        /// <summary>
        /// Clamped at zero, so a now earlier than PhaseStarted gives age 0 rather than a negative
        /// one.
        /// </summary>
        public float Age(double now) {
            return (float)System.Math.Max(0, now - PhaseStarted);
        }

        /// <summary>
        /// Fraction of the current swing, capped at 1, and 0 in any other phase; an age of half the
        /// swing duration gives 0.5.
        /// </summary>
        public float Progress(double now) {
            return Swinging ? System.Math.Min(1f, Age(now) / SourceMeleeTiming.SwingDuration(Variant)) : 0f;
        }

        private void Start(int variant, double now, ref MeleeEvents events) {
            Variant = variant; Sequence++; Phase = MeleePhase.Swing;
            PhaseStarted = now; _hit = _sound = false; events.Started = true;
        }

        /// <summary>
        /// The phase checks run in order within one call, so a single tick can cross several
        /// phases; Equip can turn Idle and then start a swing in the same call.
        /// </summary>
        public MeleeEvents Tick(double now, bool held, bool pressed) {
            var events = new MeleeEvents();
            if (double.IsNaN(now) || double.IsInfinity(now) || Phase == MeleePhase.Unequipped) return events;
            if (Phase == MeleePhase.Equip && Age(now) >= SourceMeleeTiming.EquipDelay) Phase = MeleePhase.Idle;
            if (Phase == MeleePhase.Swing) {
                float age = Age(now);
                // Sound and contact are checked before the end test, so a late tick spanning the
                // whole swing still reports both before chaining or recovering.
                if (!_sound && age >= SourceMeleeTiming.SoundTime(Variant)) { _sound = true; events.Sound = true; }
                if (!_hit && age >= SourceMeleeTiming.HitTime(Variant)) { _hit = true; events.Contact = true; }
                if (age >= SourceMeleeTiming.SwingDuration(Variant)) {
                    if (held) Start(Variant == 1 ? 2 : 1, now, ref events);
                    else { Phase = MeleePhase.Recovery; PhaseStarted = now; }
                }
            }
            if (Phase == MeleePhase.Recovery) {
                // During recovery only a fresh press chains the other variant; once recovery
                // expires, Idle starts variant 1 on either a hold or a press.
                if (Age(now) >= SourceMeleeTiming.RecoveryDuration(Variant)) Phase = MeleePhase.Idle;
                else if (pressed) Start(Variant == 1 ? 2 : 1, now, ref events);
            }
            if (Phase == MeleePhase.Idle && (held || pressed)) Start(1, now, ref events);
            return events;
        }
    }
}
