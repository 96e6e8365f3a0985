/*
 * Holds three 32-bit values for a "btrt" atom: buffer size, average bit rate and maximum bit rate.
 * It writes them back to back as its 12-byte body, and the parameterless constructor sets all
 * three to zero.
 */
namespace IxmeZo.Seltaro.QtCreator {
    public class BtrtAtom : BaseAtom {
        private uint bufferSizeDB;
        private uint avgBitRate;
        private uint maxBitRate;

        public BtrtAtom(uint bufferSize, uint avgRate, uint maxRate) {
            name = "btrt";
            bufferSizeDB = bufferSize;
            avgBitRate = avgRate;
            maxBitRate = maxRate;
            baseLength = 12;
        }

        public BtrtAtom() : this(0, 0, 0) { }

        public override long DoOutputBasicFixedPart(long location) {
            OutputLong(location, bufferSizeDB);
            OutputLong(location + 4, avgBitRate);
            OutputLong(location + 8, maxBitRate);
            return baseLength;
        }
    }
}
