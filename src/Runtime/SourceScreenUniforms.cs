/*
 * Turns 32 input vectors into a flat array of derived values. Evaluate reads p at fixed indices
 * and writes o at fixed slots, so p needs at least 32 entries and o at least 59, both allocated by
 * the caller.
 */
using UnityEngine;

namespace PeakFortnite.Runtime;

internal static class SourceScreenUniforms
{
    internal const string ShaderMap = "A782F3140F5AF61C000000000000000000000000";

    /// <summary>
    /// Holds 32 entries, the same count as the vectors Evaluate reads from p.
    /// </summary>
    internal static readonly string[] Names =
    {
        "SelectionColor","HeightScale","ScreenColor","ScreenColorFail",
        "Cooldown","CooldownTime","CooldownDuration","CooldownEndDuration",
        "TextureScale","TextureOffset","BatteryGradMax","BatteryGradMin",
        "DarkColor","Spawning","FillColor","InteractTime",
        "Multiplier","BaseTime","NewMultiWeight","InteractDuration",
        "Origin_0-1","SpinnerSpeed","EdgeDimRadius","FrasnelDarkenExp",
        "NightBrightness","FlashDuration","ScreenBrightness","BlackScreenDuration",
        "ScaleEmissiveBrightness","FX Emissive EyeAdaptation Prescale",
        "FX Emissive EyeAdaptation Alpha","Base Color"
    };

    /// <summary>
    /// Slots 3, 7, 27, 35, 50, 51 and 55 are never written, so they keep whatever the caller left
    /// there.
    /// </summary>
    internal static void Evaluate(Vector4[] p, float[] o)
    {
        o[0] = 1; o[1] = p[1].x; o[2] = p[4].x; o[4] = p[3].x; o[5] = p[3].y; o[6] = p[3].z;
        o[8] = p[2].x; o[9] = p[2].y; o[10] = p[2].z; o[11] = p[5].x; o[12] = 1/p[6].x;
        o[13] = 1+p[7].x/p[6].x; o[14] = p[8].x; o[15] = p[8].y; o[16] = p[9].x; o[17] = p[9].y;
        o[18] = p[11].x; o[19] = p[10].x; o[20] = 1-p[13].x; o[21] = p[12].x; o[22] = p[15].x;
        o[23] = p[16].x; o[24] = p[17].x; o[25] = p[18].x; o[26] = 1/p[19].x;
        // p[20].x is taken in turns; at 0.25, o[28..31] become 0, -1, 1, 0, a 2x2 rotation stored
        // row by row.
        o[28] = Mathf.Cos(p[20].x*2*Mathf.PI); o[29] = Mathf.Sin(p[20].x*2*Mathf.PI)*-1;
        o[30] = Mathf.Sin(p[20].x*2*Mathf.PI); o[31] = Mathf.Cos(p[20].x*2*Mathf.PI);
        o[32] = .5f/p[19].x; o[33] = p[21].x; o[34] = p[13].x; o[36] = p[14].x; o[37] = p[14].y;
        // Only this divisor is clamped: p[22].x of 0 yields 1/1E-05 = 100000.
        o[38] = p[14].z; o[39] = 1-p[4].x; o[40] = 1/Mathf.Max(1E-05f,p[22].x);
        o[41] = p[23].x; o[42] = p[24].x; o[43] = 1/p[25].x; o[44] = p[26].x; o[45] = p[27].x/p[6].x;
        o[46] = p[28].x; o[47] = p[29].x; o[48] = p[30].x; o[49] = p[0].w; o[52] = p[0].x;
        o[53] = p[0].y; o[54] = p[0].z; o[56] = p[31].x; o[57] = p[31].y; o[58] = p[31].z;
    }
}
