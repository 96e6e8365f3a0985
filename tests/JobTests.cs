/*
 * Drives each job of the library the way a caller would. A test builds a clip folder with Clip,
 * passes PdrDB ("Summit") or Asset ("Aurora") XML to a XmlToQt entry point, and checks the written
 * movie through Mov. It looks at the sample description formats, the time scales and durations in
 * mvhd, mdhd and tkhd, and the timecode sample. Failure paths are checked through Log lines and
 * the absence of the movie file. Two tests change process-wide state, a registry value and the
 * static abort flag, and put it back in finally. SelfContained skips the XML and calls
 * MovieDescription and MakeMovie1 in sequence, so byte copying into mdat can be checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using IxmeZo.Seltaro.QtCreator;
using Microsoft.Win32;
using Xunit;

namespace QtCreator.Tests
{
    // One test for each job of the library, called as a caller calls it
    public class JobTests
    {
        /// <summary>
        /// Appended inside MediaSegment to mark a 16-bit audio segment.
        /// </summary>
        private const string Pcm16 = "<SampleSize>16</SampleSize>";

        private static VideoIndexInfo Frame(long offset, uint size, MpegPixType type = MpegPixType.IFrame)
        {
            return new VideoIndexInfo { frameOffset = offset, frameSize = size, pictureType = type };
        }

        private static uint TimecodeSample(Mov mov)
        {
            // Reads the first big-endian word of the first mdat's data, which these tests take as
            // the timecode track's sample.
            return mov.U32(mov.All("mdat")[0]);
        }

        [Fact]
        public void SummitClipMakesAReferenceMovieWithATrackForEachXmlTrack()
        {
            using (Clip clip = new Clip())
            {
                // lastField 8 is four frames. At scale 2500, or 100 units a frame, that gives the
                // 400 asserted below.
                clip.Index("video.idx", MediaType.DVCPRO25_VID_625_MEDIA, 8, VioFrameRate.VIO_FR_25, 0, Frame(0, 144000));
                clip.Index("audio_1.idx", MediaType.AUDIO_PCM24_MEDIA, 8);
                // 16777216 is 0x01000000, which puts one hour in the top byte.
                string xml = Clip.Summit(Clip.Marks(8) + "<FirstTimecode>16777216</FirstTimecode>"
                    + Clip.Track("PdrDvcpro25Track", "video.dv", "video.idx", 8)
                    + Clip.Track("PdrAudioTrack", "audio_1.pcm", "audio_1.idx", 8, "<SampleSize>24</SampleSize>")
                    + Clip.Track("PdrTimeCodeTrack", "tc", "", 8));

                XmlToQt.Instance.SummitCreateQtMovieFromXmlString(clip.Folder, xml);

                Mov mov = new Mov(clip.MoviePath);
                Assert.Equal(new[] { "dvpp", "in24", "tmcd" }, mov.Formats());
                long mvhd = mov.All("moov/mvhd")[0];
                Assert.Equal(new uint[] { 2500, 400 }, new[] { mov.U32(mvhd + 12), mov.U32(mvhd + 16) });
                long[] mdhd = mov.All("moov/trak/mdia/mdhd");
                // Audio uses a 48000 scale: four frames of 1920 samples at 25 frames a second give
                // 7680.
                Assert.Equal(new uint[] { 2500, 48000, 2500 }, mdhd.Select(p => mov.U32(p + 12)));
                Assert.Equal(new uint[] { 400, 7680, 400 }, mdhd.Select(p => mov.U32(p + 16)));
                // tkhd durations at +20 are in the movie's 2500 scale, so the audio track reads
                // 400 as well.
                Assert.Equal(new uint[] { 400, 400, 400 }, mov.All("moov/trak/tkhd").Select(p => mov.U32(p + 20)));
                Assert.Equal(90000u, TimecodeSample(mov)); // 01:00:00:00 at 25 frames a second
            }
        }

        [Fact]
        public void AuroraClipMakesAReferenceMovie()
        {
            using (Clip clip = new Clip())
            {
                clip.Index("v.idx", MediaType.DNXHD_VID_MEDIA, 8, VioFrameRate.VIO_FR_25, 0, Frame(0, 917504));
                clip.Index("a.idx", MediaType.AUDIO_PCM16_MEDIA, 8);
                string segment = "<Name>{0}</Name><TrackIndex>{1}</TrackIndex><MediaIn>0</MediaIn><MediaOut>8</MediaOut>";
                // Aurora XML marks track and segment kinds with xsi:type attributes, not Type and
                // FileType elements.
                string xml = "<Asset xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'><Movie>"
                    + "<DatasetName>Set</DatasetName><GroupName>Group</GroupName>" + Clip.Marks(8, format: "Format1080_25")
                    + "<FirstTimecode>01:00:00:05</FirstTimecode>"
                    + "<Track xsi:type='VideoTrack'><MediaSegment xsi:type='VideoSegment'>" + string.Format(segment, "v.dnx", "v.idx")
                    + "<Format>Format1080</Format><SampleSize>183500800</SampleSize><VideoCompressionType>DNxHD220</VideoCompressionType></MediaSegment></Track>"
                    + "<Track xsi:type='AudioTrack'><MediaSegment xsi:type='AudioSegment'>" + string.Format(segment, "a.pcm", "a.idx")
                    + "<AudioType>Pcm16</AudioType></MediaSegment></Track>"
                    + "<Track xsi:type='TimecodeTrack'><MediaSegment xsi:type='TimecodeSegment'>" + string.Format(segment, "tc", "")
                    + "</MediaSegment></Track></Movie></Asset>";

                XmlToQt.Instance.AuroraCreateQtMovieFromXmlString(clip.Folder, xml);

                Mov mov = new Mov(clip.MoviePath);
                Assert.Equal(new[] { "AVdn", "sowt", "tmcd" }, mov.Formats());
                string file = mov.Text(0, mov.Data.Length);
                // These three codes only need to appear somewhere in the file.
                Assert.Contains("ACLR", file);
                Assert.Contains("APRG", file);
                Assert.Contains("ARES", file);
                Assert.Equal(90005u, TimecodeSample(mov)); // 3600 x 25 + 5
            }
        }

        [Theory]
        [InlineData("true", 118u, 81u)]
        [InlineData("false", 59u, 54u)]
        public void AuroraImxAspectSetsThePixelAspect(string aspect, uint hSpacing, uint vSpacing)
        {
            using (Clip clip = new Clip())
            {
                // Twenty frames of 250000 bytes cover the 40 fields, with header flags 4.
                clip.Index("v.idx", MediaType.MPEG_VID_625_MEDIA, 40, VioFrameRate.VIO_FR_25, 4,
                    Enumerable.Range(0, 20).Select(i => Frame(i * 250000L, 250000)).ToArray());
                string xml = "<Asset xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'><Movie>"
                    + "<DatasetName>Set</DatasetName><GroupName>Group</GroupName>" + Clip.Marks(40)
                    + "<Track xsi:type='VideoTrack'><MediaSegment xsi:type='VideoSegment'><Name>v.m2v</Name><TrackIndex>v.idx</TrackIndex>"
                    + "<MediaIn>0</MediaIn><MediaOut>40</MediaOut><Format>Format625</Format><Aspect>" + aspect + "</Aspect>"
                    + "<VideoCompressionType>Imx50</VideoCompressionType><MpegCompressionType>Imx50</MpegCompressionType>"
                    + "<MpegChroma>422</MpegChroma><MpegGOPEnd>GopClosedEnd</MpegGOPEnd><MpegPixType>Frame</MpegPixType>"
                    + "<MpegIPixPerGop>1</MpegIPixPerGop><MpegPPixPerIPix>0</MpegPPixPerIPix><MpegBPixPerIPPix>0</MpegBPixPerIPPix>"
                    + "<SampleSize>50000000</SampleSize></MediaSegment></Track></Movie></Asset>";

                XmlToQt.Instance.AuroraCreateQtMovieFromXmlString(clip.Folder, xml);

                Mov mov = new Mov(clip.MoviePath);
                Assert.Equal(new[] { "mx5p" }, mov.Formats());
                int pasp = mov.Text(0, mov.Data.Length).IndexOf("pasp") + 4;
                // pasp data holds the horizontal spacing and then the vertical one. IndexOf plus 4
                // skips the type to reach the first. An Aspect of true expects 118:81 and false
                // expects 59:54.
                Assert.Equal(new[] { hSpacing, vSpacing }, new[] { mov.U32(pasp), mov.U32(pasp + 4) });
            }
        }

        [Fact]
        public void UnsupportedMediaReachesTheCallerWithNoMovie()
        {
            using (Clip clip = new Clip())
            using (Log log = new Log())
            {
                clip.Index("a.idx", MediaType.AUDIO_PCM16_MEDIA, 8);
                string audio = Clip.Track("PdrAudioTrack", "a.pcm", "a.idx", 8, Pcm16);
                foreach (string xml in new[] {
                    Clip.Summit(Clip.Marks(8) + Clip.Track("PdrHqVideoTrack", "v", "v.idx", 8)),
                    Clip.Summit(Clip.Marks(8) + Clip.Track("PdrJ2kVideoTrack", "v", "v.idx", 8)),
                    Clip.Summit(Clip.Marks(8) + Clip.Track("PdrAvcVideoTrack", "v", "v.idx", 8)),
                    Clip.Summit(Clip.Marks(8, format: "Format2160_50") + audio) })
                {
                    // Each input must throw rather than be swallowed: three unsupported video
                    // track types, then a 2160 format carrying only audio.
                    Assert.Throws<QtUnsupportedException>(() => XmlToQt.Instance.SummitCreateQtMovieFromXmlString(clip.Folder, xml));
                }
                // One log line for each failed call, no more.
                Assert.Equal(4, log.Lines.Count(l => l.Contains("Can't create .mov")));
                Assert.False(File.Exists(clip.MoviePath));
            }
        }

        [Fact]
        public void K2EntryStopsWithNoMovie()
        {
            using (Clip clip = new Clip())
            using (Log log = new Log())
            {
                clip.Index("a.idx", MediaType.AUDIO_PCM16_MEDIA, 8);
                // No DatasetName in the movie fields.
                string xml = Clip.Summit(Clip.Marks(8) + Clip.Track("PdrAudioTrack", "a.pcm", "a.idx", 8, Pcm16));

                // The K2 entry returns normally, so the failure shows only in the log.
                XmlToQt.Instance.K2CreateQtMovieFromXmlString(clip.Folder, xml);

                Assert.True(log.Has("No name was specified"));
                Assert.False(File.Exists(clip.MoviePath));
            }
        }

        [Fact]
        public void StyleLessCallWritesTheMovieUnderAssets()
        {
            // Nested clip folder D/main/sub under Root. The movie is expected in a sibling Assets
            // tree that mirrors main/sub.
            using (Clip clip = new Clip(Path.Combine("D", "main", "sub")))
            {
                clip.Index("a.idx", MediaType.AUDIO_PCM16_MEDIA, 8);
                Directory.CreateDirectory(Path.Combine(clip.Root, "D", "Assets", "main", "sub"));
                string track = Clip.Track("PdrAudioTrack", "a.pcm", "a.idx", 8, Pcm16);
                XmlDocument named = new XmlDocument();
                named.LoadXml(Clip.Summit("<DatasetName>Set</DatasetName><GroupName>Group</GroupName>" + Clip.Marks(8) + track));
                XmlDocument unnamed = new XmlDocument();
                unnamed.LoadXml(Clip.Summit("<GroupName>Group</GroupName>" + Clip.Marks(8) + track));
                string movie = Path.Combine(clip.Root, "D", "Assets", "main", "sub", "sub.mov");
                string cwd = Directory.GetCurrentDirectory();
                // The folder passed below is relative and uses backslashes, so it resolves against
                // Root. The working directory is process-wide and is restored in finally, before
                // Dispose deletes Root.
                Directory.SetCurrentDirectory(clip.Root);
                try
                {
                    // Without DatasetName nothing is written. With it, the movie lands in Assets,
                    // named after the last folder level.
                    new XmlToQt().CreateQtMovieFromXml("D\\main\\sub", unnamed);
                    Assert.False(File.Exists(movie));
                    new XmlToQt().CreateQtMovieFromXml("D\\main\\sub", named);
                }
                finally
                {
                    Directory.SetCurrentDirectory(cwd);
                }
                Assert.Equal(new[] { "sowt" }, new Mov(movie).Formats());
            }
        }

        [Fact]
        public void AssetIdsInTrackNamesAreFoundThroughTheSourceClips()
        {
            using (Clip clip = new Clip())
            using (Clip other = new Clip("Other"))
            {
                other.Index("a.idx", MediaType.AUDIO_PCM16_MEDIA, 8);
                other.Index("b.idx", MediaType.AUDIO_PCM16_MEDIA, 8);
                // AssetId 7 maps to the clip itself and A1 maps to the other folder, which holds
                // both indexes.
                string sources = "<SourceClip><AssetId>7</AssetId><Path>" + clip.Folder + "</Path></SourceClip>"
                    + "<SourceClip><AssetId>A1</AssetId><Path>" + other.Folder + "</Path></SourceClip>";
                // The first track names its asset with an A1/ prefix and the second through
                // MasterId; both must resolve to the other folder.
                string xml = Clip.Summit(Clip.Marks(8) + Clip.Track("PdrAudioTrack", "A1/a.pcm", "a.idx", 8, Pcm16)
                    + Clip.Track("PdrAudioTrack", "b.pcm", "b.idx", 8, Pcm16 + "<MasterId>A1</MasterId>"), sources);

                XmlToQt.Instance.SummitCreateQtMovieFromXmlString(clip.Folder, xml);

                Mov mov = new Mov(clip.MoviePath);
                // p + 20 skips dref's version/flags, its entry count, and the entry's size, type
                // and version/flags, landing on the alias record. The byte at +50 gives the file
                // name length, and the name follows it.
                long[] records = mov.All("moov/trak/mdia/minf/dinf/dref").Select(p => p + 20).ToArray();
                Assert.Equal(new[] { "a.pcm", "b.pcm" }, records.Select(r => mov.Text(r + 51, mov.Data[r + 50])));
                // Both folders lie in the temporary folder: three levels up from the movie, three down to the media
                Assert.Equal(0x00030003u, mov.U32(records[0] + 130));
            }
        }

        [Fact]
        public void ClipBeingRecordedEndsAMarginBeforeTheMarkOut()
        {
            using (Clip clip = new Clip())
            using (Log log = new Log())
            {
                // 1040 fields are 520 frames, or 20.8 s at 25 frames a second.
                clip.Index("a.idx", MediaType.AUDIO_PCM16_MEDIA, 1040);
                string track = Clip.Track("PdrAudioTrack", "a.pcm", "a.idx", 1040, Pcm16);

                XmlToQt.Instance.SummitCreateQtMovieFromXmlString(clip.Folder,
                    Clip.Summit(Clip.Marks(1040, "<Construction>Recording</Construction>") + track));
                Assert.False(File.Exists(clip.MoviePath)); // 520 frames, less than 40 s
                Assert.True(log.Has("MarkOut is not up to MarkIn yet"));

                // With CodecConstruction the same clip is written. Its duration still loses the
                // margin, and udta gains a Grow atom holding 1.
                XmlToQt.Instance.SummitCreateQtMovieFromXmlString(clip.Folder,
                    Clip.Summit(Clip.Marks(1040, "<Construction>CodecConstruction</Construction>") + track));
                Mov mov = new Mov(clip.MoviePath);
                Assert.Equal(2000u, mov.U32(mov.All("moov/mvhd")[0] + 16)); // 520 frames less 20 s at 25 frames a second
                Assert.Equal(1u, mov.U32(mov.All("moov/udta/Grow")[0]));
            }
        }

        // Under Mono, closing a handle of a registry key spoils the other open handles of that key: open one a use
        private static void SetFakeDuration(int value)
        {
            // CreateSubKey opens the key or creates it when absent. This writes under
            // LocalMachine, so the process needs write access there.
            using (RegistryKey settings = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\IxmeZo Group\Streaming\MOV"))
                settings.SetValue("FakeDurationForGrowingFiles", value);
        }

        [Fact]
        public void FakeDurationExtendsGrowingDvcproHdClips()
        {
            using (Clip clip = new Clip())
            {
                // Both indexes end at field 1040, with the video in fixed 576000-byte frames.
                clip.Index("video_1.idx", MediaType.DVCPROHD_VID_MEDIA, 1040, VioFrameRate.VIO_FR_25, 0, Frame(0, 576000));
                clip.Index("audio_1.idx", MediaType.AUDIO_PCM16_MEDIA, 1040);
                string xml = Clip.Summit(Clip.Marks(1040, "")
                    + Clip.Track("PdrDvcproHdTrack", "v.dv", "video_1.idx", 1040, "<Format>Format1080</Format><VideoCompressionType>DVCPROHD</VideoCompressionType>")
                    + Clip.Track("PdrAudioTrack", "a.pcm", "audio_1.idx", 1040, Pcm16)
                    + "<Track><Type>PdrTimeCodeTrack</Type></Track>"); // no media segment: skipped
                // The registry value is machine-wide. Resetting it to 0 in finally keeps it from
                // reaching later tests even if the call throws.
                SetFakeDuration(1);
                try
                {
                    XmlToQt.Instance.SummitCreateQtMovieFromXmlString(clip.Folder, xml);
                }
                finally
                {
                    SetFakeDuration(0);
                }

                Mov mov = new Mov(clip.MoviePath);
                Assert.Equal(new[] { "dvh5", "sowt" }, mov.Formats());
                // (1040 + 720000) fields, less 20 s; the audio's media out, 3000 fields more, stops at its index's
                // extended end, 1040 + 720000 fields
                Assert.Equal(36002000u, mov.U32(mov.All("moov/mvhd")[0] + 16));
                long[] mdhd = mov.All("moov/trak/mdia/mdhd");
                Assert.Equal(36002000u, mov.U32(mdhd[0] + 16));
                // The audio keeps all 360520 frames, at 1920 samples a frame.
                Assert.Equal(360520u * 1920, mov.U32(mdhd[1] + 16));
            }
        }

        [Fact]
        public void AbortStopsTheScanOfAVariableSizeIndex()
        {
            using (Clip clip = new Clip())
            using (Log log = new Log())
            {
                // A repeating I B B P pattern over eight frames, which is 16 fields.
                MpegPixType[] gop = { MpegPixType.IFrame, MpegPixType.BFrame, MpegPixType.BFrame, MpegPixType.PFrame };
                clip.Index("v.idx", MediaType.MPEG_HD_MEDIA, 16, VioFrameRate.VIO_FR_25, 0,
                    Enumerable.Range(0, 8).Select(i => Frame(i * 1000, 1000, gop[i % 4])).ToArray());
                string xml = Clip.Summit(Clip.Marks(16) + Clip.Track("PdrMpegHiDefVideoTrack", "v.m2v", "v.idx", 16,
                    "<Format>Format1080</Format><Aspect>9x16</Aspect><MpegCompressionType>LongGop</MpegCompressionType>"
                    + "<MpegChroma>422</MpegChroma><MpegGOPEnd>GopClosedEnd</MpegGOPEnd><MpegPixType>Frame</MpegPixType>"
                    + "<MpegIPixPerGop>1</MpegIPixPerGop><MpegPPixPerIPix>3</MpegPPixPerIPix><MpegBPixPerIPPix>2</MpegBPixPerIPPix>"
                    + "<SampleSize>50000000</SampleSize>"));

                // The abort flag is static and shared with every test, hence the reset in finally.
                // While it is set, the call must give up and leave no file.
                XmlToQt.AbortQtInProgress(true);
                try
                {
                    XmlToQt.Instance.SummitCreateQtMovieFromXmlString(clip.Folder, xml);
                }
                finally
                {
                    XmlToQt.AbortQtInProgress(false);
                }
                Assert.False(File.Exists(clip.MoviePath));
                Assert.True(log.Has("Aborting reference file creation"));

                // With the flag cleared, the same XML writes the movie.
                XmlToQt.Instance.SummitCreateQtMovieFromXmlString(clip.Folder, xml);
                Mov mov = new Mov(clip.MoviePath);
                Assert.Equal(new[] { "xd5c" }, mov.Formats());
                // The variable-size long-GOP index must yield these sample table atoms in exactly
                // this order. Substring(25) drops the moov/trak/mdia/minf/stbl/ prefix.
                Assert.Equal(new[] { "stsd", "stts", "ctts", "cslg", "stss", "stps", "sdtp", "stsc", "stsz", "co64" },
                    mov.Atoms.Where(a => a.Key.StartsWith("moov/trak/mdia/minf/stbl/")).Select(a => a.Key.Substring(25)));
                // stsz +8 is the sample count: eight frames, one per record.
                Assert.Equal(8u, mov.U32(mov.All("moov/trak/mdia/minf/stbl/stsz")[0] + 8));
            }
        }

        [Fact]
        public void FakeQtIsLogged()
        {
            using (Log log = new Log())
            {
                XmlToQt.Instance.FakeQt();
                Assert.True(log.Has("FakeQt called"));
            }
        }

        [Fact]
        public void BadInputIsLoggedWithNoMovieAndNothingThrown()
        {
            using (Clip clip = new Clip())
            {
                clip.Index("a.idx", MediaType.AUDIO_PCM16_MEDIA, 8);
                string track = Clip.Track("PdrAudioTrack", "a.pcm", "a.idx", 8, Pcm16);
                // Seven inputs: a foreign root, empty Data, no MarkIn, no VideoFormat or
                // Construction, a mixed format, no tracks, and an index file that does not exist.
                string[] cases = {
                    "<Clip/>",
                    "<XML xmlns='PdrDB__1.0'><Data/></XML>",
                    Clip.Summit("<MarkOut>8</MarkOut><VideoFormat>Format625</VideoFormat>" + track),
                    Clip.Summit("<MarkIn>0</MarkIn><MarkOut>8</MarkOut>" + track),
                    Clip.Summit(Clip.Marks(8, format: "FormatMixed") + track),
                    Clip.Summit(Clip.Marks(8)),
                    Clip.Summit(Clip.Marks(8) + Clip.Track("PdrAudioTrack", "a.pcm", "missing.idx", 8, Pcm16)) };
                foreach (string xml in cases)
                {
                    using (Log log = new Log())
                    {
                        // Any exception escaping here fails the test, so each case must be handled
                        // and logged inside the call.
                        XmlToQt.Instance.SummitCreateQtMovieFromXmlString(clip.Folder, xml);
                        Assert.NotEmpty(log.Lines);
                    }
                    // Checked after each case, since all cases share one clip folder.
                    Assert.False(File.Exists(clip.MoviePath));
                }
            }
        }

        // Writes a self-contained movie of these tracks, each with its media type and media out set
        private static Mov SelfContained(Clip clip, bool ntsc, bool progressive, uint rate, uint markOut, params TrackDescription[] tracks)
        {
            // Runs the build steps in the order listed and reads the file back only after
            // CloseFiles, so Mov sees the finished file.
            MovieDescription md = new MovieDescription(clip.MoviePath);
            // The rate is frames a second times 100, as 2500 and 5994 show.
            md.SetMovieFormat(ntsc, progressive, rate);
            md.MakeStream();
            // Not in progress, so no recording margin is taken off.
            md.SetInProgress(false);
            md.SetMarkIn(0);
            md.SetMarkOut(markOut);
            foreach (TrackDescription t in tracks)
                md.AddTrack(t);
            md.FinalPostProcess();
            MakeMovie1 movie = new MakeMovie1(md);
            movie.BuildMovie();
            movie.DoOut();
            md.CloseFiles();
            return new Mov(clip.MoviePath);
        }

        [Fact]
        public void SelfContainedMovieCopiesTheMediaIntoItsMdat()
        {
            using (Clip clip = new Clip())
            {
                clip.Index("v.idx", MediaType.DVCPRO25_VID_625_MEDIA, 8, VioFrameRate.VIO_FR_25, 0, Frame(0, 144000));
                // Four frames of 144000 bytes match the 8 fields of the index. The audio is four
                // frames of 1920 16-bit samples.
                byte[] video = clip.Media("v.dv", 4 * 144000);
                clip.Index("a.idx", MediaType.AUDIO_PCM16_MEDIA, 8);
                byte[] audio = clip.Media("a.pcm", 4 * 1920 * 2);
                TrackDescription v = new VideoTrackDescriptionFixedSize(Path.Combine(clip.Folder, "v.dv"), "v.idx", false);
                v.SetMediaType("dv25");
                TrackDescription a = new AudioTrackDescription(Path.Combine(clip.Folder, "a.pcm"), "a.idx", false);
                a.SetMediaType("Pcm16");
                v.SetMediaOut(8);
                a.SetMediaOut(8);

                Mov mov = SelfContained(clip, false, false, 2500, 8, v, a);

                long mdat = mov.All("mdat").Single();
                // The media data must start on a 512 KiB boundary.
                Assert.Equal(0, mdat % (512 * 1024));
                long[] co64 = mov.All("moov/trak/mdia/minf/stbl/co64");
                // Each co64's first offset is 64-bit big-endian at +8. Video starts at the start
                // of the mdat data, and audio follows the whole video.
                Assert.Equal(new[] { mdat, mdat + video.Length }, co64.Select(p => (long)mov.U32(p + 8) << 32 | mov.U32(p + 12)));
                // After the mdat header the file holds exactly the video and then the audio, byte
                // for byte.
                Assert.Equal(video.Concat(audio), mov.Data.Skip((int)mdat));
            }
        }

        [Fact]
        public void SelfContainedAudioAtAFractionalRateCopiesEveryChunk()
        {
            using (Clip clip = new Clip())
            {
                // 1147 frames at 59.94 are 918518 samples: seven chunks of 131072 and a short eighth
                clip.Index("a.idx", MediaType.AUDIO_PCM16_MEDIA, 4000, VioFrameRate.VIO_FR_60M);
                // Two bytes per 16-bit sample.
                byte[] audio = clip.Media("a.pcm", 918518 * 2);
                TrackDescription a = new AudioTrackDescription(Path.Combine(clip.Folder, "a.pcm"), "a.idx", false);
                a.SetMediaType("Pcm16");
                a.SetMediaOut(1147);

                Mov mov = SelfContained(clip, true, true, 5994, 1147, a);

                // Every byte, including the short eighth chunk, must be present and in order.
                Assert.Equal(audio, mov.Data.Skip((int)mov.All("mdat").Single()));
            }
        }
    }
}
