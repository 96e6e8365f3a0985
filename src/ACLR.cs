/*
 * Builds a fixed 16-byte "ACLR" atom: the tag, the text "0001", then the 32-bit values 1 and 0.
 */
namespace IxmeZo.Seltaro.QtCreator {
    public class ACLR : BaseAtom {
        public ACLR() {
            name = "ACLR";
            baseLength = 16; //fixed
        }

        public override long DoOutputBasicFixedPart(long location) {
            OutputString(location, "ACLR");
            OutputString(location + 4, "0001");
            OutputLong(location + 8, 1);
            OutputLong(location + 12, 0);
            return baseLength;
        }
    }
}
