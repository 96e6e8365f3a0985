/*
 * Holds one track's settings read from the XML and converts its media in and out points. Values
 * are halved to frames when the video is interlaced, taken relative to the min media in, and
 * multiplied by timeShift to give time units for the atoms. While a clip is being recorded,
 * marginFrames are held back from its out point. Subclasses supply the four-character code, sample
 * table, sample description and fields per frame. OpenMediaFile and CloseMediaFile bracket copying
 * the media into a self-contained movie.
 */
using System;
using System.IO;

namespace IxmeZo.Seltaro.QtCreator
{
    // The defining characteristics of one track of a QT movie, shared by the audio, video and timecode tracks.
    // The media in/out values of the XML are fields when interlaced, frames when progressive;
    // frames count from the start of the media (the min media in).
    public abstract class TrackDescription
    {
        public uint frameRate;
        /// <summary>
        /// Time units per frame. frameRate counts the same units per second, so frameRate /
        /// timeShift is the number of frames per second.
        /// </summary>
        public uint timeShift = 100;
        public VideoType formatType;
        public bool inProgress;
        /// <summary>
        /// Frames held back from the out point while inProgress is set.
        /// </summary>
        public uint marginFrames;
        public bool makeRef = true;
        public bool separateMdat = false;
        public string fourCC;
        public string trackName;
        public TrackType trackType;
        public uint timeScale;
        public uint width;
        public uint height;
        public DateTime creationTime;
        public DateTime modificationTime;

        protected string mediaType;
        protected string compressorName;
        protected int sampleSize;
        protected uint firstFrame;
        protected uint lastFrame;
        protected long chunkSizeInFrames;
        protected int chunkSizeInBytes;
        protected int countFullChunks;
        protected int finalChunkSize;
        protected uint maximumBufferSizeNeeded;
        protected Stsc stscAtom;
        protected Stsz stszAtom;
        protected Stco stcoAtom;
        protected FileStream trackStream;
        protected FileStream movieStream;
        protected byte[] buffer;
        protected string trackIndexName;

        private uint mediaIn;
        private uint mediaOut;
        private uint minMediaIn;
        private uint maxMediaOut;

        protected TrackDescription(string name, string indexFile)
        {
            trackName = name;
            // The index file sits beside the media: name D:\clip\v.dv with index v.idx gives
            // D:\clip\v.idx. If the name has no separator, the index name is used alone.
            trackIndexName = name.Substring(0, name.LastIndexOfAny(new char[] { '\\', '/' }) + 1) + indexFile;
        }

        protected void SetTrackAsAudio()
        {
            trackType = TrackType.AudioTrack;
        }

        protected void SetTrackAsVideo()
        {
            trackType = TrackType.VideoTrack;
        }

        protected void SetTrackAsTimecode()
        {
            trackType = TrackType.TimecodeTrack;
        }

        public void SetMediaType(string v1)
        {
            mediaType = v1;
        }

        public bool ReadyToMakeFourCC()
        {
            return mediaType != null && frameRate != 0;
        }

        public void SetTimeUnits(uint v1)
        {
            // Zero is ignored. frameRate is rescaled to the new unit in 64 bits, so 2997 per 100
            // becomes 2997 × 1001 / 100 = 29999 per 1001, truncated.
            if (v1 == 0)
                return;

            frameRate = (uint)((ulong)frameRate * v1 / timeShift);
            timeShift = v1;
        }

        public void SetMediaIn(uint v1)
        {
            mediaIn = v1;
        }

        public void SetMediaOut(uint v1)
        {
            mediaOut = v1;
        }

        public void SetMinMediaIn(uint v1)
        {
            minMediaIn = v1;
        }

        public void SetMaxMediaOut(uint v1)
        {
            maxMediaOut = v1;
        }

        public void SetCreationTime(DateTime t)
        {
            creationTime = t;
        }

        public void SetModificationTime(DateTime t)
        {
            modificationTime = t;
        }

        public void PostProcess()
        {
        }

        private uint ToFrames(uint v)
        {
            // Interlaced values count fields, two per frame, and the division truncates, so field
            // 7 is frame 3.
            return (IsInterlaced() ? v / 2 : v);
        }

        private uint FromFrames(uint frames)
        {
            return (IsInterlaced() ? frames * 2 : frames);
        }

