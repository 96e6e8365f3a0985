/*
 * Holds movie-wide settings and the ordered list of track descriptions for a QuickTime movie.
 * AddTrack copies frame rate, time units, format, progress, margin and reference flags into each
 * track as it is added. Mark in and out are converted to fields and frames by interlace mode, with
 * the margin trimmed from the out point while recording, and durations are scaled by timeShift.
 */
using System;
using System.Collections.Generic;

namespace IxmeZo.Seltaro.QtCreator
{
    //this is a class to hold the defining characteristics of the video
    // for a QT movie track.
    // Presently this is shared between audio and video.

    public class SegmentDescription
    {
        public string trackName;
        public uint mediaIn;
        public uint mediaOut;
        public uint elstLength;
        public int finalChunkSize;
    }

    public class MovieDescription
    {
        public string movieName;
        private VideoType formatType;
        private const uint EXTENDED_MOVIE_SECONDS = 0;
        public uint markIn;
        public uint markOut;
        /// <summary>
        /// Time units per frame; durations are multiplied by it, and SetTimeUnits keeps frameRate
        /// proportional to it.
        /// </summary>
        public uint timeShift = 100;
        public uint frameRate;
        public List<TrackDescription> trackList;
        public DateTime creationTime;
        public DateTime modificationTime;
        public uint marginFrames;
        public bool inProgress = true;
        public bool makeRef = true;
        public bool needIods = false;
        
        public MovieDescription(String name)
        {
            movieName = name;
            trackList = new List<TrackDescription>();
        }

        /// <summary>
        /// Values are copied at add time, so changes made to the movie afterwards do not reach
        /// tracks already in the list.
        /// </summary>
        public void AddTrack(TrackDescription t)
        {
            trackList.Add(t);
            t.frameRate = this.frameRate;
            t.timeShift = this.timeShift;
            t.formatType = this.formatType;
            t.inProgress = this.inProgress;
            t.marginFrames = this.marginFrames;
            t.makeRef = this.makeRef;
            t.MakeFourCC();
        }

        public void PostProcess()
        {
        }



        public void CloseFiles()
        {
            foreach (TrackDescription t in trackList)
                t.CloseFile();
        }



        /// <summary>
        /// Chooses one fields-per-frame value for all non-video tracks: the first video track's
        /// value whatever it is, else the first audio track reporting 1 or 2. Any other result
        /// throws, so a first video track reporting 3 fails even if an audio track reports 2; video
        /// tracks keep their own values.
        /// </summary>
        public void FinalPostProcess()
        {
            uint fpf = 0;
          
            //use the fields per frame value from the first video track
            // or use the fields per frame of the first audio track IF it is 1 or 2
            // But it has to be 1 or 2 no matter what.

            bool gotOne = false;


            foreach (TrackDescription t in this.trackList)
            {
                if (t is VideoTrackDescription)
                {
                    fpf = t.GetFieldsPerFrame();
                    gotOne = true;
                    break;
                }
            }
            if (!gotOne)
            {
                foreach (TrackDescription t in this.trackList)
                {
                    if (t is AudioTrackDescription)
                    {
                        uint afpf = t.GetFieldsPerFrame();
                        if (afpf > 0 && afpf < 3)

                        {
                            fpf = afpf;
                            break;
                        }
                    }
                }
            }



            if (fpf < 1 || fpf > 2)
            {
                throw new QtErrorException("Bad fields per frame value");
            }

            foreach (TrackDescription t in this.trackList)
            {
                if (t is VideoTrackDescription)
                {
                    //LEAVE VIDEO AS IS
                }
                else
                {
                  
                  t.SetFieldsPerFrame(fpf);
                }
            }
        }














        public void SetInProgress(bool v)
        {
            inProgress = v;
        }

        public void MakeReference()
        {
            makeRef = true;
        }

        public void MakeStream()
        {
            makeRef = false;
        }



