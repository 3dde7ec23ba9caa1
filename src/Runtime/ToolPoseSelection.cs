/*
 * Maps the melee phase and movement state to a pickaxe clip name and the time at which to sample
 * it. Swing and Recovery take priority over the equip clip, which plays while modeAge is below
 * equipDuration. Otherwise an idle clip is chosen from grounded and crouching with elapsed 0.
 */
namespace PeakFortnite.Runtime {
    // Chooses the pickaxe pose clip from the computed melee state.
    public static class ToolPoseSelection {
        public const string PickaxeEquip = "Melee_WideGrip_Equip_CMM";
        // Computed Melee phase -> source clip name and elapsed time.
        public static string Pickaxe(
            PeakFortnite.Core.MeleePhase phase,
            int variant,
            bool crouching,
            bool grounded,
            float modeAge,
            float phaseAge,
            float equipDuration,
            out float elapsed
        ) {
            // Any variant other than 2 is treated as 1; for example, variant 0 or 3 selects the
            // Swing1 clips.
            variant = variant == 2 ? 2 : 1;
            if (phase == PeakFortnite.Core.MeleePhase.Swing) {
                elapsed = phaseAge;
                return "TwoHanded_Loop_Swing" + variant +
                    (crouching ? "_InMotionCrouch_120fps" : "_InMotion_120fps");
            }
            if (phase == PeakFortnite.Core.MeleePhase.Recovery) {
                // Clamped so the sample time never passes RecoveryDuration(variant).
                elapsed = System.Math.Min(
                    phaseAge,
                    PeakFortnite.Core.SourceMeleeTiming.RecoveryDuration(variant)
                );
                return "TwoHanded_Loop_Swing" + variant + "_2Idle_" +
                    (crouching ? "InMotionCrouch" : "InMotion_120fps");
            }
            if (modeAge < equipDuration) {
                elapsed = modeAge;
                return PickaxeEquip;
            }
            elapsed = 0f;
            if (grounded) {
                return crouching
                    ? "Crouch_TwoHanded_Melee_CMM"
                    : "M_Melee_TwoHanded";
            }
            return "Pickaxe_Jump_Relaxed";
        }
    }
}
