/*
 * Holds the version, flags, times, time scale, duration and track ID used by header atoms. Its
 * helpers write the time block and the display matrix into the shared buffer. Times are stored as
 * whole seconds counted from the epoch string in TimeFromDateTime.
 */
using System;

namespace IxmeZo.Seltaro.QtCreator
{
    public class HdAtom : BaseAtom
    {
        public UInt32 version = 0;
        public UInt32 flags = 0;
        public UInt32 creationTime = 0xc0000000;
        public UInt32 modificationTime = 0xc0000009;
        public UInt32 timeScale;
        public UInt32 duration;
        public UInt32 trackId; // TrackCount if mvhd, Track ID if tkhd, not in mtdhd

        public override long DoOutputBasicFixedPart(long location)
        {
            return 1;
        }

        /// <summary>
        /// Counts seconds from the epoch to t; the cast drops the fractional part.
        /// </summary>
        private UInt32 TimeFromDateTime(DateTime t)
        {
            const String epochString = "1904-01-01";
            DateTime epoch = Convert.ToDateTime(epochString);
            TimeSpan span = t.Subtract(epoch);
            return (UInt32)span.TotalSeconds;
        }

        public void SetCreationTime(DateTime t)
        {
            creationTime = TimeFromDateTime(t);
        }

        public void SetModificationTime(DateTime t)
        {
            modificationTime = TimeFromDateTime(t);
        }

        public void SetTimeScale(UInt32 v1)
        {
            timeScale = v1;
        }

        public UInt32 GetDuration()
        {
            return duration;
        }

        public void SetDuration(UInt32 v1)
        {
            duration = v1;
        }

        public void SetTrackCount(UInt32 v1)
        {
            trackId = v1;
        }

        /// <summary>
        /// Writes 12 bytes: one version byte, three flag bytes, then the creation and modification
        /// times as 4-byte values.
        /// </summary>
        protected void OutputTimes(long location)
        {
            OutputOne(location, version);
            OutputThree(location + 1, flags);
            OutputLong(location + 4, creationTime);
            OutputLong(location + 8, modificationTime);
        }

        /// <summary>
        /// Writes only the three diagonal entries, 16 bytes apart; the other entries keep whatever
        /// the buffer already holds.
        /// </summary>
        protected void OutputMatrix(long location)
        {
            OutputLong(location, 0x00010000);
            OutputLong(location + 16, 0x00010000);
            OutputLong(location + 32, 0x40000000);
        }
    }
}