        public uint GetMediaInFrames()
        {
            // Expects mediaIn not to be before minMediaIn, since the subtraction is unsigned.
            return ToFrames(mediaIn) - ToFrames(minMediaIn);
        }

        public uint GetMediaOutFrames()
        {
            uint outF = ToFrames(mediaOut) - ToFrames(minMediaIn);
            // While recording, the margin is taken off the out point, with 0 as the floor. With a
            // margin of 10, out 100 gives 90 and out 5 gives 0.
            if (inProgress)
            {
                if (outF < marginFrames)
                    return 0;

                outF -= marginFrames;
            }
            return outF;
        }

        public uint GetMediaInFramesShifted()
        {
            return TimeShift(GetMediaInFrames());
        }

        public uint GetMediaOutFramesShifted()
        {
            return TimeShift(GetMediaOutFrames());
        }

        public uint GetDurationShifted()
        {
            // In 10 and out 90 give 80 frames, which timeShift 100 turns into 8000.
            return TimeShift(GetMediaOutFrames() - GetMediaInFrames());
        }

        public uint TimeShift(uint v)
        {
            return v * timeShift;
        }

        // An index frame number seen from the start of the media
        public uint GetReferentialToStartInFrames(uint frame)
        {
            return frame - ToFrames(minMediaIn);
        }

        public void SetMinMediaInWithFrames(uint frame)
        {
            // Stores a frame number in the XML's units, so frame 50 becomes field 100 when
            // interlaced.
            minMediaIn = FromFrames(frame);
        }

        // The media out becomes this index frame, the margin of a clip being recorded included
        public void SetMediaOutWithFrames(uint frame)
        {
            // The inverse of GetMediaOutFrames. With a margin of 10 and interlaced video, frame 90
            // stores field 200, and GetMediaOutFrames returns 90 again when min media in is 0.
            mediaOut = FromFrames(frame + (inProgress ? marginFrames : 0));
        }

        public uint GetDurationOfMedia()
        {
            return GetMediaOutFrames();
        }

        public bool IsProgressive()
        {
            return ((formatType == VideoType.NTSCProgressive ||
                formatType == VideoType.PALProgressive) ? true : false);
        }

        public bool IsInterlaced()
        {
            // An unknown format counts as neither interlaced nor progressive, NTSC or PAL, so its
            // in and out values are taken as frames.
            if (formatType == VideoType.Unknown)
                return false;

            return (IsProgressive() ? false : true);
        }

        public bool IsNTSC()
        {
            return ((formatType == VideoType.NTSCProgressive ||
                formatType == VideoType.NTSC) ? true : false);
        }

        public bool IsPAL()
        {
            if (formatType == VideoType.Unknown)
                return false;

            return (IsNTSC() ? false : true);
        }

        protected Stts CreateStts()
        {
            return new Stts();
        }

        protected Stsc CreateStsc()
        {
            return new Stsc();
        }

        protected Stsz CreateStsz()
        {
            return new Stsz();
        }

        protected Stco CreateStco()
        {
            return new Stco();
        }

        public abstract void MakeFourCC();

        public virtual Tapt CreateTapt()
        {
            // Tracks without aperture atoms return null.
            return null;
        }

        public abstract Stbl CreateStbl();

        public abstract Stsd CreateStsd();

        public virtual void CloseFile()
        {
        }

        public abstract uint GetFieldsPerFrame();

        public abstract void SetFieldsPerFrame(uint fieldsPerFrame);

        public virtual void OutputFrame(uint frameNumber, ref long location)
        {
        }

        public virtual uint GetActualMediaDuration()
        {
            // The frame count comes from the sample size table, so CreateStbl must already have
            // set stszAtom.
            return stszAtom.NumberOfFrames();
        }

        // For the self-contained movie: the media is copied into the movie's stream
        public virtual void OpenMediaFile(FileStream movieStream)
        {
            this.movieStream = movieStream;
            // FileShare.ReadWrite lets the file open while other handles read or write it.
            trackStream = new FileStream(trackName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The buffer is sized from maximumBufferSizeNeeded, which must be set before this
            // call.
            buffer = new byte[maximumBufferSizeNeeded];
        }

        public virtual void CloseMediaFile()
        {
            if (trackStream != null)
                trackStream.Close();
            // Clearing the field makes a second close do nothing; the movie stream is left to its
            // owner.
            trackStream = null;
        }
    }
}
