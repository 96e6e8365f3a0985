/*
 * Writes a four-byte user data atom named Grow. Its single value tells whether the clip was still
 * being recorded when the movie was made.
 */
namespace IxmeZo.Seltaro.QtCreator {
    // User data: 1 while the clip is being recorded, else 0
    public class GrowingAtomInt : BaseAtom {
        private uint growing;

        public GrowingAtomInt(bool inProgress) {
            baseLevel = 3;
            name = "Grow";
            baseLength = 4;
            growing = inProgress ? 1u : 0u;
        }

        public override long DoOutputBasicFixedPart(long location) {
            OutputLong(location, growing);
            return baseLength;
        }
    }
}
