/*
 * Builds the 24-byte "cslg" atom: a zero version byte, three zero flag bytes, then five 32-bit
 * decode-to-display timing values. The base class starts all five at zero. The two subclasses
 * preset the shift, least and greatest deltas for interlaced and progressive use, and the setters
 * override single values before output.
 */
namespace IxmeZo.Seltaro.QtCreator {
    public enum FakeDur { NTSC = 863136, PAL = 720000 };

    public class Cslg : BaseAtom {
        private uint version = 0;
        private uint flags = 0;

        protected int compositionOffsetToDTDDeltaShift = 0;
        protected int leastDecodeToDisplayDelta = 0;
        protected int greatestDecodeToDisplayDelta = 0;
        protected uint displayStartTime = 0;
        protected uint displayEndTime = 0;

        public Cslg() {
            baseLevel = 6;
            name = "cslg";
            baseLength = 24;
        }

        public void SetBFrameShift(int bPerIP) {
            // Scales by 100 whatever the subclass. Example: bPerIP 2 gives 200, which matches the
            // interlaced preset but not the progressive preset's scale of 2.
            greatestDecodeToDisplayDelta = bPerIP * 100; //STC
        }

        public void SetDisplayStartTime(uint v1) {
            displayStartTime = v1;
        }

        public void SetDisplayEndTime(uint v1) {
            displayEndTime = v1;
        }

        public override long DoOutputBasicFixedPart(long location) {
            OutputOne(location, version);
            OutputThree(location + 1, flags);
            OutputLong(location + 4, compositionOffsetToDTDDeltaShift);
            OutputLong(location + 8, leastDecodeToDisplayDelta); //-STCFRAME
            OutputLong(location + 12, greatestDecodeToDisplayDelta); //STCFRAME*n
            OutputLong(location + 16, displayStartTime);
            OutputLong(location + 20, displayEndTime);

            return baseLength;
        }
    }

    public class CslgInterlaced : Cslg {
        public CslgInterlaced() {
            compositionOffsetToDTDDeltaShift = 100;
            leastDecodeToDisplayDelta = -100;
            greatestDecodeToDisplayDelta = 200;
        }
    }

    public class CslgProgressive : Cslg {
        public CslgProgressive() {
            // The progressive preset uses the same 1 : -1 : 2 pattern as the interlaced one, at
            // one hundredth of the size.
            compositionOffsetToDTDDeltaShift = 1;
            leastDecodeToDisplayDelta = -1;
            greatestDecodeToDisplayDelta = 2;
        }
    }
}
