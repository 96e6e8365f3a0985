/*
 * Builds a fixed 16-byte "APRG" atom. Its third 32-bit field holds the DnxUtil.APRGType chosen
 * once in the constructor from the progressive flag.
 */
namespace IxmeZo.Seltaro.QtCreator {
    public class APRG : BaseAtom {
        private DnxUtil.APRGType type;

        public APRG(bool isProgressive) {
            name = "APRG";
            baseLength = 16; //fixed
            if (isProgressive) {
                type = DnxUtil.APRGType.Progressive;
            } else {
                type = DnxUtil.APRGType.Interlaced;
            }
        }

        public override long DoOutputBasicFixedPart(long location) {
            OutputString(location, "APRG");
            OutputString(location + 4, "0001");
            // The enum is written as its integer value, so renumbering APRGType changes the bytes
            // written here.
            OutputLong(location + 8, (int)type);
            OutputLong(location + 12, 0);
            return baseLength;
        }
    }
}
