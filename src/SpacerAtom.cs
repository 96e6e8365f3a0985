/*
 * Writes a run of zero bytes, four unless a size is given, with no tag or header. DoOutput and
 * GetLength are overridden to use baseLength directly, so the fixed-part method contributes
 * nothing.
 */
namespace IxmeZo.Seltaro.QtCreator {
    public class SpacerAtom : BaseAtom {
        public SpacerAtom(int size) {
            baseLength = size;
        }

        public SpacerAtom() : this(4) {
        }

        public override long DoOutput(long location) {
            for (int i = 0; i < baseLength; i++) {
                OutputOne(location + i, 0);
            }
            return baseLength;
        }

        public override long GetLength() {
            return baseLength;
        }

        public override long DoOutputBasicFixedPart(long location) {
            return 0;
        }
    }
}
