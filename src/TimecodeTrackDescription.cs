/*
 * Describes a timecode track. Its media time scale is the frame rate, and its one sample is four
 * bytes long and lasts up to the media out. Its sample description carries the frame duration, the
 * whole frames per second and the drop frame flag. Opening and closing media do nothing, since
 * there is no media file to copy.
 */
using System.IO;

namespace IxmeZo.Seltaro.QtCreator
{
    // A timecode track: its single sample is put into the movie's own mdat, it reads no index.
    public class TimecodeTrackDescription : TrackDescription
    {
        private bool dropFrame = false;
        private GvTimecode timecodeValue;
        private uint fieldsPerFrame = 0;

        public TimecodeTrackDescription(string name, string indexFile)
            : base(name, indexFile)
        {
            SetTrackAsTimecode();
            separateMdat = true;
        }

        public void SetDropFrame(bool v)
        {
            dropFrame = v;
        }

        public void SetTimecodeValue(GvTimecode v)
        {
            timecodeValue = v;
        }

        public GvTimecode GetTimecodeValue()
        {
            return timecodeValue;
        }

        public override void MakeFourCC()
        {
            // A media type and a nonzero frame rate are both needed; without them, fourCC and the
            // time scale stay unset.
            if (!ReadyToMakeFourCC())
            {
                return;
            }
            fourCC = "tmcd";
            timeScale = frameRate;
        }

        public override Stbl CreateStbl()
        {
            Stbl stbl = new Stbl();
            Stts stts = CreateStts();
            stscAtom = CreateStsc();
            stszAtom = CreateStsz();
            stcoAtom = CreateStco();

            stbl.FirstFrameInTrak = 0;
            // The playable range starts at the media in and runs for the in-to-out duration, both
            // in time units, while the frame range starts at 0.
            stbl.FirstPlayableFrameInTrakShifted = GetMediaInFramesShifted();
            stbl.LastFrameInTrak = GetMediaOutFrames();
            stbl.LastPlayableFrameInTrakShifted = GetDurationShifted();

            // A single sample whose duration is the media out in time units, so the timecode
            // covers the media from its start.
            stts.AddValues(1, GetMediaOutFramesShifted());
            stscAtom.AddValues(1, 1, 1);
            stszAtom.sampleSize = 4;
            stszAtom.SetNumberOfEntries(1);
            stcoAtom.AddValues(0, 4); // MakeMovie1 fixes it up

            stbl.AddAtom(CreateStsd());
            stbl.AddAtom(stts);
            stbl.AddAtom(stscAtom);
            stbl.AddAtom(stszAtom);
            stbl.AddAtom(stcoAtom);
            return stbl;
        }

        public override Stsd CreateStsd()
        {
            TimecodeStsd stsd = new TimecodeStsd();
            stsd.SetFormat(fourCC);
            stsd.SetTimeScale(frameRate);
            stsd.SetFrameDuration(timeShift);
            // Rounds the rate to whole frames per second: frameRate 30000 over timeShift 1001
            // gives (30000 + 500) / 1001 = 30.
            stsd.SetNumberOfFrames((frameRate + timeShift / 2) / timeShift);
            if (dropFrame)
            {
                stsd.SetDropFrame();
            }
            return stsd;
        }

        public override uint GetFieldsPerFrame()
        {
            return fieldsPerFrame;
        }

        public override void SetFieldsPerFrame(uint fieldsPerFrame)
        {
            this.fieldsPerFrame = fieldsPerFrame;
        }

        // Nothing to copy into a self-contained movie
        public override void OpenMediaFile(FileStream movieStream)
        {
        }

        public override void CloseMediaFile()
        {
        }
    }
}
