/*
 * Writes the three track aperture atoms, which share one layout: version and flags, then width and
 * height. The prof and enof forms only rename the clef atom.
 */
namespace IxmeZo.Seltaro.QtCreator {
    // Track aperture dimensions: clean aperture, production aperture and encoded pixels
    public class Clef : BaseAtom {
        private uint width;
        private uint height;

        public Clef(double w, double h) {
            baseLevel = 4;
            name = "clef";
            baseLength = 12;
            // Width and height are stored as 16.16 fixed point, so 720.5 becomes 47218688 (720.5 ×
            // 65536). The cast drops any finer fraction.
            width = (uint)(w * 65536);
            height = (uint)(h * 65536);
        }

        public override long DoOutputBasicFixedPart(long location) {
            OutputLong(location, 0); // version and flags
            OutputLong(location + 4, width);
            OutputLong(location + 8, height);
            return baseLength;
        }
    }

    public class Prof : Clef {
        public Prof(double w, double h) : base(w, h) {
            name = "prof";
        }
    }

    public class Enof : Clef {
        public Enof(double w, double h) : base(w, h) {
            name = "enof";
        }
    }
}
