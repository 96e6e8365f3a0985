/*
 * Maps a bitrate and frame height to a fixed frame size in bytes and to a compression ID. Height
 * 1080 selects the 1080 values, and any other height selects the 720 ones. Each quality level
 * accepts two bitrates, and both give the same result. Any other bitrate throws
 * QtUnsupportedException, which inherits the silent OutputException of QtLogException.
 */
using System;

// Class to Handle the DNxHD Support

namespace IxmeZo.Seltaro.QtCreator
{
    public static class DnxUtil
    {
        public enum ARESResolution
        {
            NTSC = 1,
            PAL = 2,
            Custom = 3,
            HD1080i = 4,
            HD1080p = 5,
            HD720p = 6
        }

        public enum APRGType
        {
            Progressive = 1,
            Interlaced = 2
        }

        public enum ACLRSampling
        {
            EncodedDataInCCIR = 1,
            EncodedDataInFullRange = 2,
            EncodedDataIn709 = 3
        }

        public const UInt32 DNXHD_BR220_1080_FRAMESIZE = 917504;
        public const UInt32 DNXHD_BR145_1080_FRAMESIZE = 606208;
        public const UInt32 DNXHD_BR220_720_FRAMESIZE  = 458752;
        public const UInt32 DNXHD_BR145_720_FRAMESIZE  = 303104;

        public const UInt32 DNXHD_CID_1080I_220X = 1241;
        public const UInt32 DNXHD_CID_1080I_145  = 1242;
        public const UInt32 DNXHD_CID_1080I_220  = 1243;

        public const UInt32 DNXHD_CID_720P_220X = 1250;
        public const UInt32 DNXHD_CID_720P_145  = 1252;
        public const UInt32 DNXHD_CID_720P_220  = 1251;

        public const UInt32 DNXHD_220_PAL_BITRATE  = 183500800;
        public const UInt32 DNXHD_220_NTSC_BITRATE = 220200960;
        public const UInt32 DNXHD_145_PAL_BITRATE  = 121241600;
        public const UInt32 DNXHD_145_NTSC_BITRATE = 145489920;

        /// <summary>
        /// Example: DNXHD_145_PAL_BITRATE at height 720 gives DNXHD_BR145_720_FRAMESIZE, which is
        /// 303104 bytes.
        /// </summary>
        public static UInt32 GetFrameSize(UInt32 bitrate, UInt32 height)
        {
            if (height == 1080) // 1080 Section
            {
                switch (bitrate)
                {
                    case DNXHD_220_PAL_BITRATE:
                    case DNXHD_220_NTSC_BITRATE:
                        return DNXHD_BR220_1080_FRAMESIZE;

                    case DNXHD_145_PAL_BITRATE:
                    case DNXHD_145_NTSC_BITRATE:
                        return DNXHD_BR145_1080_FRAMESIZE;

                    default:
                        throw new QtUnsupportedException(String.Format("Bad DNxHD bitrate {0}", bitrate));                        
                }
            }
            else // 720
            {
                // Every height other than 1080 lands in this branch.
                switch (bitrate)
                {
                    case DNXHD_220_PAL_BITRATE:
                    case DNXHD_220_NTSC_BITRATE:
                        return DNXHD_BR220_720_FRAMESIZE;

                    case DNXHD_145_PAL_BITRATE:
                    case DNXHD_145_NTSC_BITRATE:
                        return DNXHD_BR145_720_FRAMESIZE;

                    default:
                        throw new QtUnsupportedException(String.Format("Bad DNxHD bitrate {0}", bitrate));
                }
            }
        }

        /// <summary>
        /// The 10-bit flag only matters at the 220 level, where it selects the 220X ID; the 145
        /// level has one ID per height.
        /// </summary>
        public static UInt32 GetCompressionId(UInt32 bitrate, UInt32 height, Boolean samples10Bit)
        {
            if (height == 1080) // 1080 Section
            {
                switch (bitrate)
                {
                    case DNXHD_220_PAL_BITRATE:
                    case DNXHD_220_NTSC_BITRATE:
                        if (samples10Bit)
                        {
                            return DNXHD_CID_1080I_220X;
                        }
                        return DNXHD_CID_1080I_220;

                    case DNXHD_145_PAL_BITRATE:
                    case DNXHD_145_NTSC_BITRATE:
                        return DNXHD_CID_1080I_145;

                    default:
                        throw new QtUnsupportedException(String.Format("Bad DNxHD bitrate {0}", bitrate));                        
                }
            }
            else // 720
            {
                switch (bitrate)
                {
                    case DNXHD_220_PAL_BITRATE:
                    case DNXHD_220_NTSC_BITRATE:
                        if (samples10Bit)
                        {
                            return DNXHD_CID_720P_220X;
                        }
                        return DNXHD_CID_720P_220;

                    case DNXHD_145_PAL_BITRATE:
                    case DNXHD_145_NTSC_BITRATE:
                        return DNXHD_CID_720P_145;

                    default:
                        throw new QtUnsupportedException(String.Format("Bad DNxHD bitrate {0}", bitrate));
                }
            }
        }
    }
}
