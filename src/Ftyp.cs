/*
 * Writes the 12-byte file type atom. The major brand is qt, followed by the minor version, and qt
 * appears again as the only compatible brand.
 */
namespace IxmeZo.Seltaro.QtCreator {
    public class Ftyp : BaseAtom {
        private const string brand = "qt  ";
        private uint minorVersion = 0x00000200;

        public Ftyp() {
            baseLevel = 1;
            name = "ftyp";
            baseLength = 12;
        }

        public override long DoOutputBasicFixedPart(long location) {
            OutputString(location, brand);           // major brand
            OutputLong(location + 4, minorVersion);
            OutputString(location + 8, brand);       // compatible brand
            return baseLength;
        }
    }
}
