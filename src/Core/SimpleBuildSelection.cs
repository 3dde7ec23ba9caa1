/*
 * An immutable value holding a primary piece kind, a rotation offset and a cone flag; only
 * same-assembly code can construct one with values.
 */
namespace PeakFortnite.Core {
    public readonly struct SimpleBuildSelection {
        public PieceKind Primary { get; }
        public int PrimaryRotationOffset { get; }
        public bool TriesCone { get; }
        internal SimpleBuildSelection(PieceKind primary, int primaryRotationOffset, bool triesCone) {
            Primary = primary; PrimaryRotationOffset = primaryRotationOffset; TriesCone = triesCone;
        }
    }
}
