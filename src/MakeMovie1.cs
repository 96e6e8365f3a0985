/*
 * Builds a QuickTime movie atom tree from a MovieDescription and writes it to disk, and BuildMovie
 * must run before DoOut. BuildMovie assembles ftyp and moov, with udta, mvhd, an optional iods and
 * one trak per track description. Small data such as timecode values goes into an mdat whose chunk
 * offsets are patched once the header size is known. In reference mode only the header is written.
 * In stream mode the header is padded to a 512 KB boundary, DoOut writes the track media past that
 * boundary frame by frame, and then writes the header from offset 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Threading;

namespace IxmeZo.Seltaro.QtCreator
{
    public class MakeMovie1
    {
        /// <summary>
        /// Running count of traks built; CreateTrak uses it as the next track id, and the media
        /// writer walks trackList up to it, so it only matches trackList after BuildMovie.
        /// </summary>
        private uint numTraks;
        protected MovieAtom movieHeader;
        protected Moov moov;
        /// <summary>
        /// Holds data stored inside the header region, such as timecode samples; CreateTrak
        /// registers chunk-offset atoms with it and BuildMovie patches them.
        /// </summary>
        protected Mdat mdatForChunkOffsets;
        protected MovieDescription md;
        protected string movieName;
        protected long lengthOfAllAtoms;
        protected long headerFilePosition;
        /// <summary>
        /// File offset where stream media begins, set by CreateStreamMedia to the padded header
        /// length.
        /// </summary>
        protected long dataFilePosition;
        protected Mdat finalMdat;
        protected Wide finalWide;
        private FileStream movieStream;

        public MakeMovie1(MovieDescription mvd)
        {
            md = mvd;
            movieName = md.movieName;
        }

        /// <summary>
        /// Assembles the whole atom tree in memory and sizes its buffer; the file is not touched
        /// until DoOut. QtException types pass through unchanged, while any other exception,
        /// including a failed cast inside CreateTrak, is rewrapped as QtErrorException with only
        /// its message.
        /// </summary>
        public void BuildMovie()
        {
            
            try
            {
                movieHeader = new MovieAtom();

                Ftyp ftyp = new Ftyp();
                movieHeader.AddAtom(ftyp);

                moov = new Moov();

                mdatForChunkOffsets = new Mdat();
                
                movieHeader.AddAtom(moov);

                HdAtom mvhd = new Mvhd();

                // An empty or reversed mark range is rejected; while recording is in progress it
                // is raised as QtLogException, otherwise as QtDebugException. Mark out here
                // already has the margin removed when in progress.
                if (md.GetMarkOutFrames() <= md.GetMarkInFrames())
                {
                    
                    if (md.inProgress)
                        throw new QtLogException("MarkOut is not up to MarkIn yet");
                    else 
                        throw new QtDebugException("MarkOut is not up to MarkIn yet");
                }


                mvhd.SetDuration(md.GetDurationShifted());

                mvhd.SetTimeScale(md.frameRate);
                mvhd.SetCreationTime(md.creationTime);
                mvhd.SetModificationTime(md.modificationTime);

                UdtaAtom udta = new UdtaAtom();

                GrowingAtomInt grow = new GrowingAtomInt(md.inProgress);
                udta.AddAtom(grow);

                moov.AddAtom(udta);

                // mvhd has to be in moov before any trak is created, because TkhdFinalize looks it
                // up by name after each trak and throws if it is missing.
                moov.AddAtom(mvhd);



                //testing suggests that IODS is only needed under certain circumstances....
                if (md.needIods)
                {
                    IodsAtom iods = new IodsAtom();
                    moov.AddAtom(iods);
                }

                // Each call appends a trak to moov, increments numTraks, and for timecode tracks
                // adds data and a co64 fixup entry to mdatForChunkOffsets.
                foreach (TrackDescription t in md.trackList)
                    CreateTrak(t);



                // Offsets can only be fixed after every trak is in moov, because the data's file
                // position is the full header length before this mdat plus the mdat's own header;
                // a 4000-byte header and an 8-byte mdat header put the first data byte at 4008.
                if (mdatForChunkOffsets.HasData())
                {
                    long moviePreDataExtent = movieHeader.GetLength();
                    long mdatHeaderExtent = mdatForChunkOffsets.AtomHeaderLength();

                    mdatForChunkOffsets.FixUpOffsets(moviePreDataExtent + mdatHeaderExtent);
                    movieHeader.AddAtom(mdatForChunkOffsets);
                }

                // Reference mode needs a buffer of exactly the header size; stream mode adds
                // padding and the final media atoms first.
                if (md.makeRef)
                {
                    movieHeader.CreateBuffer(movieHeader.GetLength());
                }
                else
                {
                    CreateStreamMedia();
                }
                
                
            }
            catch (QtException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new QtErrorException("MakeMovie1 caught " + e.Message);
            }
            
        }

        /// <summary>
        /// Pads the header so media starts on a 512 KB boundary: a free atom fills the gap, a wide
        /// atom and an empty final mdat follow it, and the buffer spans the whole padded extent.
        /// </summary>
        private void CreateStreamMedia()
        {
            lengthOfAllAtoms = movieHeader.GetLength();
            // The 24 extra bytes are reserved before rounding, so the free atom's size is exactly
            // the gap left between the atoms and the rounded end.
            long extMoovLength = lengthOfAllAtoms + 16 + 8;

            //make moov end multiple of 512 KB
            const long MDAT_SEPARATION = 512 * 1024 - 1;
            // Rounds up to a multiple of 524288 by adding one less than it, dividing and
            // multiplying. With lengthOfAllAtoms 1000: 1024 + 524287 = 525311, divided gives 1,
            // times 524288 gives 524288, so the free atom size is 524288 - 1000 - 24 = 523264; an
            // exact multiple gives size 0.
            extMoovLength += MDAT_SEPARATION;
            extMoovLength /= (MDAT_SEPARATION + 1);
            extMoovLength *= (MDAT_SEPARATION + 1);


            Free freeAtom = new Free();
            uint size = (uint)(extMoovLength - lengthOfAllAtoms - 16 - 8);
            freeAtom.SetLength(size);
            movieHeader.AddAtom(freeAtom);

            finalWide = new Wide();
            finalMdat = new Mdat();
            movieHeader.AddAtom(finalWide);
            movieHeader.AddAtom(finalMdat);
            movieHeader.CreateBuffer(extMoovLength);

            // DoOutputTrackMedia starts writing media exactly at the padded boundary.
            dataFilePosition = extMoovLength;
            headerFilePosition = 0;
        }


        public bool MovieExists()
        {
            try {
                return File.Exists(movieName);
            }
            catch {
                throw new QtErrorException("Failed to check if reference movie exists");
            }
        }

        /// <summary>
        /// Writes the movie prepared by BuildMovie, which must have run first since movieHeader is
        /// used directly. In stream mode all media is written before the header so the final mdat
        /// can be sized from the end position. The first 4 bytes stay locked while the header is
        /// written, and the stream is closed on every exit.
        /// </summary>
        public void DoOut()
        {
            long fileOffset = 0;

            try
            {
                movieStream = MovieOpen(movieName );
            }
            catch (QtException)
            {
                throw;
            }
            catch {
                throw new QtErrorException("Can't open filestream for reference movie");
            }

            movieHeader.SetFileHandle(movieStream);

            if (!md.makeRef)
            {
                long extentOfPreMdatAtoms = 0xfffffff9;

                try
                {
                    // Returns the file position just past the last written frame, which becomes
                    // the final mdat's base length.
                    extentOfPreMdatAtoms = DoOutputTrackMedia();
                }
                catch
                {
                    // The file is released here before rethrowing, because the later cleanup block
                    // is never reached on this path.
                    movieStream.Close();
                    movieStream = null;
                    throw;
                }

                // Past 0xfffffff8 the end position is near the 32-bit limit, so the wide atom is
                // removed and the final mdat is replaced by a fresh one appended last in the
                // header.
                if (extentOfPreMdatAtoms > 0xfffffff8)
                {
                    movieHeader.RemoveAtom(finalWide);
                    finalWide = null;

                    movieHeader.RemoveAtom(finalMdat);
                    finalMdat = new Mdat();
                    movieHeader.AddAtom(finalMdat);
                    
                }
                finalMdat.baseLength = extentOfPreMdatAtoms;

            }
           

            bool locked = false;
            try
            {
                movieStream.Lock(0, 4);
                locked = true;
                movieHeader.DoOutput(fileOffset);

                movieHeader.WriteBuffer();

                if (md.makeRef)
                {
                    // The file is opened with OPEN_ALWAYS, so an existing longer file keeps its
                    // old tail unless the length is cut to the buffer here.
                    movieHeader.SetFileLengthToBufferLength();
                }
            }
            catch (QtException)
            {
                throw;
            }
            catch (Exception e )
            {
                throw new QtErrorException("QT Movie Output Exception: " + e.Message);

            }
            finally
            {
                if (movieStream != null)
                {
                    // Unlock only if Lock succeeded; closing disposes the handle that MovieOpen
                    // wrapped.
                    if (locked)
                        movieStream.Unlock(0, 4);
                    movieStream.Close();
                    movieStream = null;
                }
            }
        }

        /// <summary>
        /// Opens or creates the movie file for writing through CreateFileW, letting others read it
        /// meanwhile. Up to three attempts are made 200 ms apart, and the third failure is logged
        /// and thrown as QtErrorException. On success a device control request with no buffers is
        /// sent on the handle, and the handle is handed to a write-only FileStream that then owns
        /// it.
        /// </summary>
        private FileStream MovieOpen(string movieName)
        {

            const uint GENERIC_WRITE = 0x40000000;

            const uint FILE_SHARE_READ = 0x00000001;

            // OPEN_ALWAYS reuses an existing file of the same name without truncating it, or
            // creates a new one.
            const uint OPEN_ALWAYS = 4;

            const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

            SafeFileHandle h;
            FileStream movieStream = null;

            for (int num_attempts = 0; num_attempts < 3; num_attempts++)
            {
                h = FileMethods.CreateFileW
                       (movieName,
                        GENERIC_WRITE,
                        FILE_SHARE_READ,
                        IntPtr.Zero,
                        OPEN_ALWAYS,
                        FILE_ATTRIBUTE_NORMAL,
                        IntPtr.Zero);

                if (h.IsInvalid == false) //success
                {
                    int bytesReturned = 0;
                    NativeOverlapped overlapped = new NativeOverlapped();
                    FileMethods.DeviceIoControl(h, FileMethods.EIoCvfsControlCode.F_ENABLERTIO, IntPtr.Zero, 0, IntPtr.Zero, 0, ref bytesReturned, ref overlapped);


                    movieStream = new FileStream(h, FileAccess.Write);
                    return movieStream;
                }

                else if ( (h.IsInvalid == true) && (num_attempts == 2))
                {   LogAccess.Trace("Failed to open movFile for writing, MAX retries reached");

                    throw new QtErrorException("Can't open movFile for writing");
                }
                
                LogAccess.Trace("Can't open movFile for writing, attempt: {0}", num_attempts);
                Thread.Sleep(200);
            }

            return movieStream;
        }


        /// <summary>
        /// Opens each track's media against the movie stream, then interleaves frames: for every
        /// index up to the longest track's actual duration, each track in list order outputs that
        /// frame and advances pos. With tracks of 3 and 5 frames the order is t0f0, t1f0, t0f1,
        /// t1f1 and so on for 5 rounds, so the shorter track is still called for indexes 3 and 4.
        /// Media files are closed in finally even when output fails.
        /// </summary>
        private long DoOutputTrackMedia()
        {
            uint maxTotalFrames = 0;

            long pos = dataFilePosition;

            try
            {
                for (long i = 0; i < GetTrackCount(); i++)
                {
                    TrackDescription t = md.trackList[(int)i];

                    uint trakFrames = t.GetActualMediaDuration();
                    if (trakFrames > maxTotalFrames)
                        maxTotalFrames = trakFrames;

                    
                        t.OpenMediaFile(movieStream);
                    
                }

                for (uint f = 0; f < maxTotalFrames; f++)
                {
                    for (long i = 0; i < GetTrackCount(); i++)
                    {
                        TrackDescription t = md.trackList[(int)i];
                        t.OutputFrame(f, ref pos);
                    }
                }
            }
            finally
            {
                for (long i = 0; i < GetTrackCount(); i++)
                {
                    TrackDescription t = md.trackList[(int)i];
                    t.CloseMediaFile();
                }
            }

            return pos;
        }

        public uint GetTrackCount()
        {
            return numTraks;
        }

        /// <summary>
        /// Builds one trak with tkhd, tapt, edts holding elst, and mdia holding mdhd, a handler and
        /// minf with dinf and stbl, then appends it to moov and updates the mvhd track count. Track
        /// ids start at 1 and follow trackList order.
        /// </summary>
        private void CreateTrak(TrackDescription t)
        {
            Tkhd tkhd;
            Trak trak;
            Edts edts;
            Elst elst;
            Mdia mdia;
            Mdhd mdhd;
            Hdlr hdlr;
            Minf minf;
            Vmhd vmhd;
            Smhd smhd;
            Gmhd gmhd;
            Gmin gmin;
            Tmcd tmcd;
            Tcmi tcmi;
            Dinf dinf;
            Dref dref;
            Stbl stbl;
            Alis alis = null;

            trak = new Trak();

            numTraks++;
            tkhd = new Tkhd();
            tkhd.trackId = numTraks;
            tkhd.SetCreationTime(t.creationTime);
            tkhd.SetModificationTime(t.modificationTime);


            trak.AddAtom(tkhd);
			
			//fixing Premiere edit list display in metadata panel.
            trak.AddAtom(t.CreateTapt());
            // see "Creating a Track Aperture Modes Enabled Box"

            elst = new Elst();
            edts = new Edts();

            edts.AddAtom(elst);
            trak.AddAtom(edts);

            stbl = t.CreateStbl();

            // Media duration is the stbl frame span in shifted units; frames 10 to 110 with
            // timeShift 100 give 10000.
            uint playableDuration = (stbl.LastFrameInTrak - stbl.FirstFrameInTrak) * t.timeShift;


            
            mdia = new Mdia();

            mdhd = new Mdhd();
            mdhd.SetDuration(playableDuration);
            mdhd.SetTimeScale(t.timeScale);
            mdhd.SetCreationTime(t.creationTime);
            mdhd.SetModificationTime(t.modificationTime);

            mdia.AddAtom(mdhd);

            hdlr = new Hdlr(HdlrType.Mdia);
            hdlr.SetType(t.trackType);
            mdia.AddAtom(hdlr);

            minf = new Minf();

            tkhd.SetDuration(t.GetDurationShifted());

            // The edit spans the shifted track duration, starts at the first playable frame, and
            // plays at rate 0x00010000, which is 1.0 in 16.16 fixed point.
            elst.AddValues(t.GetDurationShifted(), stbl.FirstPlayableFrameInTrakShifted, 0x00010000);

            if (t.trackType == TrackType.VideoTrack) //this is video atom
            {

                // dvh6 and fourCCs starting with ai get specific handler component flags here; the
                // minf handler below uses a different pair for the same codecs.
                if    (t.fourCC == "dvh6")
                {
                    hdlr.SetComponentFlags(0x10000000);
                    hdlr.SetComponentFlagsMask(0x101a8);
                }
               else if (t.fourCC.StartsWith("ai"  ))
                {
                    hdlr.SetComponentFlags(0x10000000);
                    hdlr.SetComponentFlagsMask(0x101c5);
                }

                // These fourCCs force a fixed frame size; every other codec takes width and height
                // from the track description.
                switch (t.fourCC)
                {
                    case "dvh6":
                    tkhd.SetWidthHeight(1920, 1080);
                    break;

                    case "dvh5":
                    tkhd.SetWidthHeight(1920, 1080);
                    break;

                    case "dvhp":
                    case "dvhq":
                    tkhd.SetWidthHeight(1280, 720);
                    break;

                    default:
                    tkhd.SetWidthHeight(t.width, t.height);
                    break;

                }

                vmhd = new Vmhd();
                minf.AddAtom(vmhd);

                // Streamed movies and tracks with their own mdat get an empty alias; reference
                // tracks get one built from the track name and the movie name.
                if( !t.makeRef || t.separateMdat )
                  alis = new Alis();
                else
                  alis = new Alis(t.trackName, movieName);
            }
            else if (t.trackType == TrackType.AudioTrack)
            {
                // Audio duration is rescaled by 48000 / frameRate, replacing the mdhd duration set
                // above; multiplying as ulong first avoids 32-bit overflow. A shifted duration of
                // 10000 at frameRate 2500 gives 10000 * 48000 / 2500 = 192000.
                uint scaledDuration = (uint)(t.GetDurationShifted() * 48000UL / t.frameRate);
                mdhd.SetDuration(scaledDuration);

                tkhd.SetVolume(1);

                smhd = new Smhd();
                minf.AddAtom(smhd);

                if( !t.makeRef || t.separateMdat )
                  alis = new Alis();
                else
                  alis = new Alis(t.trackName, movieName);
            }
            else if (t.trackType == TrackType.TimecodeTrack)
            {
                // A timecode track has to be a TimecodeTrackDescription; otherwise this cast
                // throws and BuildMovie rewraps the error as QtErrorException.
                TimecodeTrackDescription timecodeTrackDescription = (TimecodeTrackDescription) t;
                tkhd.SetWidthHeight(t.width, 20);

                gmhd = new Gmhd();
                gmin = new Gmin();
                gmhd.AddAtom(gmin);

                tmcd = new Tmcd();
                tcmi = new Tcmi();
                tmcd.AddAtom(tcmi);
                gmhd.AddAtom(tmcd);

                minf.AddAtom(gmhd);

                GvTimecode timecodeValue = timecodeTrackDescription.GetTimecodeValue();
                timecodeValue.SetFrameRate(timecodeTrackDescription.frameRate);


                // The timecode sample goes into the header-side mdat, and the stbl's co64 atom,
                // read through the Stco type, is queued so BuildMovie can patch its offset once
                // the header size is known.
                uint qtTimecodeValue = timecodeValue.GetQtTimecodeValue();

                mdatForChunkOffsets.AddData(qtTimecodeValue);
                Stco stco = (Stco)(stbl.GetAtomByName("co64"));
                mdatForChunkOffsets.AddToFixUpList(stco);

                if ( !t.makeRef || t.separateMdat )
                  alis = new Alis();
                else
                  alis = new Alis(t.trackName, movieName);
            }

            // This second handler belongs to minf, one level below it, with type Unknown.
            hdlr = new Hdlr(HdlrType.Minf);
            hdlr.baseLevel = minf.baseLevel + 1;
            hdlr.SetType(TrackType.Unknown);

            if (t.fourCC == "dvh6")
            {
                hdlr.SetComponentFlags(0x10000001);
                hdlr.SetComponentFlagsMask(0x101c0);
            }
            else if (t.fourCC.StartsWith("ai"))
            {
                hdlr.SetComponentFlags(0x10000001);
                hdlr.SetComponentFlagsMask(0x101dc);
            }

            minf.AddAtom(hdlr);

            mdia.AddAtom(minf);

            dinf = new Dinf();
            dref = new Dref();

            dref.AddAtom(alis);

            dinf.AddAtom(dref);
            minf.AddAtom(dinf);

            minf.AddAtom(stbl);
            trak.AddAtom(mdia);
            moov.AddAtom(trak);

            TkhdFinalize(tkhd);

        }

        /// <summary>
        /// Stores the running trak count in mvhd after each trak, so it equals the number of tracks
        /// after the last one; throws if moov has no mvhd.
        /// </summary>
        private void TkhdFinalize(Tkhd tkhd)
        {
            Mvhd mvhd = (Mvhd)(moov.GetAtomByName("mvhd"));

            if (mvhd == null)
            {
                throw new QtErrorException("Corrupt QT movie, no mvhd atom found");
            }

            mvhd.SetTrackCount(numTraks);
        }

    }
}
