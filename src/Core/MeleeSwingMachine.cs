/*
 * Melee phases, plus a struct of Started, Contact and Sound flags.
 */
namespace PeakFortnite.Core;

public enum MeleePhase { Unequipped, Equip, Idle, Swing, Recovery }

public struct MeleeEvents
{
    public bool Started;
    public bool Contact;
    public bool Sound;
}
