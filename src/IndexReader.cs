/*
 * Reads a media index file laid out in 8192-byte blocks, the first of which is a header. The
 * constructor opens the file with CreateFileW, using read access and read/write sharing, and makes
 * a DeviceIoControl call on the handle. It then reads the header block into buffer and parses it
 * in UpdateFileInfo. The buffer is kept, so subclasses can read more header fields before reusing
 * it. Frame bounds are derived from field counts and fields per frame. While a recording is in
 * progress, the last field and last record are pushed forward by a fixed duration.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32.SafeHandles;


namespace IxmeZo.Seltaro.QtCreator
{
    public class IndexReader
    {
        protected const UInt32 READ_SIZE = 8192;
        protected string indexName;
        protected FileStream fh;
        protected Boolean valid;
        /// <summary>
        /// Position of the next entry within the current block, and that block's file offset; both
        /// are used by subclasses.
        /// </summary>
        protected UInt32 index;
        protected UInt32 offset;
        protected Byte[] buffer;
        protected Boolean inProgress;

        private MediaType mediaType;
        private UInt32 firstField;
        private UInt32 firstRecord;
        private UInt32 lastField;
        private UInt32 lastRecord;

        private VioFrameRate frameRate;
        private VioLinesPerFrame linesPerFrame;
        private UInt32 fieldsPerFrame;
        private Int32 bitRate;
        private Int32 version;
        private UInt32 recordOffset;
        private UInt32 fakeDuration;

        public MediaType MediaType
        {
            get { return mediaType;  }
            protected set { mediaType = value; }
        }

        public UInt32 FirstField
        {
            get { return firstField; }
            protected set { firstField = value; }
        }

        public UInt32 FirstFrame
        {
            // Rounds up. Example: FirstField 3 with 2 fields per frame gives (3 + 1) / 2 = 2.
            // FieldsPerFrame must be nonzero; UpdateFileInfo keeps it at 1 or 2, but the public
            // setter does not check.
            get { return (FirstField + FieldsPerFrame - 1) / FieldsPerFrame; }
        }

        public UInt32 FirstRecord
        {
            get { return firstRecord; }
            protected set { firstRecord = value; }
        }

        public UInt32 LastField
        {
            // Reports the stored last field less one frame's worth of fields. Example: 100 stored
            // with 2 per frame gives 98, and LastFrame is then (98 + 1) / 2 = 49.
            get { return lastField - FieldsPerFrame; }
            protected set { lastField = value; }
        }

        public UInt32 LastFrame
        {
            get { return (LastField + FieldsPerFrame - 1) / FieldsPerFrame; }
        }

        public UInt32 LastRecord
        {
            get { return lastRecord; }
            protected set { lastRecord = value; }
        }

        public VioFrameRate FrameRate
        {
            get { return frameRate; }
            protected set { frameRate = value; }
        }

        public VioLinesPerFrame LinesPerFrame
        {
            get { return linesPerFrame; }
            protected set { linesPerFrame = value; }
        }

        public UInt32 FieldsPerFrame
        {
            get
            {
                return fieldsPerFrame;
            }
            set
            {
                fieldsPerFrame = value;
            }
        }

        public Int32 BitRate
        {
            get { return bitRate; }
            protected set { bitRate = value; }
        }

        public UInt32 RecordOffset
        {
            get { return recordOffset; }
            protected set { recordOffset = value; }
        }

        public UInt32 FakeDuration
        {
            get { return fakeDuration; }
            protected set { fakeDuration = value; }
        }

        /// <summary>
        /// Entries per block; subclasses load the next block when index reaches this value.
        /// </summary>
        protected UInt32 lastEntry = 512;

        public IndexReader(String fileName, Boolean inProgress)
        {
            indexName = fileName;
            this.inProgress = inProgress;
            try
            {
                // Open failures are rethrown as QtErrorException; read or parse failures close the
                // file and throw QtWarningException.
                fh = OpenIndexFile(indexName);
            }
            catch (System.Exception ex)
            {
                throw new QtErrorException("Bad Index file: " + ex.Message);
            }
            offset = 0;
            buffer = new Byte[READ_SIZE];
            try
            {
                // Read first record to get the info
                fh.Seek(offset, SeekOrigin.Begin);
                fh.Read(buffer, 0, (Int32) READ_SIZE);
                UpdateFileInfo();
            }
            catch (System.Exception ex)
            {
                CloseFile();
                throw new QtWarningException("Read Video IdxFile(0)" + ex.Message);
            }
        }

        private FileStream OpenIndexFile(String indexName)
        {
            // Open index file
            UInt32 fileReadAccess = 0x80000000;
            UInt32 fileShare = 0x00000003;      // share read and write
            UInt32 fileMode = 3;                // open existing
            UInt32 fileAttributes = 0x00000080; // normal

            // The raw handle is needed for DeviceIoControl before it is wrapped in a read-only
            // FileStream.
            SafeFileHandle fileHandle =
                FileMethods.CreateFileW(indexName,
                        fileReadAccess,
                        fileShare,
                        IntPtr.Zero,
                        fileMode,
                        fileAttributes,
                        IntPtr.Zero);

            if (fileHandle.IsInvalid)
            {
                throw new QtErrorException("Can't open index file");
            }
            

            Int32 bytesReturned = 0;
            NativeOverlapped noverlap = new NativeOverlapped();
            FileMethods.DeviceIoControl(fileHandle,
                                        FileMethods.EIoCvfsControlCode.F_ENABLERTIO,
                                        IntPtr.Zero,
                                        0,
                                        IntPtr.Zero,
                                        0,
                                        ref bytesReturned,
                                        ref noverlap);
            return new FileStream(fileHandle, FileAccess.Read);
        }


        public void CloseFile()
        {
            if (fh != null)
            {
                fh.Close();
                fh = null;
            }
        }

        public Boolean IsValid()
        {
            return valid;
        }

        protected void UpdateFileInfo()
        {
            UInt32 v1;
            // Header fields are 32-bit values in machine byte order at fixed offsets: media type
            // 0, first field 4, first record 8, last field 12, last record 16, frame rate 20,
            // lines per frame 24, fields per frame 28, bit rate 40, version 44, record offset 48.
            v1 = BitConverter.ToUInt32(buffer, 0);
            MediaType = (MediaType) v1;
            FirstField = BitConverter.ToUInt32(buffer, 4);
            FirstRecord = BitConverter.ToUInt32(buffer, 8);
            LastField = BitConverter.ToUInt32(buffer, 12);
            LastRecord = BitConverter.ToUInt32(buffer, 16);
            
            v1 = BitConverter.ToUInt32(buffer, 20);
            FrameRate = (VioFrameRate)v1;
            
            v1 = BitConverter.ToUInt32(buffer, 24);
            LinesPerFrame = (VioLinesPerFrame)v1;
            
            v1 = BitConverter.ToUInt32(buffer, 28);
            // Any value other than 1 or 2, including 0, becomes 2, which keeps the frame getters
            // from dividing by zero.
            if (v1 < 1 || v1 > 2)
            {
                FieldsPerFrame = 2;
            }
            else
            {
                FieldsPerFrame = v1;
            }
            
            // The 25 and 50 frame rates use the PAL fake duration; every other rate uses NTSC.
            if (FrameRate == VioFrameRate.VIO_FR_25 || FrameRate == VioFrameRate.VIO_FR_50) 
            {
                FakeDuration = (UInt32)FakeDur.PAL;
            } 
            else 
            {
                FakeDuration = (UInt32)FakeDur.NTSC;
            }

            // The track kind is chosen by whether the file name contains audio_ or video_. Audio
            // also grows LastRecord by FirstSampleOffset of the new LastField, a value the getter
            // has already reduced by one frame's fields. Video is extended only for AVC_VID_MEDIA
            // and DVCPROHD_VID_MEDIA, by one record per frame. FieldsPerFrame must already be set
            // here, since both adjustments read it.
            if (indexName.Contains("audio_") && inProgress) 
            {
                LastField = lastField + FakeDuration;
                LastRecord = LastRecord + FirstSampleOffset(LastField);
            }
            if (indexName.Contains("video_") && inProgress) 
            {
                if (MediaType == MediaType.AVC_VID_MEDIA || MediaType == MediaType.DVCPROHD_VID_MEDIA) 
                {
                    LastField = lastField + FakeDuration;
                    LastRecord = LastRecord + FakeDuration / FieldsPerFrame;
                }
            }

            BitRate = BitConverter.ToInt32(buffer, 40);
            
            version = BitConverter.ToInt32(buffer, 44);
            RecordOffset = BitConverter.ToUInt32(buffer, 48);
        }

        /// <summary>
        /// Returns a sample position modulo 32768 for a field count, with a step per field that
        /// depends on the frame rate. Example at 25 or 50: 40 fields give 38400 % 32768 = 5632.
        /// </summary>
        protected UInt32 FirstSampleOffset(UInt32 fields)
        {
            UInt32 r;

            if (FrameRate == VioFrameRate.VIO_FR_25 || FrameRate == VioFrameRate.VIO_FR_50) 
            {
                r = (UInt32)((fields * 960UL) % 32768);
            }
            else if (FrameRate == VioFrameRate.VIO_FR_24M) 
            {
                r = (UInt32)((fields * 2002UL) % 32768);
            } 
            else if (FrameRate == VioFrameRate.VIO_FR_24) 
            {
                r = (UInt32)((fields * 2000UL) % 32768);
            } 
            else 
            {
                // Other rates work in fifths. The product wraps at 163840 (5 × 32768) before the
                // division by 5, fields 2 and 4 of each group of five get one extra sample, and a
                // result of 32768 or more wraps once. Example: 2 fields give 8008 / 5 = 1601, plus
                // 1 gives 1602.
                r = (UInt32)((fields * 4004UL) % 163840 / 5);
                UInt32 mod = fields % 5;
                if (mod == 2 || mod == 4) 
                {
                    r++;
                }
                if (r >= 32768) 
                {
                    r = r - 32768;
                }
            }
            return r;
        }
    }
}
