/*
 * A video track description that always reports constant bit rate, whatever its index holds.
 */
namespace IxmeZo.Seltaro.QtCreator
{
    public class VideoTrackDescriptionFixedSize : VideoTrackDescription
    {
        public VideoTrackDescriptionFixedSize(string name , string indexFile, bool inProgress)
            : base(name, indexFile, inProgress)
        {
            this.constantBitRate = true;
        }
    }
}
