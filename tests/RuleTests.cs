/*
 * Checks the rules the jobs rely on, against the library classes directly. It covers field and
 * frame arithmetic for media in and out, the recording margin, time unit scaling, chunk lookup in
 * stsc, and when a 24-bit sound description gains a wave atom. It also covers reading an index
 * that is still being written, clamping media out to the index end, and conversion of packed
 * timecodes to QuickTime frame counts, including drop frame and progressive rates. Each assertion
 * carries its expected numbers literally, so the traces in the comments show where they come from.
 */
using System;
using System.IO;
using System.Linq;
using IxmeZo.Seltaro.QtCreator;
using Xunit;

namespace QtCreator.Tests
{
    // The timing and timecode rules the jobs rest on
    public class RuleTests
    {
        private static TrackDescription Track(VideoType format)
        {
            // A timecode track with no index gives a TrackDescription whose timing fields can be
            // set directly.
            TrackDescription t = new TimecodeTrackDescription("clip\\tc", null);
            t.formatType = format;
            // Media in and out are counted from this minimum media in.
            t.SetMinMediaIn(10);
            t.SetMediaIn(20);
            t.SetMediaOut(220);
            return t;
        }

        [Fact]
        public void MediaInAndOutAreFieldsWhenInterlacedAndFramesWhenProgressive()
        {
            TrackDescription interlaced = Track(VideoType.PAL);
            // PAL is interlaced, so values are halved: (20 - 10) / 2 = 5 and (220 - 10) / 2 = 105.
            // The shifted duration is (220 - 20) / 2 = 100 frames, times 100 units, giving 10000.
            Assert.Equal(new uint[] { 5, 105, 10000 },
                new[] { interlaced.GetMediaInFrames(), interlaced.GetMediaOutFrames(), interlaced.GetDurationShifted() });
            TrackDescription progressive = Track(VideoType.NTSCProgressive);
            // Progressive counts frames as they are: 10, 210, and 200 × 100 = 20000.
            Assert.Equal(new uint[] { 10, 210, 20000 },
                new[] { progressive.GetMediaInFrames(), progressive.GetMediaOutFrames(), progressive.GetDurationShifted() });
        }

        [Fact]
        public void WhileRecordingTheMediaOutLosesTheMargin()
        {
            TrackDescription t = Track(VideoType.PAL);
            t.inProgress = true;
            t.marginFrames = 100;
            // A margin of 100 leaves 105 - 100 = 5. A margin of 106 would go below zero, and the
            // result stays at 0.
            Assert.Equal(5u, t.GetMediaOutFrames());
            t.marginFrames = 106;
            Assert.Equal(0u, t.GetMediaOutFrames());
            MovieDescription md = new MovieDescription("clip\\clip.mov");
            md.SetMovieFormat(false, false, 2500);
            md.SetMarginMovieFrames(100);
            md.SetMarkIn(20);
            md.SetMarkOut(210);
            // Marks 20 to 210 are 95 PAL frames, fewer than the 100-frame margin, so the duration
            // is 0.
            Assert.Equal(0u, md.GetDuration());
        }

        [Fact]
        public void NewTimeUnitsKeepTheFractionOfTheFrameRate()
        {
            MovieDescription md = new MovieDescription("clip\\clip.mov");
            md.SetMovieFormat(true, false, 2997);
            md.SetTimeUnits(1000);
            // Raising the units from 100 to 1000 turns 2997 into 29970, so the rate stays exactly
            // 29.97.
            Assert.Equal(29970u, md.frameRate);
        }

        [Fact]
        public void EachStscEntrySetsTheSizeOfItsOwnChunks()
        {
            Stsc stsc = new Stsc();
            stsc.AddValues(1, 10, 1); // chunks 0 and 1 hold 10 samples each
            stsc.AddValues(3, 5, 1);  // chunks 2 to 4, 5 each
            stsc.AddValues(6, 2, 1);
            // Samples 0 to 19 fill chunks 0 and 1, samples 20 to 34 fill chunks 2 to 4, and from
            // there two samples go to each chunk. So sample 19 is in chunk 1, 20 in chunk 2, 34 in
            // chunk 4 and 35 in chunk 5.
            Assert.Equal(new uint[] { 1, 2, 4, 5 }, new uint[] { 19, 20, 34, 35 }.Select(stsc.GetChunkFromSample));
        }

        [Fact]
        public void OnlyA24BitSoundDescriptionGetsAWaveAtom()
        {
            SoundStsd sixteen = new SoundStsd();
            sixteen.SetFormat("twos");
            // The two formats call the setters in opposite orders, so the wave decision must not
            // depend on which setter runs last.
            sixteen.SetSampleSize(16);
            sixteen.SetEndian(false);
            Assert.Null(sixteen.GetAtomByName("wave"));
            SoundStsd twentyFour = new SoundStsd();
            twentyFour.SetFormat("in24");
            twentyFour.SetEndian(false);
            twentyFour.SetSampleSize(24);
            Assert.NotNull(twentyFour.GetAtomByName("wave"));
        }

