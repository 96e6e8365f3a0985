/*
 * Builds a fixed 112-byte "ARES" atom from a compression id and frame size set beforehand. The
 * output method works out the scan layout from the id at write time, so CompressionId and
 * SetDimensions must be set before output.
 */
namespace IxmeZo.Seltaro.QtCreator {
    public class ARES : BaseAtom {
        private uint width;
        private uint height;

        public ARES() {
            name = "ARES";
            baseLength = 112; //fixed
        }

        public uint CompressionId { get; set; }

        public void SetDimensions(uint w, uint h) {
            width = w;
            height = h;
        }

        public override long DoOutputBasicFixedPart(long location) {
            uint progressive, fieldHeight, numPreviews;
            // Only the three listed 1080i ids count as interlaced; any other id, including the
            // default 0, takes the progressive branch. Example: height 1080 with an interlaced id
            // gives field height 540, scan value 2 and 4 previews.
            switch (CompressionId) {
                case DnxUtil.DNXHD_CID_1080I_220X:
                case DnxUtil.DNXHD_CID_1080I_145:
                case DnxUtil.DNXHD_CID_1080I_220:
                    progressive = 0;
                    fieldHeight = height / 2;
                    numPreviews = 4;
                    break;
                default:
                    progressive = 1;
                    fieldHeight = height;
                    numPreviews = 6;
                    break;
            }
            OutputString(location, "ARES");
            OutputString(location + 4, "0001");
            OutputLong(location + 8, CompressionId);
            OutputLong(location + 12, width);
            OutputLong(location + 16, fieldHeight);
            OutputLong(location + 20, progressive > 0 ? 1 : 2);
            OutputLong(location + 24, 0);
            OutputLong(location + 28, numPreviews);
            // The 32 header bytes plus these 80 zero bytes make up the 112-byte baseLength.
            for (int i = 0; i < 80; i++) {
                OutputOne(location + 32 + i, 0);
            }
            return baseLength;
        }
    }
}
