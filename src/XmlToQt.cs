/*
 * Turns an XML description of a clip into a MOV movie file. Each public entry point either sets
 * the movieStyle field or leaves it as it was, then hands the parsed document to
 * CreateQTMovieFromXMLhelper. That helper picks a key set (XmlStyle) from the root element and
 * reads movie-level timing, format and construction state into a MovieDescription. It then adds
 * one TrackDescription per usable track segment and passes the result to MakeMovie1 for output.
 * The movieStyle, _nsmgr and xmlStyle fields are set during one call and read by the private
 * helpers in that call, and movieStyle persists into later calls on the same object.
 */
using System;
using System.Xml;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Win32;

namespace IxmeZo.Seltaro.QtCreator
{
	[Guid("83B415EA-FEAC-4b9a-AA9B-C819791C3036")]
	[ClassInterface(ClassInterfaceType.None)]
	public class XmlToQt : IXmlToQt
	{
		#region Data
		/// <summary>
		/// Backing field for Instance; it stays null until that property is first read.
		/// </summary>
		static XmlToQt instance;
        /// <summary>
        /// Static, so every XmlToQt object shares it. It starts as false, and the finally block in
        /// CreateQTMovieFromXMLhelper deletes the target .mov only when it is true and a
        /// QtBadReturnException, QtErrorException or QtUnsupportedException was caught.
        /// </summary>
        static bool bDeleteMovOnFailure;
        /// <summary>
        /// Set by the style-specific entry points and read by BuildTrackName, IsPathGood,
        /// MakeMovName and the asset-id check in the track loop. Nothing resets it after a call, so
        /// the plain CreateQtMovieFromXml entry points reuse whatever style the previous call on
        /// this object left, or UnknownStyle on a fresh object.
        /// </summary>
        MovieStyle movieStyle = MovieStyle.UnknownStyle;
        /// <summary>
        /// Seconds of extra margin, later converted to frames for the movie description. The helper
        /// starts from this value and adds it once more for clips still under non-codec
        /// construction, which gives 20 or 40 seconds.
        /// </summary>
        const uint MARGIN_MOVIE_SECONDS = 20;
        XmlNamespaceManager _nsmgr;             // For easy use for Xml NameSpaces
        /// <summary>
        /// Key set returned by XmlStyleCreate.GetStyle for the current document. Every SelectNodes
        /// path below comes from it, so it must be assigned before BuildTrackName runs.
        /// </summary>
        XmlStyle xmlStyle;
		#endregion

		#region Construction & Destruction
		public XmlToQt()
			: base()
		{
		}

		/// <summary>
		/// Creates one shared XmlToQt on first access and returns that same object afterwards. The
		/// object carries per-call fields, so callers sharing it also share movieStyle between
		/// calls.
		/// </summary>
		public static XmlToQt Instance
		{
			get
			{
				if(instance == null)
					instance = new XmlToQt();
				return instance;
			}
		}
		#endregion

        #region IXmlToQt Members
        /// <summary>
        /// Parses the XML text into an XmlDocument and runs the normal conversion. LoadXml sits
        /// outside the helper's try block, so malformed XML raises XmlException straight to the
        /// caller; it is not logged or swallowed.
        /// </summary>
        public void CreateQtMovieFromXmlString(String folderName, String xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            CreateQtMovieFromXml(folderName, doc);
        }

        /// <summary>
        /// This wrapper and the five below only set movieStyle before delegating. The style then
        /// decides how track names become file paths, whether the dataset/group check applies and
        /// how the .mov path is formed.
        /// </summary>
        public void AuroraCreateQtMovieFromXmlString(String folderName, String xml)
        {
            movieStyle = MovieStyle.AuroraStyle;
            CreateQtMovieFromXmlString(folderName, xml);
        }

        public void K2CreateQtMovieFromXmlString(String folderName, String xml)
        {
            movieStyle = MovieStyle.K2Style;
            CreateQtMovieFromXmlString(folderName, xml);
        }

        public void SummitCreateQtMovieFromXmlString(String folderName, String xml)
        {
            movieStyle = MovieStyle.SummitStyle;
            CreateQtMovieFromXmlString(folderName, xml);
        }

        public void AuroraCreateQtMovieFromXml(String folderName, XmlDocument xmlDoc)
        {
            movieStyle = MovieStyle.AuroraStyle;
            CreateQtMovieFromXml(folderName, xmlDoc);
        }

        public void K2CreateQtMovieFromXml(String folderName, XmlDocument xmlDoc)
        {
            movieStyle = MovieStyle.K2Style;
            CreateQtMovieFromXml(folderName, xmlDoc);
        }

        public void SummitCreateQtMovieFromXml(String folderName, XmlDocument xmlDoc)
        {
            movieStyle = MovieStyle.SummitStyle;
            CreateQtMovieFromXml(folderName, xmlDoc);
        }

        /// <summary>
        /// Logs a marker message and does nothing else; no movie is created.
        /// </summary>
        public void FakeQt()
        {
            LogAccess.LogMsg("FakeQt called");
            return;
        }

		/// <summary>
		/// Forwards the flag to the static VideoTrackDescription.AbortIndexFileCreation, so it
		/// reaches every video track description in the process, not just this object.
		/// </summary>
		public static void AbortQtInProgress(bool abort)
		{
			VideoTrackDescription.AbortIndexFileCreation = abort;
		}
        #endregion

        #region Private Helper Routines

