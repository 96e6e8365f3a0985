/*
 * Reads video frame entries from an index file on top of the header parsing in IndexReader.
 * Entries are 16 bytes, 512 to a block, and the entry blocks follow the header block, so entry
 * block n sits at file offset 8192 × (n + 1). The constructor derives totals and flags from the
 * header still held in buffer, then ResetIndexRead moves to the first record. GetNext walks the
 * entries in order and loads the next block when the current one is used up. GetAPeek reads an
 * entry without moving on.
 */
using System;
using System.IO;

namespace IxmeZo.Seltaro.QtCreator
{
    public class VideoIndexReader : IndexReader
    {
        private UInt32 totalFrames;
        private Boolean isConstantBitRate = false;
        private UInt32 firstFrameSize;

        public UInt32 TotalFrames
        {
            get
            {
                return totalFrames;
            }

            set
            {
                totalFrames = value;
            }
        }

        public Boolean IsConstantBitRate
        {
            get
            {
                return isConstantBitRate;
            }

            set
            {
                isConstantBitRate = value;
            }
        }

        public UInt32 FirstFrameSize
        {
            get
            {
                return firstFrameSize;
            }

            set
            {
                firstFrameSize = value;
            }
        }

        public Boolean AuxDnx10Bit
        {
            get;
            private set;
        }

        public VideoIndexReader(string fileName, Boolean inProgress)
            : base(fileName, inProgress)
        {
            try
            {
                // FinalFileInfo must run before ResetIndexRead, which overwrites the header block
                // in buffer with the first entry block.
                FinalFileInfo();
                ResetIndexRead();
                valid = true;
                lastEntry = 512;
                // A peek, so the first GetNext still returns the first record.
                VideoIndexInfo vInfo = GetAPeek();
                firstFrameSize = vInfo.frameSize;
            }
            catch (System.Exception ex)
            {
                CloseFile();
                throw new QtWarningException("Read IdxFile(0)" + ex.Message);
            }
        }

        private void FinalFileInfo()
        {
            // Records are counted inclusively: records 10 through 19 give 10.
            TotalFrames = LastRecord - FirstRecord + 1;

            if (MediaType == MediaType.MPEG_HD_MEDIA ||
                MediaType == MediaType.MPEG_SD_VID_50HZ_MEDIA ||
                MediaType == MediaType.MPEG_SD_VID_59_94HZ_MEDIA ||
                MediaType == MediaType.MPEG1_SD_VID_50HZ_MEDIA ||
                MediaType == MediaType.MPEG1_SD_VID_59_94HZ_MEDIA ||
                MediaType == MediaType.PRORES_VID_MEDIA)
            {
                // For the MPEG and PRORES media types, bit 4 of the flags word at offset 36 marks
                // constant bit rate; all other types count as constant.
                if ((BitConverter.ToUInt32(buffer, 36) & 4) > 0)
                {
                    isConstantBitRate = true;
                }
                else
                {
                    isConstantBitRate = false;
                }
            }
            else
            {
                isConstantBitRate = true;
            }

            AuxDnx10Bit = false;
            // Bit 1 of the same word marks 10-bit samples for DNXHD_VID_MEDIA.
            if ((MediaType == MediaType.DNXHD_VID_MEDIA) &&
                ((BitConverter.ToUInt32(buffer, 36) & 1) == 1))
            {
                AuxDnx10Bit = true;
            }
        }

        public void ResetIndexRead()
        {
            offset = READ_SIZE;
            index = 0;

            // Read the chunk that has the "first record"
            UInt32 first = FirstRecord / 512;
            offset = first * READ_SIZE + READ_SIZE;
            index = FirstRecord - (first * 512);

            Int32 toRead = (Int32) READ_SIZE;
            try
            {
                fh.Seek(offset, SeekOrigin.Begin);
                Int32 bytesRead = fh.Read(buffer, 0, toRead);
                // A short read near the end of the file leaves the rest of the block zeroed, so
                // entries past the end read as zero.
                Array.Clear(buffer, bytesRead, toRead - bytesRead);
            }
            catch (System.Exception ex)
            {
                throw new QtWarningException("ResetIndexRead at " + offset + ": " + ex.Message);
            }
        }

        public VideoIndexInfo GetAPeek()
        {
            VideoIndexInfo res = GetNext();
            // After a block change, index went to 0 and then to 1, so stepping back to 0 still
            // points into the newly loaded block.
            index--;
            return res;
        }

        public VideoIndexInfo GetNext()
        {
            VideoIndexInfo res = new VideoIndexInfo();
            Int32 raw = (Int32)index * 16;
            UInt16 frameType = 0;

            // When the block is used up, the next one is loaded and reading starts at its first
            // entry.
            if (index >= lastEntry)
            {
                try
                {
                    offset = offset + READ_SIZE;
                    fh.Seek(offset, SeekOrigin.Begin);
                    Int32 bytesRead = fh.Read(buffer, 0, (Int32) READ_SIZE);
                    Array.Clear(buffer, bytesRead, (Int32) READ_SIZE - bytesRead);
                }
                catch (System.Exception ex)
                {
                    throw new QtWarningException("Read Video Idx(0): {0}" + ex.Message);
                }
                index = 0;
                raw = 0;
            }

            if (index < lastEntry)
            {
                // Entry layout: an 8-byte offset, a 4-byte size, then two 16-bit words whose low
                // two bits give the picture type and the picture structure.
                res.frameOffset = BitConverter.ToInt64(buffer, raw);
                res.frameSize = BitConverter.ToUInt32(buffer, raw + 8);

                frameType = BitConverter.ToUInt16(buffer, raw + 12);
                res.pictureType = (MpegPixType)(frameType & 3);
                frameType = BitConverter.ToUInt16(buffer, raw + 14);
                res.pictureStruct = (MpegPixStruct)(frameType & 3);
            }
            index++;
            return res;
        }
    }
}