        [Fact]
        public void AnIndexStillBeingWrittenGivesNoStaleRecords()
        {
            using (Clip clip = new Clip())
            {
                string path = Path.Combine(clip.Folder, "v.idx");
                // 600 records of 16 bytes fill the first 8192-byte block of 512 records and part
                // of the next.
                clip.Index("v.idx", MediaType.MPEG_HD_MEDIA, 1200, records: Enumerable.Range(0, 600)
                    .Select(i => new VideoIndexInfo { frameOffset = i * 1000L, frameSize = 1000, pictureType = MpegPixType.IFrame }).ToArray());
                byte[] data = File.ReadAllBytes(path);
                // The second block of records holds 8 so far
                File.WriteAllBytes(path, data.Take(2 * 8192 + 8 * 16).ToArray());
                // The header, 512 records and 8 more give 520 readable records. The next read must
                // return a size of 0 rather than stale bytes.
                VideoIndexReader reader = new VideoIndexReader(path, false);
                for (int i = 0; i < 520; i++)
                    Assert.Equal(1000u, reader.GetNext().frameSize);
                Assert.Equal(0u, reader.GetNext().frameSize);
                reader.CloseFile();
                // The first record lies in the second block, not written yet
                BitConverter.GetBytes(512u).CopyTo(data, 8);
                // Cutting the file to the header and the first block leaves nothing where that
                // first record would sit.
                File.WriteAllBytes(path, data.Take(2 * 8192).ToArray());
                reader = new VideoIndexReader(path, false);
                // Reads 0 when the first record lies beyond the data.
                Assert.Equal(0u, reader.FirstFrameSize);
                reader.CloseFile();
            }
        }

        [Fact]
        public void TheMediaOutStopsAtTheLastFrameOfTheIndex()
        {
            using (Clip clip = new Clip())
            {
                // The index ends at field 8, which is four frames.
                clip.Index("a.idx", MediaType.AUDIO_PCM16_MEDIA, 8);
                TrackDescription a = new AudioTrackDescription(System.IO.Path.Combine(clip.Folder, "a.pcm"), "a.idx", false);
                MovieDescription md = new MovieDescription(clip.MoviePath);
                md.SetMovieFormat(false, false, 2500);
                md.SetMarginMovieFrames(2);
                a.SetMediaType("Pcm16");
                // Asks for 40 fields, or 20 frames, well past the index end.
                a.SetMediaOut(40);
                md.AddTrack(a);
                a.CreateStbl();
                a.CloseFile();
                // Clamped to the index's four frames, with the 2-frame margin not taken off.
                Assert.Equal(4u, a.GetMediaOutFrames());
            }
        }

        [Fact]
        public void TimecodeCountsFramesSinceMidnight()
        {
            GvTimecode tc = new GvTimecode(0x01020304);
            tc.SetFrameRate(2500);
            // 0x01020304 reads as 01:02:03:04, which is 3723 seconds at 25 frames plus 4.
            Assert.Equal((3723u * 25) + 4, tc.GetQtTimecodeValue());
        }

        [Fact]
        public void DropFrameTimecodeSkipsTwoFrameNumbersAMinuteButEveryTenth()
        {
            GvTimecode hour = new GvTimecode(0x21000000);
            hour.SetFrameRate(2997);
            // The 0x20 bit with hour 1: 108000 frames at 30, less 2 for each of the 54 minutes not
            // divisible by ten, gives 107892.
            Assert.Equal(107892u, hour.GetQtTimecodeValue());
            GvTimecode tenth = new GvTimecode(0x200A0000);
            tenth.SetFrameRate(2997);
            // Minute 10 alone: 18000 frames, less 2 for each of minutes 1 to 9, gives 17982.
            Assert.Equal(17982u, tenth.GetQtTimecodeValue());
        }

        [Fact]
        public void ProgressiveFramesAboveThirtyCountFramePairs()
        {
            GvTimecode tc = new GvTimecode(0x0000010A);
            tc.SetFrameRate(5994);
            tc.SetProgressive(true);
            // Second 1 is 60 frames. Progressive doubles the frame digits, 10 × 2 = 20, giving 80.
            Assert.Equal(80u, tc.GetQtTimecodeValue());
            tc.SetProgressive(false);
            // Without progressive the 10 is taken as it is: 60 + 10 = 70.
            Assert.Equal(70u, tc.GetQtTimecodeValue());
        }
    }
}
