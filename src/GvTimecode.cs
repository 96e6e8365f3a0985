namespace IxmeZo.Seltaro.QtCreator
{
    // A timecode packed one byte each from the top: hours, minutes, seconds, frames; 0x20000000 marks drop frame.
    public class GvTimecode
    {
        private const uint DROPFRAME = 0x20000000;
        private uint value;
        private bool progressive = false;
        private uint frameRate = 0; // hundredths of a frame per second

        public GvTimecode(uint value)
        {
            this.value = value;
        }

        public void SetProgressive(bool v)
        {
            progressive = v;
        }

        public void SetFrameRate(uint v)
        {
            frameRate = v;
        }

        // The frame number of this timecode since 00:00:00:00
        public uint GetQtTimecodeValue()
        {
            uint fps = (frameRate + 50) / 100;
            uint hours = (value & ~DROPFRAME) >> 24;
            uint minutes = (value >> 16) & 0xFF;
            uint seconds = (value >> 8) & 0xFF;
            uint frames = value & 0xFF;
            uint totalMinutes = hours * 60 + minutes;
            uint dropped = 0;

            if ((value & DROPFRAME) != 0)
            {
                dropped = 2 * (totalMinutes - totalMinutes / 10);
            }
            if (progressive && fps > 30)
            {
                // The frames byte counts frame pairs
                frames *= 2;
                dropped *= 2;
            }
            return (totalMinutes * 60 + seconds) * fps + frames - dropped;
        }
    }
}