        /// <summary>
        /// Find out if the track name, as specified in the XML, has an asset ID at the begining.
        /// If so, it needs the sub-path prefix.
        /// </summary>
        bool IsAssetIdPresent(String track)
        {
            // Either separator counts. A name such as "clips\a.dv" is therefore treated as having
            // an asset id, even though BuildTrackName splits only on '/' and rejects it with the
            // "less than two items" error.
            if (track.Contains("/") || track.Contains("\\"))
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Maps an "assetId/fileName" track name to a full path by finding the source clip whose
        /// asset id matches the part before the slash. For example, "A7/clip.mxf" with a source
        /// clip whose asset id text is "A7" and whose path is "D:\src" yields "D:\src\clip.mxf".
        /// AuroraStyle bypasses the lookup and returns the name unchanged. Every other failure
        /// raises QtErrorException, which the helper catches and records as a bad return.
        /// </summary>
        String BuildTrackName(XmlNodeList assetIdList, String track)
        {
            String[] items = null;
            char[] splitter = {'/'};

            if (movieStyle == MovieStyle.AuroraStyle)
            {
                // Aurora style is ok to use filenames that have slashes in them.
                return track;
            }

            // Without any separator there is no asset id to look up, so the name cannot be
            // resolved.
            if (!IsAssetIdPresent(track))
            {
                throw new QtErrorException("XML Media name is bad, no slash.");
            }

            // Splitting on '/' must give exactly two parts, the asset id and the file name.
            // "a/b/c" gives three parts and is rejected; a name whose only separator is a
            // backslash gives one part.
            items = track.Split(splitter);
            if (items.Length > 2)
            {
                throw new QtErrorException("XML Media name has more than two items");
            }
            else if (items.Length < 2)
            {
                throw new QtErrorException("XML Media name has less than two items");
            }

            // Linear search in which the first source clip whose first asset-id node text equals
            // items[0] wins, so duplicate ids resolve to the earliest clip in document order.
            for (int i = 0; i < assetIdList.Count; i++)
			{
                XmlNodeList sourceAssetId = assetIdList[i].SelectNodes(xmlStyle.SourceAssetIdKey, _nsmgr);
                XmlNodeList sourcePath = assetIdList[i].SelectNodes(xmlStyle.SourcePathKey, _nsmgr);
                if (sourceAssetId[0].InnerText == items[0])
				{
					// Only the first path node of the matching clip is used. It is joined to the
					// file name with a backslash, whatever separator the XML name used.
					return sourcePath[0].InnerText + "\\" + items[1];
				}
			}
            // Reached when no clip matches, which includes an empty assetIdList.
            throw new QtErrorException("XML Media AssetId is not found");
        }
		#endregion

		#region XML Parsing
        
        /// <summary>
        /// Public entry for an already-parsed document. It goes through the reference-movie route,
        /// so the result is a reference MOV and not a stream.
        /// </summary>
        public void CreateQtMovieFromXml(String folderName, XmlDocument xmlDoc)
        {
            CreateQTMovieFromXMLRef(folderName, xmlDoc);
        }

        /// <summary>
        /// Passes makeRefMovie = true, which makes the helper call MovieDescription.MakeReference.
        /// </summary>
        private void CreateQTMovieFromXMLRef(String folderName, XmlDocument xmlDoc)
        {
            CreateQTMovieFromXMLhelper(folderName, xmlDoc, true);
        }

        private void CreateQTMovieFromXMLStrm(String folderName, XmlDocument xmlDoc)
        {
        }

		/// <summary>
		/// Does the whole conversion in three stages: read the movie-level data, build a
		/// TrackDescription for each usable track, then post-process and write the movie with
		/// MakeMovie1. Control leaves through exceptions. QtBadReturnException and QtErrorException
		/// are swallowed but mark the run as bad; QtUnsupportedException is logged and rethrown;
		/// any other exception is traced and swallowed. The finally block closes any files the
		/// description opened and, if deletion is enabled, removes the target .mov after a bad run.
		/// </summary>
		private void CreateQTMovieFromXMLhelper(String folderName, XmlDocument xmlDoc, bool makeRefMovie)
		{
            MovieDescription movieDescription = null;
            XmlElement ndRoot = null;
        	string movName = null;
            // Set only in the QtBadReturnException, QtErrorException and QtUnsupportedException
            // handlers. The finally block uses it to decide whether to delete the .mov.
            bool bBadReturn = false;
            // True only when the clip is still growing and the registry switch read by
            // UseFakeDurationForGrowingFiles is on. It drives the extra audio out-point, the
            // fake-duration scan and the in-progress argument passed to each track description.
            bool inProgress = false;
            // Set when a growing clip has a track whose compression type is "AVCI50", "AVCI100" or
            // "DVCPROHD". It lengthens the movie mark-out and every track's media out by FakeDur.
            bool addFakeDuration = false;

            try
            {
                // A fresh namespace manager is made for each call and bound to this document's
                // name table. The field shares it with BuildTrackName and with every SelectNodes
                // call below.
                _nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                ndRoot = xmlDoc.DocumentElement;
                // The style object supplies every XPath key below; with no style there is nothing
                // to look up, so the run ends as a bad return.
                if ((xmlStyle = XmlStyleCreate.GetStyle(ndRoot, _nsmgr))== null)
                {
                    LogAccess.LogMsg("Bad XML style for " + folderName);
                    throw new QtBadReturnException();
                }
                // Source clip entries used for asset-id lookup. clipList stays null when there are
                // none, and the track loop checks for that before calling BuildTrackName outside
                // AuroraStyle.
                XmlNodeList assetIdList = ndRoot.SelectNodes(xmlStyle.SourceClipKey, _nsmgr);
                XmlNodeList clipList = null;
                if (assetIdList.Count > 0)
                {
                    clipList = assetIdList;
                }
                // Only the first movie node is read; any further ones are ignored.
                XmlNodeList ndMovie = ndRoot.SelectNodes(xmlStyle.MovieKey, _nsmgr);
                if (ndMovie.Count == 0)
                {
                    LogAccess.LogMsg("No MOVIE entry found in XML: {0}", folderName);
                    throw new QtBadReturnException();
                }

                // When the XML gives no movie name, one is derived from folderName:
                // "D:\in\clip01.xml" gives "clip01". The name is used only in log messages.
                XmlNodeList ndTemp = ndMovie[0].SelectNodes(xmlStyle.MovieNameKey, _nsmgr);
                String movieName;
                if (ndTemp.Count == 0)
                {
                    movieName = GetMovieName(folderName);
                }
                else
                {
                    movieName = ndTemp[0].InnerText;
                }
                // These movie-level fields are queried up front and checked for Count before use.
                // The mark in, mark out and video format are the ones required further down.
                XmlNodeList groupName = ndMovie[0].SelectNodes(xmlStyle.MovieGroupNameKey, _nsmgr);
                XmlNodeList dataSet = ndMovie[0].SelectNodes(xmlStyle.MovieDatasetNameKey, _nsmgr);
                XmlNodeList ndMarkIn = ndMovie[0].SelectNodes(xmlStyle.MovieMarkInKey, _nsmgr);
                XmlNodeList ndMarkOut = ndMovie[0].SelectNodes(xmlStyle.MovieMarkOutKey, _nsmgr);
                XmlNodeList ndMinMarkIn = ndMovie[0].SelectNodes(xmlStyle.MovieMinMarkInKey, _nsmgr);
                XmlNodeList ndMaxMarkOut = ndMovie[0].SelectNodes(xmlStyle.MovieMaxMarkOutKey, _nsmgr);
                XmlNodeList ndCreateTime = ndMovie[0].SelectNodes(xmlStyle.MovieCreatedKey, _nsmgr);
                XmlNodeList ndDateTime = ndMovie[0].SelectNodes(xmlStyle.MovieModifiedKey, _nsmgr);
                XmlNodeList ndMovieFormat = ndMovie[0].SelectNodes(xmlStyle.MovieVideoFormatKey, _nsmgr);
                XmlNodeList ndMovieTimecode = ndMovie[0].SelectNodes(xmlStyle.MovieFirstTimecodeKey, _nsmgr);
                XmlNodeList ndMovieConstruction = ndMovie[0].SelectNodes(xmlStyle.MovieConstructionKey, _nsmgr);

                // IsPathGood requires both the dataset and group nodes for AuroraStyle and
                // UnknownStyle, accepts SummitStyle unconditionally and rejects any other style.
                if (!IsPathGood(dataSet, groupName))
                {
                    LogAccess.LogMsg("No name was specified in the movie Xml: {0}", folderName);
                    throw new QtBadReturnException();
                }

                bool ntscVideo = false;
                bool square = false;

                // The .mov path is fixed here so the finally block can delete it later. A null
                // name returns early without throwing; bBadReturn stays false, so nothing is
                // deleted.
                movName = MakeMovName(folderName);
                if (movName == null)
                {
                    LogAccess.Trace("Bad Movie Name for {0}", folderName);
                    return;
                }

                // Created before any track is parsed; from this point the finally block calls
                // CloseFiles on it.
                movieDescription = new MovieDescription(movName);
                // makeRefMovie picks the output kind; CreateQTMovieFromXMLRef passes true.
                if (makeRefMovie)
                {
                    movieDescription.MakeReference();
                }
                else
                {
                    movieDescription.MakeStream();
                }


                uint addMarginMovieSeconds = MARGIN_MOVIE_SECONDS;
                // Reads a registry switch on every call. The switch gates whether growing clips
                // get inProgress and fake duration, but SetInProgress below is called regardless
                // of it.
                bool useFakeDurationForGrowingFiles = UseFakeDurationForGrowingFiles();


                // Construction state works in three ways. "DoneConstruction" marks a finished
                // clip. Any other value except "CodecConstruction" marks a growing clip with a
                // doubled margin. A missing node or "CodecConstruction" marks a growing clip with
                // the single 20-second margin.
                if (ndMovieConstruction.Count > 0 && ndMovieConstruction[0].InnerText == "DoneConstruction")
                {
                    movieDescription.SetInProgress(false);
                }
                else if (ndMovieConstruction.Count > 0 && ndMovieConstruction[0].InnerText != "CodecConstruction")
                {
                    if (useFakeDurationForGrowingFiles)
                    {
                        inProgress = true;
                    }
                    movieDescription.SetInProgress(true);
                    // The margin becomes 20 + 20 = 40 seconds, which the multiply below turns into
                    // 1200 frames when ntscVideo is true, or 1000 when it is false.
                    addMarginMovieSeconds += MARGIN_MOVIE_SECONDS;
                }
                else
                {
                    if (useFakeDurationForGrowingFiles)
                    {
                        inProgress = true;
                    }
                    movieDescription.SetInProgress(true);
                }



                // Mark in and mark out are mandatory; without either there is no movie range to
                // describe.
                if (ndMarkIn.Count == 0 || ndMarkOut.Count == 0)
                {
                    throw new QtBadReturnException();
                }
                uint timeUnits = 0;
                // Convert.ToInt64 throws FormatException on non-numeric text. That exception is
                // outside the inner handlers and ends in the generic catch, which traces and
                // swallows it without setting bBadReturn.
                long movieMarkIn = System.Convert.ToInt64(ndMarkIn[0].InnerText);
                long movieMarkOut = System.Convert.ToInt64(ndMarkOut[0].InnerText);
                // When the matching nodes are absent, the minimum in defaults to the mark in and
                // the maximum out defaults to the mark out. Both are then clamped at zero.
                long movieMinIn = 0;
                if (ndMinMarkIn.Count > 0)
                {
                    movieMinIn = Convert.ToInt64(ndMinMarkIn[0].InnerText);
                }
                else
                {
                    movieMinIn = movieMarkIn;
                }
                long movieMaxOut = 0;
                if (ndMaxMarkOut.Count > 0)
                {
                    movieMaxOut = Convert.ToInt64(ndMaxMarkOut[0].InnerText);
                }
                else
                {
                    movieMaxOut = movieMarkOut;
                }

                if (movieMinIn < 0)
                {
                    movieMinIn = 0;
                }
                if (movieMaxOut < 0)
                {
                    movieMaxOut = 0;
                }

                // The marks are rebased so the range is relative to the minimum in. For example,
                // markIn 1000 and markOut 1600 with no MinMarkIn node give minIn 1000 and a range
                // of 0 to 600.
                movieMarkIn -= movieMinIn;
                movieMarkOut -= movieMinIn;

                // A video format node is required because it sets the time units and the ntscVideo
                // choice.
                if (ndMovieFormat.Count == 0)
                {
                    throw new QtBadReturnException();
                }

                // Mixed formats end as a bad return. 2160-line formats throw
                // QtUnsupportedException, which is logged and rethrown to the caller.
                if (ndMovieFormat[0].InnerText.Contains("FormatMixed"))
                {
                    throw new QtBadReturnException();
                }
                else
                {
                    if (ndMovieFormat[0].InnerText.Contains("Format2160"))
                    {
						throw new QtUnsupportedException(String.Format("MOV reference file generation for 4K clips are not supported. ({0})", movName));
                    }
                    // The tests run in order and the first Contains match wins, so text containing
                    // both "30" and "60" takes 2997. Text matching none of them leaves timeUnits
                    // at 0 and ntscVideo false.
                    if (ndMovieFormat[0].InnerText.Contains("Format525"))
                    {
                        timeUnits = 2997;
                        ntscVideo = true;
                    }
                    else if (ndMovieFormat[0].InnerText.Contains("Format625"))
                    {
                        timeUnits = 2500;
                        ntscVideo = false;
                    }
                    else if (ndMovieFormat[0].InnerText.Contains("29_97") || ndMovieFormat[0].InnerText.Contains("30"))
                    {
                        timeUnits = 2997;
                        ntscVideo = true;
                    }
                    else if (ndMovieFormat[0].InnerText.Contains("59_94") || ndMovieFormat[0].InnerText.Contains("60"))
                    {
                        // Only ntscVideo and timeUnits differ between these branches. ntscVideo
                        // later selects the per-second frame count for the margin and the FakeDur
                        // amount.
                        timeUnits = 5994;
                        ntscVideo = true;
                    }
                    else if (ndMovieFormat[0].InnerText.Contains("25"))
                    {
                        timeUnits = 2500;
                        ntscVideo = false;
                    }
                    else if (ndMovieFormat[0].InnerText.Contains("50"))
                    {
                        timeUnits = 5000;
                        ntscVideo = false;
                    }

                    // "1To1" anywhere in the text marks square pixels. The same flag later sets
                    // progressive mode on the timecode value.
                    if (ndMovieFormat[0].InnerText.Contains("1To1"))
                    {
                        square = true;
                    }
                    else
                    {
                        square = false;
                    }
                }
                movieDescription.SetMovieFormat(ntscVideo, square, timeUnits);
                // The margin is converted from seconds to frames at 30 or 25 per second. The
                // default 20 seconds gives 600 or 500 frames; the doubled 40 seconds gives 1200 or
                // 1000.
                movieDescription.SetMarginMovieFrames(addMarginMovieSeconds * (uint)(ntscVideo ? 30 : 25));
                // These are the rebased marks; if fake duration applies, they are set again below
                // with the extended out point.
                movieDescription.SetMarkIn((uint)movieMarkIn);
                movieDescription.SetMarkOut((uint)movieMarkOut);

                DateTime createDateTime;
                DateTime modifyDateTime;
                // Missing create or modify times fall back to one fixed literal timestamp, so both
                // always have a value for the movie and for every track.
                if (ndCreateTime.Count > 0)
                {
                    createDateTime = Convert.ToDateTime(ndCreateTime[0].InnerText);
                }
                else
                {
                    createDateTime = Convert.ToDateTime("1999-09-09T09:09:09");
                }
                if (ndDateTime.Count > 0)
                {
                    modifyDateTime = Convert.ToDateTime(ndDateTime[0].InnerText);
                }
                else
                {
                    modifyDateTime = Convert.ToDateTime("1999-09-09T09:09:09");
                }
                movieDescription.SetCreationTime(createDateTime);
                movieDescription.SetModificationTime(modifyDateTime);

                // Track nodes are read from the first movie node; a movie with no tracks is a bad
                // return.
                XmlNodeList trackList = ndMovie[0].SelectNodes(xmlStyle.TrackKey, _nsmgr);
                int nTracks = trackList.Count;
                if (nTracks == 0)
                {
                    LogAccess.LogMsg("No movie tracks: {0}", folderName);
                    throw new QtBadReturnException();
                }
                // This pre-scan over all tracks decides addFakeDuration before any track is built.
                // The extended mark-out must be known before each track's media out and default
                // max out are computed.
                if (inProgress && useFakeDurationForGrowingFiles)     //  Look to see if there is any video files.
                {
                    for (int i = 0; i < nTracks; i++)
                    {
                        XmlNodeList trackSegment = trackList[i].SelectNodes(xmlStyle.MediaSegmentKey, _nsmgr);
                        // A track with more than one media segment ends the run as a bad return;
                        // tracks with no segment are skipped.
                        if (trackSegment.Count > 1)
                        {
                            throw new QtBadReturnException();
                        }
                        if (trackSegment.Count == 0)
                        {
                            continue;
                        }
                        // One matching compression type on any track is enough. The inProgress and
                        // registry tests repeated inside are already guaranteed by the enclosing
                        // if.
                        XmlNodeList mediaCompressionTypeList = trackSegment[0].SelectNodes(xmlStyle.VideoCompressionTypeKey, _nsmgr);
                        if (mediaCompressionTypeList.Count != 0)
                        {
                            if ((mediaCompressionTypeList[0].InnerText == "AVCI50" || mediaCompressionTypeList[0].InnerText == "AVCI100") && inProgress && useFakeDurationForGrowingFiles)
                            {
                                addFakeDuration = true;
                            }
                            else if (mediaCompressionTypeList[0].InnerText == "DVCPROHD" && inProgress && useFakeDurationForGrowingFiles)
                            {
                                addFakeDuration = true;
                            }
                        }
                    }
                }
                if (addFakeDuration)
                {
                    // The movie mark-out here, and each track's media out later, are extended by
                    // the same FakeDur amount, chosen by ntscVideo.
                    movieMarkOut += (uint)(ntscVideo ? FakeDur.NTSC : FakeDur.PAL);    // 28842 or 28800
                    movieDescription.SetMarkIn((uint)movieMarkIn);
                    movieDescription.SetMarkOut((uint)movieMarkOut);
                }

                // The inner handlers add the folder and movie name to QtException messages and
                // trace other exceptions, then rethrow. Classification therefore still happens in
                // the outer catches.
                try
                {
                    // Parse the DATASET's tracks
                    for (int i = 0; i < nTracks; i++)
                    {
                        string fileName = null;
                        // Each track is queried again for its segment. The same one-segment rule
                        // as in the pre-scan applies, and a track without a segment is skipped.
                        XmlNodeList trackSegment = trackList[i].SelectNodes(xmlStyle.MediaSegmentKey, _nsmgr);
                        if (trackSegment.Count > 1)
                        {
                            throw new QtBadReturnException();
                        }
                        if (trackSegment.Count != 0)
                        {
                            //  These nodes are common to all tracks.
                            XmlNodeList ndTrackName = trackSegment[0].SelectNodes(xmlStyle.TrackNameKey, _nsmgr);
                            XmlNodeList ndMasterId = trackSegment[0].SelectNodes(xmlStyle.TrackMasterIdKey, _nsmgr);
                            XmlNodeList ndTrackIndex = trackSegment[0].SelectNodes(xmlStyle.TrackIndexKey, _nsmgr);
                            XmlNodeList ndMediaIn = trackSegment[0].SelectNodes(xmlStyle.TrackMediaInKey, _nsmgr);
                            XmlNodeList ndMediaOut = trackSegment[0].SelectNodes(xmlStyle.TrackMediaOutKey, _nsmgr);
                            XmlNodeList ndMinMediaIn = trackSegment[0].SelectNodes(xmlStyle.TrackMinMediaInKey, _nsmgr);
                            XmlNodeList ndMaxMediaOut = trackSegment[0].SelectNodes(xmlStyle.TrackMaxMediaOutKey, _nsmgr);
                            XmlNodeList ndFileType = trackSegment[0].SelectNodes(xmlStyle.TrackFileTypeKey, _nsmgr);
                            // The track type is read from the track node itself; every other field
                            // comes from its single media segment.
                            XmlNodeList ndTrackType = trackList[i].SelectNodes(xmlStyle.TrackTypeKey, _nsmgr);
                            XmlNodeList ndDvCompressionType = trackSegment[0].SelectNodes(xmlStyle.TrackDvCompressionTypeKey, _nsmgr);
                            XmlNodeList ndAspectRatio = trackSegment[0].SelectNodes(xmlStyle.TrackAspectKey, _nsmgr);
                            XmlNodeList ndMpegCompressionType = trackSegment[0].SelectNodes(xmlStyle.TrackMpegCompressionTypeKey, _nsmgr);
                            XmlNodeList ndMpegChromaFormat = trackSegment[0].SelectNodes(xmlStyle.TrackMpegChromaKey, _nsmgr);
                            XmlNodeList ndGopStructure = trackSegment[0].SelectNodes(xmlStyle.TrackMpegGOPEndKey, _nsmgr);
                            XmlNodeList ndIPixelFormat = trackSegment[0].SelectNodes(xmlStyle.TrackMpegPixTypeKey, _nsmgr);
                            XmlNodeList ndIFrames = trackSegment[0].SelectNodes(xmlStyle.TrackMpegIPixPerGopKey, _nsmgr);
                            XmlNodeList ndPFrames = trackSegment[0].SelectNodes(xmlStyle.TrackMpegPPixPerIPixKey, _nsmgr);
                            XmlNodeList ndBFrames = trackSegment[0].SelectNodes(xmlStyle.TrackMpegBPixPerIPPixKey, _nsmgr); 
                            XmlNodeList ndBitRate = trackSegment[0].SelectNodes(xmlStyle.TrackSampleSizeKey, _nsmgr);

                            // Parse a media file.
                            if (ndMediaIn.Count != 0 && ndMediaOut.Count != 0 && ndFileType.Count != 0 && ndTrackType.Count != 0)
                            {
                                // These nodes are for video and timecode tracks
                                XmlNodeList ndFormat = trackSegment[0].SelectNodes(xmlStyle.TrackFormatKey, _nsmgr);

                                // Reached only when media in, media out, file type and track type
                                // are all present. A segment missing any of them adds no track and
                                // raises no error.
                                long lMediaIn = System.Convert.ToInt64(ndMediaIn[0].InnerText);
                                long lMediaOut = System.Convert.ToInt64(ndMediaOut[0].InnerText);

                                // Audio segments of a growing clip get their out point extended by
                                // a fixed 3000, independent of fake duration.
                                if ("AudioSegment" == ndFileType[0].InnerText && inProgress)
                                {
                                    lMediaOut += 3000;
                                }
                                long lMinIn;

                                // These defaults mirror the movie level with one difference. Min
                                // in falls back to the media in, but max out falls back to the
                                // rebased, possibly fake-extended, movie mark-out and not to the
                                // media out.
                                if (ndMinMediaIn.Count == 0)
                                {
                                    lMinIn = lMediaIn;
                                }
                                else
                                {
                                    lMinIn = Convert.ToInt64(ndMinMediaIn[0].InnerText);
                                }
                                long lMaxOut;
                                if (ndMaxMediaOut.Count == 0)
                                {
                                    lMaxOut = movieMarkOut;
                                }
                                else
                                {
                                    lMaxOut = Convert.ToInt64(ndMaxMediaOut[0].InnerText);
                                }

                                if (lMinIn < 0)
                                {
                                    lMinIn = 0;
                                }
                                if (lMaxOut < 0)
                                {
                                    lMaxOut = 0;
                                }
                                if (addFakeDuration)
                                {
                                    lMediaOut += (uint)(ntscVideo ? FakeDur.NTSC : FakeDur.PAL);    // 28842 or 28800
                                }

                                // Get the track name
                                if (ndTrackName.Count == 0)
                                {
                                    // A segment with no track name is logged and produces no
                                    // track, but the loop continues with the next track.
                                    LogAccess.LogMsg("No Track Name: {0}", folderName);
                                }
                                else
                                {
                                    String trackName = ndTrackName[0].InnerText;
                                    // A master id that is present, non-empty and not "-1" is
                                    // prefixed with a slash. For example, "clip.mxf" with master
                                    // id "A7" becomes "A7/clip.mxf", which BuildTrackName then
                                    // resolves as an asset id.
                                    if (ndMasterId.Count > 0 && ndMasterId[0].InnerText != "" && ndMasterId[0].InnerText != "-1")
                                    {
                                        trackName = ndMasterId[0].InnerText + "/" + trackName;
                                    }
                                    if (IsAssetIdPresent(trackName))
                                    {
                                        if (movieStyle != MovieStyle.AuroraStyle)
                                        {
                                            // Outside AuroraStyle, an asset-id name needs the
                                            // source clip list to resolve. AuroraStyle skips this
                                            // check because BuildTrackName returns its names
                                            // unchanged.
                                            if (clipList == null || clipList.Count < 1)
                                            {
                                                throw new QtErrorException("QT: AssetId is present, but no assetIdList");
                                            }
                                        }
                                        fileName = BuildTrackName(clipList, trackName);
                                    }
                                    else
                                    {
                                        // A plain name is taken as relative to folderName: "D:\in"
                                        // and "a.wav" give "D:\in\a.wav".
                                        fileName = String.Format("{0}\\{1}", folderName, trackName);
                                    }
                                    TrackDescription trackDescription;
                                    VideoTrackDescription videoTrackDescription;
                                    String trackNumberStr = null;
                                    if (ndTrackIndex.Count > 0)
                                    {
                                        trackNumberStr = ndTrackIndex[0].InnerText;
                                    }
                                    // The track type selects the concrete description and its
                                    // codec settings. Types not listed fall to the default case
                                    // and are skipped without error.
                                    String trackType = ndTrackType[0].InnerText;
                                    switch (trackType)
                                    {
                                        //  AUDIO
                                        case "PdrAudioTrack":
                                            // Audio bit depth comes from the sample size field, so
                                            // a value of "24" gives the media type "Pcm24".
                                            trackDescription = new AudioTrackDescription(fileName, trackNumberStr, inProgress);
                                            //  Determine the audio format and bit-depth
                                            if (ndBitRate.Count == 0)
                                            {
                                                LogAccess.LogMsg("Audio has no SampleSize field: {0}", folderName);
                                                throw new QtBadReturnException();
                                            }
                                            trackDescription.SetMediaType("Pcm" + ndBitRate[0].InnerText);
                                            break;
                                        case "AudioTrack":          // Aurora
                                            trackDescription = new AudioTrackDescription(fileName, trackNumberStr, inProgress);
                                            //  Determine the audio format and bit-depth
                                            XmlNodeList audioFormatList = trackSegment[0].SelectNodes(xmlStyle.AudioTypeKey, _nsmgr);
                                            // This audio case takes its media type directly from
                                            // the audio type node, which must begin with "Pcm".
                                            if (audioFormatList.Count == 0 || !audioFormatList[0].InnerText.StartsWith("Pcm"))
                                            {
                                                throw new QtBadReturnException();
                                            }
                                            trackDescription.SetMediaType(audioFormatList[0].InnerText);
                                            break;
                                        //  TIMECODE
                                        case "PdrTimeCodeTrack":
                                        case "TimecodeTrack":       // Aurora
                                            // Drop frame is read from the timecode segment under
                                            // the track node, not from the media segment. It is
                                            // true only for the text "1" or "true".
                                            bool dropFrame = false;
                                            XmlNodeList mediaTimecodeSegmentList = trackList[i].SelectNodes(xmlStyle.MediaTimecodeSegmentKey, _nsmgr);
                                            if (mediaTimecodeSegmentList.Count > 0)
                                            {
                                                 XmlNodeList dropFrameList = mediaTimecodeSegmentList[0].SelectNodes(xmlStyle.TimecodeDropFrameKey, _nsmgr);
                                                if (dropFrameList.Count > 0)
                                                {
                                                    if (dropFrameList[0].InnerText != null || dropFrameList[0].InnerText != "")
                                                    {
                                                        if (dropFrameList[0].InnerText == "1" || dropFrameList[0].InnerText == "true")
                                                        {
                                                            dropFrame = true;
                                                        }
                                                    }
                                                }
                                            }
                                            TimecodeTrackDescription timecodeTrackDescription
                                                        = new TimecodeTrackDescription(fileName, trackNumberStr);
                                            trackDescription = timecodeTrackDescription;
                                            timecodeTrackDescription.SetDropFrame(dropFrame);
                                            uint timecode = 0;
                                            // For "TimecodeTrack", the first timecode is delimited
                                            // text parsed by ConvertTcString; for the other type,
                                            // it is a decimal integer. In both cases a missing,
                                            // duplicated or empty node gives timecode 0.
                                            if (ndTrackType[0].InnerText == "TimecodeTrack")            // Aurora
                                            {
                                                if (ndMovieTimecode.Count != 1 || ndMovieTimecode[0].InnerText == null || ndMovieTimecode[0].InnerText == "")
                                                {
                                                    timecode = 0;
                                                }
                                                else
                                                {
                                                    timecode = ConvertTcString(ndMovieTimecode[0].InnerText, dropFrame);
                                                }
                                            }
                                            else
                                            {
                                                if (ndMovieTimecode.Count != 1 || ndMovieTimecode[0].InnerText == null || ndMovieTimecode[0].InnerText == "")
                                                {
                                                    timecode = 0;
                                                }
                                                else
                                                {
                                                    timecode = System.Convert.ToUInt32(ndMovieTimecode[0].InnerText);
                                                }
                                            }
                                            // The square flag from the movie format also serves as
                                            // the progressive setting of the timecode.
                                            GvTimecode gvTimecode = new GvTimecode(timecode);
                                            gvTimecode.SetProgressive(square);
                                            timecodeTrackDescription.SetTimecodeValue(gvTimecode);
                                            timecodeTrackDescription.SetMediaType("tmcd");
                                            break;


                                        // DV
                                        case "PdrDvcproHdTrack":
                                            // Definition and aspect ratio are hard-coded for this
                                            // track type.
                                            trackDescription = new VideoTrackDescriptionFixedSize(fileName, trackNumberStr, inProgress);
                                            videoTrackDescription = (VideoTrackDescription)trackDescription;
                                            videoTrackDescription.SetDefinition("HD");
                                            videoTrackDescription.SetAspectRatio("9x16");
                                            // Any format text without "Format720" yields the 1080
                                            // media type.
                                            if (ndFormat[0].InnerText.Contains("Format720"))
                                            {
                                                trackDescription.SetMediaType("dv100-720p");
                                            }
                                            else
                                            {
                                                trackDescription.SetMediaType("dv100-1080i");
                                            }
                                            break;
                                        case "PdrDvcpro25Track":
                                            trackDescription = new VideoTrackDescriptionFixedSize(fileName, trackNumberStr, inProgress);
                                            videoTrackDescription = (VideoTrackDescription)trackDescription;
                                            videoTrackDescription.SetDefinition("StdDef");
                                            // The aspect ratio comes from the XML only when
                                            // present; otherwise SetAspectRatio is not called for
                                            // this track.
                                            if (ndAspectRatio.Count > 0)
                                            {
                                                videoTrackDescription.SetAspectRatio(ndAspectRatio[0].InnerText);
                                            }
                                            // "dv25" is set first and replaced by "dvcam" when the
                                            // DV compression type mentions "DVCAM".
                                            videoTrackDescription.SetMediaType("dv25");
                                            if (ndDvCompressionType.Count > 0)
                                            {
                                                if (ndDvCompressionType[0].InnerText.Contains("DVCAM")) 
                                                {
                                                    videoTrackDescription.SetMediaType("dvcam");
                                                }
                                            }
                                            break;
                                        case "PdrDvcpro50Track":
                                            trackDescription = new VideoTrackDescriptionFixedSize(fileName, trackNumberStr, inProgress);
                                            videoTrackDescription = (VideoTrackDescription)trackDescription;
                                            videoTrackDescription.SetDefinition("StdDef");
                                            if (ndAspectRatio.Count > 0)
                                            {
                                                videoTrackDescription.SetAspectRatio(ndAspectRatio[0].InnerText);
                                            }
                                            videoTrackDescription.SetMediaType("dv50");
                                            break;


                                        // MPEG
                                        case "PdrMpegStdDefVideoTrack":
                                        case "PdrMpegHiDefVideoTrack":
                                            // All of these MPEG fields are mandatory for these
                                            // track types; missing any one ends the run as a bad
                                            // return.
                                            if (ndMpegCompressionType.Count == 0
                                                || ndMpegChromaFormat.Count == 0
                                                || ndGopStructure.Count == 0
                                                || ndIPixelFormat.Count == 0
                                                || ndIFrames.Count == 0
                                                || ndPFrames.Count == 0
                                                || ndBFrames.Count == 0
                                                || ndBitRate.Count == 0
                                                || ndFormat.Count == 0)
                                            {
                                                LogAccess.LogMsg("Missing Mpeg Xml field: {0}", folderName);
                                                throw new QtBadReturnException();
                                            }
                                            // A variable-size description, with its definition
                                            // chosen by which of the two track type names matched.
                                            trackDescription = new VideoTrackDescriptionVariableSize(fileName, trackNumberStr, inProgress);
                                            videoTrackDescription = (VideoTrackDescription)trackDescription;
                                            if (trackType == "PdrMpegStdDefVideoTrack")
                                            {
                                                videoTrackDescription.SetDefinition("StdDef");
                                            }
                                            else
                                            {
                                                videoTrackDescription.SetDefinition("HD");
                                            }
                                            // Width is set only for 1080, 1440 and 720 formats;
                                            // any other format leaves SetPictureWidth uncalled.
                                            if (ndFormat[0].InnerText.Contains("Format1080"))
                                            {
                                                videoTrackDescription.SetPictureWidth(1920);
                                            }
                                            else if (ndFormat[0].InnerText.Contains("Format1440"))
                                            {
                                                videoTrackDescription.SetPictureWidth(1440);
                                            }
                                            else if (ndFormat[0].InnerText.Contains("Format720"))
                                            {
                                                videoTrackDescription.SetPictureWidth(1280);
                                            }

                                            videoTrackDescription.SetMediaType("mpeg");
                                            if (ndAspectRatio.Count > 0)
                                            {
                                                videoTrackDescription.SetAspectRatio(ndAspectRatio[0].InnerText);
                                            }
                                            videoTrackDescription.SetCompressionType(ndMpegCompressionType[0].InnerText);
                                            videoTrackDescription.SetChroma(ndMpegChromaFormat[0].InnerText);
                                            videoTrackDescription.SetGopStructure(ndGopStructure[0].InnerText);
                                            videoTrackDescription.SetIPerGop(ndIFrames[0].InnerText);
                                            videoTrackDescription.SetPPerIPix(ndPFrames[0].InnerText);
                                            videoTrackDescription.SetBPerIPPix(ndBFrames[0].InnerText);
                                            uint bitRate = System.Convert.ToUInt32(ndBitRate[0].InnerText);
                                            videoTrackDescription.SetBitRate(bitRate);
                                            if (videoTrackDescription.GetIPerGop() == 1
                                                && videoTrackDescription.GetPPerIPix() == 0
                                                && videoTrackDescription.GetBPerIPPix() == 0
                                                && !videoTrackDescription.IsConstantBitRate())
                                            {
                                                throw new QtUnsupportedException("MOV generation for MPEG2 I-frame video is not supported, except for D10 streams");
                                            }
                                            break;

                                        // AVCI
                                        case "PdrAvciVideoTrack":
                                            {
                                                // The bit rate is set first because GetMbitRate
                                                // derives from it. Only 50, 100 and 200 pass;
                                                // anything else raises QtErrorException, which ends
                                                // as a bad return.
                                                trackDescription = new VideoTrackDescriptionFixedSize(fileName, trackNumberStr, inProgress);
                                                videoTrackDescription = (VideoTrackDescription)trackDescription;
                                                uint avciBitRate = System.Convert.ToUInt32(ndBitRate[0].InnerText);
                                                videoTrackDescription.SetBitRate(avciBitRate);
                                                switch (videoTrackDescription.GetMbitRate())
                                                {
                                                    case 50:
                                                    case 100:
                                                    case 200:
                                                        videoTrackDescription.SetDefinition("HD");
                                                        break;
                                                    default:
                                                        throw new QtErrorException("Illegal AVC-I bit-rate");
                                                }
                                                // Width follows bit rate. At 1080, 50 gives 1440 and
                                                // 100 or 200 give 1920. At 720, 50 gives 960 and 100
                                                // gives 1280, while 200 takes the traced 1280
                                                // fallback. Formats matching neither leave the width
                                                // unset.
                                                if (ndFormat[0].InnerText.Contains("Format1080"))
                                                {
                                                    if (videoTrackDescription.GetMbitRate() == 50)
                                                    {
                                                        videoTrackDescription.SetPictureWidth(1440);        // AVCI50
                                                    }
                                                    else if (videoTrackDescription.GetMbitRate() == 100 || videoTrackDescription.GetMbitRate() == 200)
                                                    {
                                                        videoTrackDescription.SetPictureWidth(1920);        // AVCI100
                                                    }
                                                    else
                                                    {
                                                        LogAccess.Trace("QTCreator: AVCI, assuming 1920 width for Mbit of {0}", videoTrackDescription.GetMbitRate());
                                                        videoTrackDescription.SetPictureWidth(1920);
                                                    }
                                                }
                                                else if (ndFormat[0].InnerText.Contains("Format720"))
                                                {
                                                    if (videoTrackDescription.GetMbitRate() == 50)
                                                    {
                                                        videoTrackDescription.SetPictureWidth(960);        // AVCI50
                                                    }
                                                    else if (videoTrackDescription.GetMbitRate() == 100)
                                                    {
                                                        videoTrackDescription.SetPictureWidth(1280);        // AVCI100
                                                    }
                                                    else
                                                    {
                                                        LogAccess.Trace("QTCreator: AVCI, assuming 1280 width for Mbit of {0}", videoTrackDescription.GetMbitRate());
                                                        videoTrackDescription.SetPictureWidth(1280);
                                                    }
                                                }
                                                videoTrackDescription.SetMediaType("avci");
                                                videoTrackDescription.SetAspectRatio("9x16");
                                                break;
                                            }

                                        // ProRes
                                        case "PdrProResVideoTrack":
                                            // A variable-size description. Only 1080 and 720
                                            // formats are accepted; any other raises
                                            // QtUnsupportedException naming the format.
                                            trackDescription = new VideoTrackDescriptionVariableSize(fileName, trackNumberStr, inProgress);
                                            videoTrackDescription = (VideoTrackDescription)trackDescription;
                                            videoTrackDescription.SetMediaType("prores");
                                            videoTrackDescription.SetAspectRatio("9x16");
                                            uint proResBitRate = System.Convert.ToUInt32(ndBitRate[0].InnerText);
                                            videoTrackDescription.SetBitRate(proResBitRate);
                                            if (ndFormat[0].InnerText.Contains("Format1080"))
                                            {
                                                videoTrackDescription.SetPictureWidth(1920);
                                            }
                                            else if (ndFormat[0].InnerText.Contains("Format720"))
                                            {
                                                videoTrackDescription.SetPictureWidth(1280);
                                            }
                                            else
                                            {
                                                throw new QtUnsupportedException(String.Format("Unsupported video format for ProRes: {0}", ndFormat[0].InnerText));
                                            }
                                            break;

                                        // These track types are rejected outright with
                                        // QtUnsupportedException, which the outer handler logs and
                                        // rethrows.
                                        case "PdrHqVideoTrack":
                                            throw new QtUnsupportedException("MOV generation for HQ video is not supported");

                                        case "PdrJ2kVideoTrack":
                                            throw new QtUnsupportedException("MOV generation for JPEG2K video is not supported");

                                        case "PdrAvcVideoTrack":
                                            throw new QtUnsupportedException("MOV generation for AVC long GOP video is not supported1");

                                        //  AURORA track
                                        case "VideoTrack":                      // AURORA
                                            // For this track type the codec comes from the
                                            // segment's compression type. That value also picks a
                                            // variable-size description for "ProRes" and a
                                            // fixed-size one otherwise, before the nested switch
                                            // refines the settings.
                                            XmlNodeList videoCodecType = trackSegment[0].SelectNodes(xmlStyle.VideoCompressionTypeKey, _nsmgr);
                                            if (videoCodecType.Count == 0)
                                            {
                                                // continue skips the shared setters and AddTrack, so
                                                // this track is left out of the movie.
                                                continue;
                                            }
                                            if (videoCodecType[0].InnerText.Equals("ProRes"))
                                            {
                                                trackDescription = new VideoTrackDescriptionVariableSize(fileName, trackNumberStr, inProgress);
                                            }
                                            else
                                            {
                                                trackDescription = new VideoTrackDescriptionFixedSize(fileName, trackNumberStr, inProgress);
                                            }
                                            videoTrackDescription = (VideoTrackDescription)trackDescription;
                                            // trackType is reused to hold the codec string. The
                                            // outer switch has already been matched, so this value
                                            // only feeds the nested switch.
                                            trackType = videoCodecType[0].InnerText;
                                            switch (trackType)
                                            {
                                                case "DVCPRO25":
                                                    videoTrackDescription.SetDefinition("StdDef");
                                                    if (ndAspectRatio.Count > 0)
                                                    {
                                                        // These cases use SetAspectRatioV2 with the XML
                                                        // aspect value, while the fixed-aspect cases call
                                                        // SetAspectRatio with "9x16".
                                                        videoTrackDescription.SetAspectRatioV2(ndAspectRatio[0].InnerText);
                                                    }
                                                    videoTrackDescription.SetMediaType("dv25");
                                                    if (ndDvCompressionType.Count > 0)
                                                    {
                                                        if (ndDvCompressionType[0].InnerText.Contains("DVCAM"))
                                                        {
                                                            videoTrackDescription.SetMediaType("dvcam");
                                                        }
                                                    }
                                                    break;
                                                case "DVCAM":
                                                    videoTrackDescription.SetDefinition("StdDef");
                                                    videoTrackDescription.SetMediaType("dvcam");
                                                    if (ndAspectRatio.Count > 0)
                                                    {
                                                        videoTrackDescription.SetAspectRatioV2(ndAspectRatio[0].InnerText);
                                                    }
                                                    break;
                                                case "DVCPRO50":
                                                    videoTrackDescription.SetDefinition("StdDef");
                                                    if (ndAspectRatio.Count > 0)
                                                    {
                                                        videoTrackDescription.SetAspectRatioV2(ndAspectRatio[0].InnerText);
                                                    }
                                                    videoTrackDescription.SetMediaType("dv50");
                                                    break;
                                                case "DVCPROHD":
                                                    videoTrackDescription.SetDefinition("HD");
                                                    videoTrackDescription.SetAspectRatio("9x16");
                                                    if (ndFormat[0].InnerText.Contains("Format720"))
                                                    {
                                                        trackDescription.SetMediaType("dv100-720p");
                                                    }
                                                    else
                                                    {
                                                        trackDescription.SetMediaType("dv100-1080i");
                                                    }
                                                    break;
                                                // This is the same mandatory-field check as the
                                                // other MPEG case, except for the I-frames field,
                                                // which defaults to "1" when absent. The fixed-size
                                                // object created above is replaced by a
                                                // variable-size one.
                                                case "Mpeg2":
                                                case "Imx30":
                                                case "Imx40":
                                                case "Imx50":
                                                    if (ndMpegCompressionType.Count == 0
                                                        || ndMpegChromaFormat.Count == 0
                                                        || ndGopStructure.Count == 0
                                                        || ndIPixelFormat.Count == 0
                                                        || ndPFrames.Count == 0
                                                        || ndBFrames.Count == 0
                                                        || ndBitRate.Count == 0
                                                        || ndFormat.Count == 0)
                                                    {
                                                        LogAccess.LogMsg("Missing Mpeg Xml field: {0}", folderName);
                                                        throw new QtBadReturnException();
                                                    }
                                                    trackDescription = new VideoTrackDescriptionVariableSize(fileName, trackNumberStr, inProgress);
                                                    videoTrackDescription = (VideoTrackDescription)trackDescription;
                                                    // Definition follows the format: 525- or 625-line
                                                    // formats are standard definition, and everything
                                                    // else is HD.
                                                    if (ndFormat[0].InnerText.Contains("Format525") || ndFormat[0].InnerText.Contains("Format625"))
                                                    {
                                                        videoTrackDescription.SetDefinition("StdDef");
                                                    }
                                                    else
                                                    {
                                                        videoTrackDescription.SetDefinition("HD");
                                                    }
                                                    if (ndFormat[0].InnerText.Contains("Format1080"))
                                                    {
                                                        videoTrackDescription.SetPictureWidth(1920);
                                                    }
                                                    else if (ndFormat[0].InnerText.Contains("Format1440"))
                                                    {
                                                        videoTrackDescription.SetPictureWidth(1440);
                                                    }
                                                    else if (ndFormat[0].InnerText.Contains("Format720"))
                                                    {
                                                        videoTrackDescription.SetPictureWidth(1280);
                                                    }

                                                    videoTrackDescription.SetMediaType("mpeg");
                                                    if (ndAspectRatio.Count > 0)
                                                    {
                                                        videoTrackDescription.SetAspectRatioV2(ndAspectRatio[0].InnerText);
                                                    }
                                                    videoTrackDescription.SetCompressionType(ndMpegCompressionType[0].InnerText);
                                                    videoTrackDescription.SetChroma(ndMpegChromaFormat[0].InnerText);
                                                    videoTrackDescription.SetGopStructure(ndGopStructure[0].InnerText);
                                                    if (ndIFrames.Count == 0)
                                                    {
                                                        videoTrackDescription.SetIPerGop("1");
                                                    }
                                                    else
                                                    {
                                                        videoTrackDescription.SetIPerGop(ndIFrames[0].InnerText);
                                                    }
                                                    videoTrackDescription.SetPPerIPix(ndPFrames[0].InnerText);
                                                    videoTrackDescription.SetBPerIPPix(ndBFrames[0].InnerText);
                                                    uint mpegBitRate = System.Convert.ToUInt32(ndBitRate[0].InnerText);
                                                    videoTrackDescription.SetBitRate(mpegBitRate);
                                                    if (videoTrackDescription.GetIPerGop() == 1
                                                        && videoTrackDescription.GetPPerIPix() == 0
                                                        && videoTrackDescription.GetBPerIPPix() == 0
                                                        && !videoTrackDescription.IsConstantBitRate())
                                                    {
                                                        throw new QtUnsupportedException("MOV generation for MPEG2 I-frame video is not supported, except for D10 streams");
                                                    }
                                                    break;
                                                case "AVCI50":
                                                case "AVCI100":
                                                    // Replaces the description created before the nested
                                                    // switch with a new fixed-size one. The bit-rate and
                                                    // width rules match the other AVC-I case.
                                                    trackDescription = new VideoTrackDescriptionFixedSize(fileName, trackNumberStr, inProgress);
                                                    videoTrackDescription = (VideoTrackDescription)trackDescription;
                                                    uint avciBitRate = System.Convert.ToUInt32(ndBitRate[0].InnerText);
                                                    videoTrackDescription.SetBitRate(avciBitRate);
                                                    switch (videoTrackDescription.GetMbitRate())
                                                    {
                                                        case 50:
                                                        case 100:
                                                        case 200:
                                                            videoTrackDescription.SetDefinition("HD");
                                                            break;
                                                        default:
                                                            throw new QtErrorException("Illegal AVC-I bit-rate");
                                                    }
                                                    if (ndFormat[0].InnerText.Contains("Format1080"))
                                                    {
                                                        if (videoTrackDescription.GetMbitRate() == 50)
                                                        {
                                                            videoTrackDescription.SetPictureWidth(1440);        // AVCI50
                                                        }
                                                        else if (videoTrackDescription.GetMbitRate() == 100 || videoTrackDescription.GetMbitRate() == 200)
                                                        {
                                                            videoTrackDescription.SetPictureWidth(1920);        // AVCI100
                                                        }
                                                        else
                                                        {
                                                            LogAccess.Trace("QTCreator: AVCI, assuming 1920 width for Mbit of {0}", videoTrackDescription.GetMbitRate());
                                                            videoTrackDescription.SetPictureWidth(1920);
                                                        }
                                                    }
                                                    else if (ndFormat[0].InnerText.Contains("Format720"))
                                                    {
                                                        if (videoTrackDescription.GetMbitRate() == 50)
                                                        {
                                                            videoTrackDescription.SetPictureWidth(960);        // AVCI50
                                                        }
                                                        else if (videoTrackDescription.GetMbitRate() == 100)
                                                        {
                                                            videoTrackDescription.SetPictureWidth(1280);        // AVCI100
                                                        }
                                                        else
                                                        {
                                                            LogAccess.Trace("QTCreator: AVCI, assuming 1280 width for Mbit of {0}", videoTrackDescription.GetMbitRate());
                                                            videoTrackDescription.SetPictureWidth(1280);
                                                        }
                                                    }
                                                    videoTrackDescription.SetMediaType("avci");
                                                    videoTrackDescription.SetAspectRatio("9x16");
                                                    break;
                                                case "DNxHD220x":
                                                case "DNxHD220":
                                                case "DNxHD145":
                                                    // Uses a fixed-size description and calls
                                                    // SetAbsoluteBitRate with the raw sample-size value,
                                                    // not SetBitRate.
                                                    trackDescription = new VideoTrackDescriptionFixedSize(fileName, trackNumberStr, inProgress);
                                                    videoTrackDescription = (VideoTrackDescription)trackDescription;
                                                    if (ndFormat[0].InnerText.Contains("Format1080"))
                                                    {
                                                        videoTrackDescription.SetPictureWidth(1920);
                                                    }
                                                    else if (ndFormat[0].InnerText.Contains("Format720"))
                                                    {
                                                        videoTrackDescription.SetPictureWidth(1280);
                                                    }
                                                    videoTrackDescription.SetAbsoluteBitRate(System.Convert.ToUInt32(ndBitRate[0].InnerText));
                                                    videoTrackDescription.SetDefinition("HD");
                                                    videoTrackDescription.SetMediaType("AVdn");
                                                    videoTrackDescription.SetAspectRatio("9x16");
                                                    break;
                                                // Keeps the variable-size description chosen before
                                                // the nested switch.
                                                case "ProRes":
                                                    videoTrackDescription.SetMediaType("prores");
                                                    videoTrackDescription.SetAspectRatio("9x16");
                                                    uint auroraProResBitRate = System.Convert.ToUInt32(ndBitRate[0].InnerText);
                                                    videoTrackDescription.SetBitRate(auroraProResBitRate);
                                                    if (ndFormat[0].InnerText.Contains("Format1080"))
                                                    {
                                                        videoTrackDescription.SetPictureWidth(1920);
                                                    }
                                                    else if (ndFormat[0].InnerText.Contains("Format720"))
                                                    {
                                                        videoTrackDescription.SetPictureWidth(1280);
                                                    }
                                                    else
                                                    {
                                                        throw new QtUnsupportedException(String.Format("Unsupported video format for ProRes: {0}", ndFormat[0].InnerText));
                                                    }
                                                    break;
                                                case "AVC":
                                                    throw new QtUnsupportedException("MOV generation for AVC long GOP video is not supported.");
                                            }
                                            break;

                                        // Unrecognised track types are skipped without error.
                                        default:
                                            continue;
                                    }
                                    // Every track built gets the movie's time units and the same
                                    // creation and modification times. Media in/out and min/max
                                    // are cast to uint after the zero clamp on min and max.
                                    trackDescription.SetTimeUnits(movieDescription.GetTimeUnits());
                                    trackDescription.SetMediaIn((uint)lMediaIn);
                                    trackDescription.SetMediaOut((uint)lMediaOut);
                                    trackDescription.SetMinMediaIn((uint)lMinIn);
                                    trackDescription.SetMaxMediaOut((uint)lMaxOut);
                                    trackDescription.SetCreationTime(createDateTime);
                                    trackDescription.SetModificationTime(modifyDateTime);
                                    // PostProcess runs on each track before it is added; the
                                    // movie's own PostProcess waits until all tracks are in.
                                    trackDescription.PostProcess();
                                    movieDescription.AddTrack(trackDescription);
                                }
                            }
                        }
                    }

                    // Runs only after every track has been added, and before FinalPostProcess in
                    // the next block.
                    movieDescription.PostProcess();
                }
                catch (QtException qtEx)
                {
                    // Appends the folder and movie name to the message before rethrowing, so the
                    // outer handler still sees the original exception type.
                    qtEx.OutputException(qtEx.Message + " for folder " + folderName + "\\" + movieName);
                    throw;
                }
                catch (System.Exception ex)
                {
                    LogAccess.Trace("QtCreator: " + ex.Message);
                    throw;
                }

                try
                {
                    // Order matters. FinalPostProcess completes the description before MakeMovie1
                    // reads it, and BuildMovie runs before MovieExists and DoOut are consulted.
                    FinalPostProcess(movieDescription);
                    MakeMovie1 movMovie = new MakeMovie1(movieDescription);
                    movMovie.BuildMovie();
                    // The first branch writes a growing fake-duration clip only when its movie
                    // does not exist. The second writes any other clip, or any clip whose movie
                    // does not exist. A growing fake-duration clip whose movie exists is not
                    // written again.
                    if (inProgress && addFakeDuration && !movMovie.MovieExists())
                    {
                        //  Let ReferenceMovieManager get a reference file.
                        LogAccess.Trace("QtCreator: inProgress && !movMovie.MovieExists() Underconstruction Reference MOV created.");
                        movMovie.DoOut();
                    }
                    else if (!(inProgress && addFakeDuration) || !movMovie.MovieExists())
                    {
                        movMovie.DoOut();
                    }
                }
                catch (QtException qtEx)
                {
                    qtEx.OutputException(qtEx.Message + " for folder " + folderName + "\\" + movieName);
                    throw;
                }
                catch (System.Exception ex)
                {
                    LogAccess.Trace("QtCreator: " + ex.Message);
                    throw;
                }
            }
            catch (QtBadReturnException)
            {
				// Bad-return cases are absorbed here. Setting bBadReturn lets the finally block
				// remove a stale .mov when deletion is enabled.
				LogAccess.Trace("QtCreator: catch when we can't make a movie and delete any existing mov.");
                bBadReturn = true;
                // and drag on to remove Qt movies
            }
            catch (QtErrorException)
            {
                // this will already be announced, by other means.
                bBadReturn = true;
            }
            catch (QtUnsupportedException qtUnsupp)
            {
                // this happens too much and doesn't bother us because we generate stub mov files
                if (!bBadReturn)
                {
                    // Unsupported formats are logged and rethrown, so unlike bad returns and
                    // errors they reach the caller; the finally block still runs first.
                    LogAccess.LogMsg("Can't create .mov: {0}", qtUnsupp.Message);
                }
                bBadReturn = true;
                throw qtUnsupp;
            }
            catch (System.Exception ex1)
            {
                // Any other exception, including conversion failures in the movie-level parsing,
                // is traced and swallowed without setting bBadReturn, so no .mov is deleted.
                LogAccess.Trace("Exception: " + ex1.Message);
                // and drag on to remove Qt movies
            }
            finally
            {
                // Runs on every exit, including the early return for a null movie name. CloseFiles
                // is skipped only when the description was never created.
                if( movieDescription != null)
                    movieDescription.CloseFiles();
                // Remove Qt movie
                if (bDeleteMovOnFailure && bBadReturn)
                {
                    // movName is still null if the failure came before MakeMovName; DeleteQtMovie
                    // returns immediately in that case.
                    DeleteQtMovie(movName);
                }
            }
		}

		#endregion

        /// <summary>
        /// Completes the description before the movie is built from it.
        /// </summary>
        private void FinalPostProcess(MovieDescription m)
        {
            m.FinalPostProcess();
        }

        /// <summary>
        /// For AuroraStyle and UnknownStyle, both the dataset and group name nodes must exist.
        /// SummitStyle needs neither. Any other style, K2Style included, returns false, which the
        /// caller treats as a bad return.
        /// </summary>
        private bool IsPathGood(XmlNodeList dataSet, XmlNodeList groupName)
        {
            if (movieStyle == MovieStyle.AuroraStyle || movieStyle == MovieStyle.UnknownStyle)
            {
                if (dataSet.Count > 0 && groupName.Count > 0)
                {
                    return true;
                }
                return false;
            }
            if (movieStyle == MovieStyle.SummitStyle)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Derives the target .mov path from folderName. AuroraStyle and SummitStyle put
        /// "&lt;name&gt;.mov" inside the folder, where name is the last path component without its
        /// extension: "D:\in\clip01.dir" becomes "D:\in\clip01.dir\clip01.mov". UnknownStyle
        /// rebuilds the path under an "Assets" folder. Any other style, or a folder missing the
        /// needed separators or extension, returns null.
        /// </summary>
        private string MakeMovName(String folderName)
        {
            String tmpStr = null;
            String movName = null;

            // Forward slashes are turned into backslashes so both separators split the path; the
            // result uses backslashes throughout.
            tmpStr = folderName.Replace('/', '\\');

            int pos = 0;
            if (movieStyle == MovieStyle.AuroraStyle || movieStyle == MovieStyle.SummitStyle)
            {
                pos = tmpStr.LastIndexOf('\\');
                if (pos < 0)
                {
                    return null;
                }
                pos++;
                // pos comes from tmpStr but indexes folderName equally, because Replace swaps
                // single characters and keeps the length.
                String tmpName = folderName.Substring(pos);
                pos = tmpName.LastIndexOf(".");
                if (pos < 0)
                {
                    return null;
                }
                tmpName = tmpName.Substring(0, pos);
                movName = String.Format("{0}\\{1}.mov", tmpStr, tmpName);
            }
            else if (movieStyle == MovieStyle.UnknownStyle)
            {
                // Splits the path into the first component, the second component and the rest.
                // "E:\Media\Clip1" gives drive "E:", main "Media", sub "Clip1" and the path
                // "E:\Assets\Media\Clip1\Clip1.mov". With fewer than two backslashes it returns
                // null.
                int startIdx = 0;
                String drive = null;
                String main = null;
                String sub = null;
                pos = tmpStr.IndexOf('\\', startIdx);
                if (pos < 0)
                {
                    return null;
                }
                drive = tmpStr.Substring(startIdx, pos);
                startIdx = pos + 1;
                pos = tmpStr.IndexOf('\\', startIdx);
                if (pos < 0)
                {
                    return null;
                }
                main = tmpStr.Substring(startIdx, pos - startIdx);
                startIdx = pos + 1;
                sub = tmpStr.Substring(startIdx);
                movName = String.Format("{0}\\Assets\\{1}\\{2}\\{2}.mov", drive, main, sub);
            }
            return movName;
        }

        /// <summary>
        /// Gives a short clip name for log messages. Null or empty input gives "Unknown Clip name",
        /// and a name without separators is returned whole. A last component without a dot returns
        /// null; otherwise the result is the last component minus its extension, so "a/b/clip.xml"
        /// gives "clip".
        /// </summary>
        private string GetMovieName(String folderName)
        {
            int pos = 0;
            if(folderName == null || folderName.Length == 0)
                return "Unknown Clip name";
            pos = folderName.Replace('/','\\').LastIndexOf('\\');
            if (pos < 0)
            {
                return folderName;
            }
            pos++;
            String shortMovieName = folderName.Substring(pos);
            pos = shortMovieName.LastIndexOf(".");
            if (pos < 0)
            {
                return null;
            }
            shortMovieName = shortMovieName.Substring(0, pos);

            return shortMovieName;
        }

		/// <summary>
		/// Deletes the .mov only if it exists, and ignores any exception from the check or the
		/// delete, so cleanup never replaces the run's own outcome.
		/// </summary>
		private void DeleteQtMovie(string movName)
		{
            if (movName == null)
            {
                return;
            }
			try
			{
                if( System.IO.File.Exists(movName) )
				{
					LogAccess.Trace("QtCreator: Delete existing movie.");
                    System.IO.File.Delete(movName);
				}
			}
			catch(System.Exception)
			{
			}
		}

        /// <summary>
        /// Packs a delimited timecode string into a uint, one byte per field from most to least
        /// significant. "01:02:03;04" gives 0x01020304, or 0x21020304 with dropFrame because the
        /// 0x20000000 bit is OR-ed in. Each field is parsed as decimal and added after an 8-bit
        /// shift, so a field above 255 carries into the next byte and a fifth field pushes the
        /// first one out.
        /// </summary>
        uint ConvertTcString(String tcString, bool dropFrame)
        {
            // The trailing comma gives the final field a closing delimiter, so the loop picks it
            // up too. An empty input therefore yields one empty field, and Convert.ToUInt32 throws
            // on it.
            string tcStr = tcString + ",";
            int j = 0;
            uint result = 0;
            while (true)
            {
                int col = tcStr.IndexOfAny(new char[] { ';', ':', ',', '.' }, j);
                if (col < 0)
                {
                    break;
                }
                string dtcElement = tcStr.Substring(j, col - j);
                result <<= 8;
                result += System.Convert.ToUInt32(dtcElement);
                j = col + 1;
            }

            if (dropFrame)
            {
                result |= 0x20000000;
            }
            return result;

        }
        /// <summary>
        /// Reads a 0/1 switch from a fixed HKLM subkey, creating the key or value with 0 when
        /// absent and rewriting any out-of-range integer as 0. Only 1 returns true. The key is
        /// opened writable, so the call needs write access to that hive. A stored value that is not
        /// an int makes the cast throw, and the caller's generic catch traces and swallows that
        /// exception.
        /// </summary>
        bool UseFakeDurationForGrowingFiles()
        {
            String _key = @"SOFTWARE\IxmeZo Group\Streaming\MOV";
            String _name = @"FakeDurationForGrowingFiles";
            int _default = 0;
            int fake = _default;

            // OpenSubKey returns null when the key is absent, which leads to creating it with the
            // default value.
            RegistryKey ryKey = Registry.LocalMachine.OpenSubKey(_key, true);
            if (ryKey == null)
            {
                ryKey = Registry.LocalMachine.CreateSubKey(_key);
                ryKey.SetValue(_name, fake);
            }
            else
            {
                object tmpObj = ryKey.GetValue(_name);
                if (tmpObj == null)
                {
                    ryKey.SetValue(_name, fake);
                }
                else
                {
                    int temp = (int)tmpObj;
                    // Accepts only 0 and 1; a stored 5 or -1, for example, is replaced by 0 and
                    // treated as off.
                    if (temp < 2 && temp > -1)
                    {
                        fake = temp;
                    }
                    else
                    {
                        fake = _default;
                        ryKey.SetValue(_name, fake);
                    }
                }
            }
            ryKey.Close();

            if (fake == 1)
            {
                return true;
            }
            return false;
        }
    }
}
