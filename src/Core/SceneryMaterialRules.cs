/*
 * Maps scenery names to Wood or Metal. Each name is normalized into space-separated lowercase
 * words, which are then searched for word-start fragments. Anything else reports Brick and returns
 * false. Wood is checked first, so a name that holds both wood and metal words becomes Wood.
 */
using System;
using System.Text;

namespace PeakFortnite.Core {
    /// <summary>
    /// Conservative, deterministic conversion policy from authored scenery
    /// names to the three native Peak build materials. Unknown names retain
    /// the original opaque brick representation.
    /// </summary>
    public static class SceneryMaterialRules {
        /// <summary>
        /// The leading space limits a match to a word start, but a match can extend into a longer
        /// word; for example, " leaf" also matches "leafy".
        /// </summary>
        private static readonly string[] WoodPrefixes = {
            " tree", " palm", " bush", " wood", " bark", " branch", " trunk",
            " stump", " shrub", " fern", " foliage", " leaf", " leaves",
            " timber", " bamboo", " hedge", " plank", " vegetation", " oak", " pine",
            " birch", " spruce", " cedar", " cactus", " vine"
        };
        private static readonly string[] MetalPrefixes = {
            " metal", " plane", " aircraft", " airplane", " aeroplane", " fuselage",
            " cockpit", " wreck", " steel", " iron", " copper", " aluminium",
            " aluminum", " machine", " engine", " pipe", " antenna", " crane", " rail"
        };

        public static bool TryClassifyName(string name, out BuildMaterial material) {
            string normalized = NormalizeName(name);
            // Needs spaces on both sides, so "Log_01" (normalized " log 01 ") matches but "Logo"
            // does not.
            if (Matches(normalized, WoodPrefixes) || normalized.Contains(" log ")) {
                material = BuildMaterial.Wood; return true;
            }
            if (Matches(normalized, MetalPrefixes)) {
                material = BuildMaterial.Metal; return true;
            }
            material = BuildMaterial.Brick;
            return false;
        }

        /// <summary>Splits punctuation, lower/upper-case boundaries and digit boundaries into words.</summary>
        public static string NormalizeName(string value) {
            // A null or empty name gives a single space, which matches nothing, so the result is
            // Brick.
            if (string.IsNullOrEmpty(value)) return " ";
            var output = new StringBuilder(" ");
            for (int i = 0; i < value.Length; i++) {
                char c = value[i];
                if (!char.IsLetterOrDigit(c)) { output.Append(' '); continue; }
                if (i > 0) {
                    char previous = value[i - 1];
                    // "PalmTree2" becomes " palm tree 2 "; a run of capitals, or a letter after a
                    // digit, is not split.
                    if ((char.IsUpper(c) && char.IsLower(previous)) ||
                        (char.IsDigit(c) && char.IsLetter(previous))) output.Append(' ');
                }
                output.Append(char.ToLowerInvariant(c));
            }
            output.Append(' ');
            return output.ToString();
        }

        /// <summary>
        /// Ordinal substring search; the first fragment found wins.
        /// </summary>
        private static bool Matches(string text, string[] prefixes) {
            foreach (string prefix in prefixes)
                if (text.IndexOf(prefix, StringComparison.Ordinal) >= 0) return true;
            return false;
        }
    }
}