        public void SetMarginMovieFrames(uint v)
        {
            marginFrames = v;
        }

        public void SetTimeScale(uint v1)
        {
            frameRate = v1;
        }

        public void SetMarkIn(uint v1)
        {
            markIn = v1;
        }

        public void SetMarkOut(uint v1)
        {
            markOut = v1;
        }


        /// <summary>
        /// Interlaced marks count fields; other formats count frames and are doubled. Progressive
        /// mark in 50 gives 100 fields and 50 frames; interlaced 51 gives 25 frames, because the
        /// division truncates.
        /// </summary>
        public uint GetMarkInFields()
        {
            if (IsInterlaced())
            {
                return markIn;
            }
            else
            {
                return (markIn * 2);
            }
        }

        public uint GetMarkInFrames()
        {
            return GetMarkInFields() / 2;
        }

        public uint GetMarkOutFields()
        {
            uint outF = (IsInterlaced() ? markOut : markOut * 2);
            // While recording, the margin is cut from the out point and clamped at zero:
            // progressive mark out 300 with margin 10 gives 600 - 20 = 580 fields, 290 frames.
            if (inProgress)
            {
                if (outF < marginFrames * 2)
                    return 0;

                outF -= marginFrames * 2;
            }


            return outF;
        }

        public uint GetMarkOutFrames()
        {
            return GetMarkOutFields() / 2;
        }

        /// <summary>
        /// A reversed range yields 0 instead of wrapping around as an unsigned value.
        /// </summary>
        public uint GetDuration()
        {
            if (GetMarkOutFrames() < GetMarkInFrames())
                return 0;

            return GetMarkOutFrames() - GetMarkInFrames();
        }

        public uint GetDurationShifted()
        {
            return TimeScaleShiftedValue(GetDuration());
        }

        private uint TimeScaleShiftedValue(uint v)
        {
            return v * timeShift;
        }



        /// <summary>
        /// Resets timeShift to 100 and replaces frameRate, so SetTimeUnits has to come after this
        /// to take effect.
        /// </summary>
        public void SetMovieFormat(bool ntsc, bool progressive, uint movieFrameRate)
        {
            if (ntsc)
            {
                if (progressive)
                    SetNTSCProgressive();
                else
                    SetNTSC();
            }
            else
            {
                if (progressive)
                    SetPALProgressive();
                else
                    SetPAL();
            }

            timeShift = 100;
            frameRate = movieFrameRate;
        }

        private void SetNTSC()
        {
            formatType = VideoType.NTSC;
        }

        private void SetPAL()
        {
            formatType = VideoType.PAL;
        }

        private void SetNTSCProgressive()
        {
            formatType = VideoType.NTSCProgressive;
        }

        private void SetPALProgressive()
        {
            formatType = VideoType.PALProgressive;
        }

        public bool IsProgressive()
        {
            return ((formatType == VideoType.NTSCProgressive ||
                formatType == VideoType.PALProgressive) ? true : false);
        }

        /// <summary>
        /// An unknown format is neither interlaced nor progressive, so marks are then doubled as
        /// frames.
        /// </summary>
        public bool IsInterlaced()
        {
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

        public void SetTimeUnits(uint v1)
        {
            // Zero is ignored. frameRate 2500 at timeShift 100 becomes 2500 * 1000 / 100 = 25000
            // when the units change to 1000.
            if (v1 == 0)
                return;

            // scale the frame rate from the old time units (timeShift) to the new ones, multiplying first
            // so that a fractional rate keeps its fraction
            frameRate = (uint)((ulong)frameRate * v1 / this.timeShift);
            //now add the new time space
            timeShift = v1;
        }

        public uint GetTimeUnits()
        {
            return timeShift;
        }

        public void SetCreationTime(DateTime t)
        {
            creationTime = t;
        }

        public void SetModificationTime(DateTime t)
        {
            modificationTime = t;
        }

    }

}
