/*
 * Lists the XPath expressions through which XmlToQt reads a clip, grouped by the node each one is
 * selected from: the root, a source clip, the movie, a track, its media segment or its timecode
 * segment. Every path uses the ns prefix, so the reader must bind it before selecting. The movie
 * and segment names share the path ns:Name, told apart only by the node they are selected from.
 * The two styles differ in where the root paths start, and V2 reads the track and file types from
 * xsi:type attributes rather than child elements.
 */
namespace IxmeZo.Seltaro.QtCreator
{
    // The XPath keys through which XmlToQt reads a clip: one element per key, under the node it is selected from.
    public abstract class XmlStyle
    {
        // From the document root
        public string SourceClipKey;
        /// <summary>
        /// The root keys have no default, so each style sets both of them in its constructor.
        /// </summary>
        public string MovieKey;

        // From a source clip
        public string SourceAssetIdKey = "ns:AssetId";
        public string SourcePathKey = "ns:Path";

        // From the movie
        public string MovieNameKey = "ns:Name";
        public string MovieGroupNameKey = "ns:GroupName";
        public string MovieDatasetNameKey = "ns:DatasetName";
        public string MovieMarkInKey = "ns:MarkIn";
        public string MovieMarkOutKey = "ns:MarkOut";
        public string MovieMinMarkInKey = "ns:MinMarkIn";
        public string MovieMaxMarkOutKey = "ns:MaxMarkOut";
        public string MovieCreatedKey = "ns:Created";
        public string MovieModifiedKey = "ns:Modified";
        public string MovieVideoFormatKey = "ns:VideoFormat";
        public string MovieFirstTimecodeKey = "ns:FirstTimecode";
        public string MovieConstructionKey = "ns:Construction";
        public string TrackKey = "ns:Track";

        // From a track
        public string TrackTypeKey = "ns:Type";
        /// <summary>
        /// The segment selected here is the node that all the media segment keys below are read
        /// from.
        /// </summary>
        public string MediaSegmentKey = "ns:MediaSegment";
        /// <summary>
        /// The segment selected here is the node TimecodeDropFrameKey is read from.
        /// </summary>
        public string MediaTimecodeSegmentKey = "ns:MediaTimecodeSegment";

        // From the track's media segment
        public string TrackNameKey = "ns:Name";
        public string TrackMasterIdKey = "ns:MasterId";
        public string TrackIndexKey = "ns:TrackIndex";
        public string TrackMediaInKey = "ns:MediaIn";
        public string TrackMediaOutKey = "ns:MediaOut";
        public string TrackMinMediaInKey = "ns:MinMediaIn";
        public string TrackMaxMediaOutKey = "ns:MaxMediaOut";
        public string TrackFileTypeKey = "ns:FileType";
        public string TrackFormatKey = "ns:Format";
        public string TrackDvCompressionTypeKey = "ns:DvCompressionType";
        public string TrackAspectKey = "ns:Aspect";
        public string TrackMpegCompressionTypeKey = "ns:MpegCompressionType";
        public string TrackMpegChromaKey = "ns:MpegChroma";
        public string TrackMpegGOPEndKey = "ns:MpegGOPEnd";
        public string TrackMpegPixTypeKey = "ns:MpegPixType";
        public string TrackMpegIPixPerGopKey = "ns:MpegIPixPerGop";
        public string TrackMpegPPixPerIPixKey = "ns:MpegPPixPerIPix";
        public string TrackMpegBPixPerIPPixKey = "ns:MpegBPixPerIPPix";
        public string TrackSampleSizeKey = "ns:SampleSize";
        public string AudioTypeKey = "ns:AudioType";
        public string VideoCompressionTypeKey = "ns:VideoCompressionType";

        // From the track's timecode segment
        public string TimecodeDropFrameKey = "ns:DropFrame";
    }

    // <XML xmlns="PdrDB__1.0"><Data> ... </Data></XML>
    public class XmlStyleV1 : XmlStyle
    {
        public XmlStyleV1()
        {
            // V1 paths start at the XML root element and go through its Data child.
            SourceClipKey = "/ns:XML/ns:Data/ns:SourceClip";
            MovieKey = "/ns:XML/ns:Data/ns:Movie";
        }
    }

    // <Asset> in no namespace, track and segment types as xsi:type attributes
    public class XmlStyleV2 : XmlStyle
    {
        public XmlStyleV2()
        {
            // V2 paths start at the Asset root element.
            SourceClipKey = "/ns:Asset/ns:SourceClip";
            MovieKey = "/ns:Asset/ns:Movie";
            // The track type and the file type come from the same xsi:type attribute, read from
            // the track and from its media segment respectively. The xsi prefix also has to be
            // bound.
            TrackTypeKey = "@xsi:type";
            TrackFileTypeKey = "@xsi:type";
        }
    }
}
