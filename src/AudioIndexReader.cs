using System;

namespace IxmeZo.Seltaro.QtCreator
{
    public class AudioIndexReader : IndexReader
    {
        public AudioIndexReader(String fileName, Boolean inProgress)
            : base(fileName, inProgress)
        {
        }

        // Offset of the first field's sample within its 32768-sample block
        public UInt32 FirstSampleInBlock
        {
            get { return FirstSampleOffset(FirstField); }
        }
    }
}
