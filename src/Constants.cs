/*
 * Shared enums and one struct describing media kind, video timing, pixel aspect, field order and
 * MPEG picture layout for the atom builders. Several enums give explicit numbers and include
 * negative INVALID and NA members alongside the valid ones. Each of those members' integer value
 * is therefore fixed by its declaration rather than by its position.
 */
namespace IxmeZo.Seltaro.QtCreator {
    internal enum MovieStyle { K2Style, AuroraStyle, SummitStyle, UnknownStyle }

    public enum MediaType {
        IS_DIRECTORY = 1,
        NO_MEDIA_FILE = 2,
        VIDEO525_MEDIA = 3,
        /// <summary>
        /// Alias members reuse the value of the member above them, so JPEG_VID_525_MEDIA and
        /// VIDEO525_MEDIA compare equal. The numbering is not in order: AUDIO_PCM24_MEDIA is 9 and
        /// AUDIO_PCM16_MEDIA is 10.
        /// </summary>
        JPEG_VID_525_MEDIA = VIDEO525_MEDIA,
        VIDEO625_MEDIA = 4,
        JPEG_VID_625_MEDIA = VIDEO625_MEDIA,
        AUDIO525_MEDIA = 5,
        AUDIO625_MEDIA = 6,
        TIMEC525_MEDIA = 7,
        TIMEC625_MEDIA = 8,
        MPEG_SD_VID_59_94HZ_MEDIA = 11,
        MPEG_VID_525_MEDIA = MPEG_SD_VID_59_94HZ_MEDIA,
        MPEG_SD_VID_50HZ_MEDIA = 12,
        MPEG_VID_625_MEDIA = MPEG_SD_VID_50HZ_MEDIA,
        DVCPRO25_VID_525_MEDIA = 13,
        DVCPRO25_VID_625_MEDIA = 14,
        DVCPRO50_VID_525_MEDIA = 15,
        DVCPRO50_VID_625_MEDIA = 16,
        AUDIO_PCM16_MEDIA = 10,
        AUDIO_PCM24_MEDIA = 9,
        AUDIO_AC3_MEDIA = 17,
        AUDIO_DOLBYE_MEDIA = 18,
        AUDIO_DATA32_MEDIA = 19,
        MPEG_HD_MEDIA = 20,
        ANCILLARY_MEDIA = 21,
        MPEG1_SD_VID_59_94HZ_MEDIA = 22,
        MPEG1_SD_VID_50HZ_MEDIA = 23,
        TIMEC_MEDIA = 24,
        DVCPROHD_VID_MEDIA = 25,
        AVC_VID_MEDIA = 26,
        /// <summary>
        /// Members from here on take implicit values following AVC_VID_MEDIA = 26, running from
        /// HQ_VID_MEDIA at 27 to PRORES_VID_MEDIA at 31. Inserting a member here renumbers every
        /// one after it.
        /// </summary>
        HQ_VID_MEDIA,
        J2K_VID_MEDIA,
        AVC_H264_VID_MEDIA,
        DNXHD_VID_MEDIA,
        PRORES_VID_MEDIA
    };

    public enum VioFrameRate {
        VIO_FR_60 = 1,
        VIO_FR_60M,
        VIO_FR_50,
        VIO_FR_30,
        VIO_FR_30M,
        VIO_FR_25,
        VIO_FR_24,
        VIO_FR_24M,
        /// <summary>
        /// VIO_FR_60 = 1 through VIO_FR_24M count up to 8; the two negative members mark invalid
        /// and not-applicable values.
        /// </summary>
        VIO_FR_INVALID = -1,
        VIO_FR_NA = -2
    };

    public enum VioFieldsPerFrame {
        VIO_FPF_PROGRESSIVE = 1,
        VIO_FPF_INTERLACED = 12,
        VIO_FPF_INVALID = -1,
        VIO_FPF_NA = -2
    };

    public enum VioLinesPerFrame {
        VIO_LINES_525 = 1,
        /// <summary>
        /// Takes 2 by implicit numbering; after the explicit 4, VIO_LINES_1035 is 5 and
        /// VIO_LINES_720 is 6.
        /// </summary>
        VIO_LINES_625,
        VIO_LINES_1080 = 4,
        VIO_LINES_1035,
        VIO_LINES_720,
        VIO_LINES_1080_1440 = 65540,
        VIO_LINES_INVALID = -1,
        VIO_LINES_NA = -2
    };

    public enum PixelAspects {
        Square4x3,
        NonSquare4x3NTSC,
        NonSquare4x3PAL,
        Analog16x9,
        Digital16x9NTSC,
        Digital16x9PAL,
        HdSmpte260M_1992,
        HdSmpteRp187_1995,
        HdNormal
    };

    public enum VideoType {
        Unknown,
        NTSC,
        NTSCProgressive,
        PAL,
        PALProgressive
    };

    public enum HdlrType { Unknown, Mdia, Minf };

    public enum FieldOrderingType {
        /// <summary>
        /// Unknown is 255 rather than a small value; the other members use the listed
        /// non-contiguous codes.
        /// </summary>
        Unknown = 255,
        SingleField = 0,
        TopDisplayedTopStoredFirst = 1,
        BottomDisplayedBottomStoredFirst = 6,
        BottomDisplayedTopStoredFirst = 9,
        TopDisplayedBottomStoredFirst = 14
    }

    public enum MpegPixType {
        NotApplicable = 0,
        IFrame = 1,
        PFrame = 2,
        BFrame = 3
    };

    public enum MpegPixStruct {
        None = 0,
        TopField = 1,
        BottomField = 2,
        Frame = 3
    };

    /// <summary>
    /// Per-frame index entry: byte offset and size of one frame, plus its MPEG picture type and
    /// structure.
    /// </summary>
    public struct VideoIndexInfo {
        public long frameOffset;
        public uint frameSize;
        public MpegPixType pictureType;
        public MpegPixStruct pictureStruct;
    };

    public enum TrackType { Unknown, VideoTrack, AudioTrack, TimecodeTrack };
}
