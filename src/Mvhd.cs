/*
 * Writes the movie, track and media header atoms. Each takes its times, time scale, duration and
 * track ID from the shared header base, and adds its own fields at fixed offsets. Bytes that are
 * not written stay zero.
 */
namespace IxmeZo.Seltaro.QtCreator {
    public class Mvhd : HdAtom {
        public Mvhd() {
            baseLevel = 2;
            name = "mvhd";
            baseLength = 100;
        }

        public override long DoOutputBasicFixedPart(long location) {
            OutputTimes(location);
            OutputLong(location + 12, timeScale);
            OutputLong(location + 16, duration);
            OutputLong(location + 20, 0x00010000); // preferred rate 1.0
            OutputTwo(location + 24, 0x0100);      // preferred volume 1.0
            OutputMatrix(location + 36);
            // Written as one past this header's track ID, so trackId here must be the highest
            // track ID in the movie.
            OutputLong(location + 96, trackId + 1); // next track ID
            return baseLength;
        }
    }

    public class Tkhd : HdAtom {
        private uint volume = 0;
        private uint width = 0;
        private uint height = 0;

        public Tkhd() {
            baseLevel = 3;
            name = "tkhd";
            baseLength = 84;
            flags = 0xF; // enabled, in movie, in preview, in poster
        }

        public void SetWidthHeight(uint w, uint h) {
            width = w;
            height = h;
        }

        public void SetVolume(int v) {
            // Volume is 8.8 fixed point, so SetVolume(1) writes 0x0100, full volume.
            volume = (uint)v << 8;
        }

        public override long DoOutputBasicFixedPart(long location) {
            OutputTimes(location);
            OutputLong(location + 12, trackId);
            OutputLong(location + 20, duration);
            OutputTwo(location + 36, volume);
            OutputMatrix(location + 40);
            // Width and height are 16.16 fixed point, so a width of 1920 is written as 0x07800000.
            OutputLong(location + 76, width << 16);
            OutputLong(location + 80, height << 16);
            return baseLength;
        }
    }

    public class Mdhd : HdAtom {
        public Mdhd() {
            baseLevel = 4;
            name = "mdhd";
            baseLength = 24;
        }

        public override long DoOutputBasicFixedPart(long location) {
            OutputTimes(location);
            OutputLong(location + 12, timeScale);
            OutputLong(location + 16, duration);
            return baseLength; // language and quality stay 0
        }
    }
}
