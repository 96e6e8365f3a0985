namespace IxmeZo.Seltaro.QtCreator {
    // Video media information header
    public class Vmhd : BaseAtom {
        protected uint flags = 1; // no lean ahead

        public Vmhd() {
            baseLevel = 5;
            name = "vmhd";
            baseLength = 12;
        }

        public override long DoOutputBasicFixedPart(long location) {
            OutputThree(location + 1, flags);
            OutputTwo(location + 4, 0x40);     // graphics mode: dither copy
            OutputTwo(location + 6, 0x8000);   // opcolor
            OutputTwo(location + 8, 0x8000);
            OutputTwo(location + 10, 0x8000);
            return baseLength;
        }
    }

    // Sound media information header: version, flags, balance and reserved are all 0
    public class Smhd : BaseAtom {
        public Smhd() {
            baseLevel = 5;
            name = "smhd";
            baseLength = 8;
        }

        public override long DoOutputBasicFixedPart(long location) {
            return baseLength;
        }
    }

    // Base media info, inside gmhd
    public class Gmin : Vmhd {
        public Gmin() {
            baseLevel = 6;
            name = "gmin";
            baseLength = 16; // balance and reserved stay 0
            flags = 0;
        }
    }

    // Timecode media information: how the timecode text is shown
    public class Tcmi : BaseAtom {
        public Tcmi() {
            baseLevel = 7;
            name = "tcmi";
            baseLength = 25;
        }

        public override long DoOutputBasicFixedPart(long location) {
            OutputTwo(location + 8, 12);        // text size; system font, plain face, black text
            OutputTwo(location + 18, 0xFFFF);   // white background
            OutputTwo(location + 20, 0xFFFF);
            OutputTwo(location + 22, 0xFFFF);
            return baseLength;                  // font name: empty Pascal string
        }
    }
}
