/*
 * Writes a handler reference atom of one of two kinds. The media handler gets its subtype from the
 * track type through SetType. The data handler has its subtype fixed to alis. Only type, subtype,
 * flags and flags mask are written; the other bytes stay zero.
 */
namespace IxmeZo.Seltaro.QtCreator {
    public class Hdlr : BaseAtom {
        private string componentType;
        private string componentSubtype = "\0\0\0\0";
        private uint componentFlags = 0;
        private uint componentFlagsMask = 0;

        public Hdlr(HdlrType type) {
            baseLevel = 4;
            name = "hdlr";
            // The length is 24 bytes of fields plus one byte for the empty name.
            baseLength = 25;
            // Any type other than Mdia gives the data handler.
            if (type == HdlrType.Mdia) {
                componentType = "mhlr";
            } else {
                componentType = "dhlr";
                componentSubtype = "alis";
            }
        }

        public void SetType(TrackType t) {
            // Data handlers keep their alis subtype. For a media handler, a track type not listed
            // below leaves the subtype as four zero bytes.
            if (componentType != "mhlr") {
                return;
            }
            switch (t) {
                case TrackType.VideoTrack:
                    componentSubtype = "vide";
                    break;
                case TrackType.AudioTrack:
                    componentSubtype = "soun";
                    break;
                case TrackType.TimecodeTrack:
                    componentSubtype = "tmcd";
                    break;
            }
        }

        public void SetComponentFlags(uint v) {
            componentFlags = v;
        }

        public void SetComponentFlagsMask(uint v) {
            componentFlagsMask = v;
        }

        public override long DoOutputBasicFixedPart(long location) {
            OutputString(location + 4, componentType);
            OutputString(location + 8, componentSubtype);
            OutputLong(location + 16, componentFlags);
            OutputLong(location + 20, componentFlagsMask);
            return baseLength; // version, flags, manufacturer and name (empty) are 0
        }
    }
}
