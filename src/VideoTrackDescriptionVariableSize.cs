/*
 * A video track description whose constant-bit-rate flag is read from idxReader after the base
 * constructor has run.
 */
namespace IxmeZo.Seltaro.QtCreator
{
    public class VideoTrackDescriptionVariableSize : VideoTrackDescription
    {
        public VideoTrackDescriptionVariableSize(string name, string indexFile, bool inProgress)
            : base(name, indexFile, inProgress)
        {
            this.constantBitRate = idxReader.IsConstantBitRate;
        }
    }
}
