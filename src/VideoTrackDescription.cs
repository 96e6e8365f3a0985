/*
 * Works out how one video track is stored and builds that track's movie description atoms.
 * MakeFourCC turns the mediaType string, the video format and the MPEG properties given through
 * the setters into a fourCC, frame width and height, a per-frame byte size and a compressor name.
 * These are kept in inherited fields. CreateTapt and CreateStsd then read those fields. CreateStbl
 * builds the sample tables from the VideoIndexReader opened by the constructor: fixed-size tables
 * for constant bit rate, and per-frame tables read entry by entry otherwise. It stores its stsc,
 * stsz and stco atoms in base fields, and OutputFrame later uses them to copy chunks into the
 * movie. So the setters must run before MakeFourCC, and MakeFourCC must run before CreateStbl and
 * OutputFrame.
 */
using System;

namespace IxmeZo.Seltaro.QtCreator
{
	///<summary>
	/// Describes a video track of a movie: works out the fourCC, frame dimensions and
	/// compressor name of the media, and builds the tapt, stbl and stsd atoms of the track.
	/// 
	/// Uses the VideoIndexReader class to read the index file of the video media.
	/// </summary> 
	public class VideoTrackDescription : TrackDescription
	{
		/// <summary>
		/// This static flag is shared by every instance. CreateStblVariable checks it before each
		/// index entry and throws QtWarningException once it is set, so setting it from elsewhere
		/// stops any table build that is running.
		/// </summary>
		public static bool AbortIndexFileCreation = false;

		/// <summary>
		/// Only the constant bit-rate branch of SetMpegInfo reads this, by calling Equals on it. A
		/// constant bit-rate MPEG track must therefore have SetCompressionType called first, or
		/// that call runs on null.
		/// </summary>
		private string compressionType;
		/// <summary>
		/// This holds the coded picture width. SetMpegInfo uses it to choose between its 1920, 1440
		/// and 1280 branches, and SetProResInfo copies it into width. The default 0 matches no MPEG
		/// branch, so those paths throw.
		/// </summary>
		private int pictureWidth;
		/// <summary>
		/// IsHD treats only the exact string "HD" as high definition. Any other value, including
		/// this default, counts as SD.
		/// </summary>
		private string definition = "StdDef"; // SD or HD
		/// <summary>
		/// CreateTapt also accepts "Default", "true" and "false" here. The empty string, which
		/// SetAspectRatioV2 can store, makes CreateTapt throw for the SD fourCCs.
		/// </summary>
		private string aspectRatio = "3x4"; // 3x4 or 9x16 or the empty string.
		/// <summary>
		/// SetMpegInfo compares this against "4_2_0" or "4_2_2" for each HD bit rate. SetChroma
		/// converts the three-character form into this underscore form.
		/// </summary>
		private string chroma = "4_2_2"; // 4_2_2 or 4_2_0
		private string gopStructure = "GopClosedEnd"; // GopOpenEnd or GopClosedEnd
		/// <summary>
		/// These three GOP counts come from SetIPerGop, SetPPerIPix and SetBPerIPPix. Together they
		/// decide IsIFrameOnly and which long-GOP fourCC SetMpegInfo picks. bPerIP also limits each
		/// run of B frames counted in CreateStblVariable.
		/// </summary>
		private int iPerGop = 1;
		private int pPerI = 0; // P frames per I
		private int bPerIP = 0; // B frames per P
		private bool doLargeStss = false;

		private VioLinesPerFrame videoLinesPerFrame = VioLinesPerFrame.VIO_LINES_NA;
		/// <summary>
		/// This is copied from the index reader. It picks CreateStblFixed or CreateStblVariable in
		/// CreateStbl, and the D10 branch of SetMpegInfo.
		/// </summary>
		protected bool constantBitRate = false;
		private bool dnx10Bit = false; // Encoding for DNxHD was 10-bit.
		/// <summary>
		/// This is the rate in bits per second. SetBitRate rounds it and SetAbsoluteBitRate does
		/// not. SetMpegInfo, GetMbitRate and the DnxUtil calls derive their values from it.
		/// </summary>
		protected uint bitRate = 0;
		/// <summary>
		/// This is the byte size of the first indexed frame. The constant bit-rate MPEG branch uses
		/// it as the fixed per-frame size.
		/// </summary>
		protected uint firstFrameSize = 0;
		/// <summary>
		/// When this is nonzero, CreateStblFixed uses it as the spacing between frames instead of
		/// sampleSize. The difference is then skipped at the start of each chunk. When it is 0,
		/// sampleSize is used as is.
		/// </summary>
		protected int actualSampleSize = 0;
		/// <summary>
		/// The constructor opens this reader and CloseFile closes it. CreateStblVariable reads its
		/// entries in sequence through GetNext.
		/// </summary>
		protected VideoIndexReader idxReader;

		/// <summary>
		/// Starting at -1 means the first OutputFrame call always copies its chunk. After that,
		/// only a chunk with a higher number is copied.
		/// </summary>
		private long currentChunk = -1; // Last chunk copied to the movie file.

		//-------------------------------------------------------------------------------------------
		public VideoTrackDescription(string name, string indexFile, bool inProgress )
					: base(name, indexFile)
		{
			// TrackDescription fields.
			SetTrackAsVideo();
			// Fifteen frames per chunk is the default here. SetAvciInfo, SetDnxHdInfo and
			// SetProResInfo set it to 15 again, and MakeFourCC multiplies it by sampleSize.
			chunkSizeInFrames = 15;
			// The index file is opened here in the constructor, so every frame statistic below is
			// known before any setter or MakeFourCC runs.
			idxReader = new VideoIndexReader(trackIndexName, inProgress);
			// These copy the reader's bit-rate mode, first frame size, frame range, line count and
			// 10-bit flag into this track so later steps don't query the reader again.
			constantBitRate = idxReader.IsConstantBitRate;
			firstFrameSize = idxReader.FirstFrameSize;
			firstFrame = idxReader.FirstFrame;
			lastFrame = idxReader.LastFrame;
			videoLinesPerFrame = idxReader.LinesPerFrame;
			dnx10Bit = idxReader.AuxDnx10Bit;
			return;
		}
		//-------------------------------------------------------------------------------------------
		public override void CloseFile() {
			// CloseFile does nothing if the reader was never created.
			if( idxReader != null ) {
				idxReader.CloseFile();
			}
			return;
		}
		//-------------------------------------------------------------------------------------------
		public void SetPictureWidth( int v ) {
			pictureWidth = v;
		}
		//-------------------------------------------------------------------------------------------
		public override void MakeFourCC() {
			// MakeFourCC leaves every field untouched when the base class reports it is not ready
			// yet.
			if( ! ReadyToMakeFourCC() ) {
				return;
			}
			compressorName = "Unknown";
			// The time scale is set to the frame rate.
			timeScale = frameRate;
			// Each branch sets fourCC, width, height, sampleSize and compressorName. In the dv
			// branches, a formatType that is neither NTSC nor PAL sets none of them, so only
			// compressorName changes, to "Unknown".
			switch( mediaType ) {
				// dv25 and dvcam use the same frame sizes and dimensions. They differ only in the
				// compressor name and, for PAL, in the fourCC.
				case "dv25":
				case "dvcam":
					if( formatType == VideoType.NTSC ) {
						sampleSize = 120000;
						fourCC = "dvc ";
						width = 720;
						height = 480;
						if( mediaType == "dv25" ) {
							compressorName = "CYNEBEX DVCPro 25 NTSC";
						}
						else {
							compressorName = "CYNEBEX DVCAM 25 NTSC";
						}
					}
					else if( formatType == VideoType.PAL ) {
						sampleSize = 144000;
						width = 720;
						height = 576;
						if( mediaType == "dv25" ) {
							fourCC = "dvpp";
							compressorName = "CYNEBEX DVCPro 25 PAL";
						}
						else {
							fourCC = "dvcp";
							compressorName = "CYNEBEX DVCAM 25 PAL";
						}
					}
					break;
				case "dv50":
					if( formatType == VideoType.NTSC ) {
						fourCC = "dv5n";
						sampleSize = 240000; // bytes per frame
						width = 720;
						height = 480;
						compressorName = "CYNEBEX DVCPro 50 NTSC";
					}
					else if( formatType == VideoType.PAL ) {
						fourCC = "dv5p";
						sampleSize = 288000; // bytes per frame
						width = 720;
						height = 576;
						compressorName = "CYNEBEX DVCPro 50 PAL";
					}
					break;
				case "dv100-1080i":
					width  = 1920;
					height = 1080;
					if ( formatType == VideoType.NTSC ) {
                        sampleSize  = 480000;
						fourCC = "dvh6";
						compressorName = "CYNEBEX DVCPro 100 1080i60 NTSC";
					}
					else if( formatType == VideoType.PAL ) {
                        sampleSize  = 576000;
						fourCC = "dvh5";
						compressorName = "CYNEBEX DVCPro 100 1080i50 PAL";
					}
					break;
				// Unlike the branches above, anything that is not NTSC is treated as PAL here.
				case "dv100-720p":
					width  = 1280;
					height = 720;
					if( IsNTSC() ) {
                        sampleSize = 240000;
						fourCC = "dvhp";
						compressorName = "CYNEBEX DVCPro 100 720p NTSC";
					}
					else {
                        sampleSize = 288000;
						fourCC = "dvhq";
						compressorName = "CYNEBEX DVCPro 100 720p PAL";
					}
					break;
				// The remaining types are handled by helpers. These can throw for rates, chroma or
				// GOP layouts they don't support.
				case "mpeg":
					SetMpegInfo();
					break;
				case "avci":
					SetAvciInfo();
					break;
				case "AVdn":
					SetDnxHdInfo();
					break;
				case "prores":
					SetProResInfo();
					break;
				default:
					// A media type not listed above stops the whole track with QtErrorException.
					throw new QtErrorException( "Unknown Video type " + mediaType );
			}
			// For example, NTSC dv25 gives 15 × 120000 = 1,800,000 bytes. For variable-rate HD
			// MPEG, sampleSize was zeroed, so this is 0.
			chunkSizeInBytes = (int) chunkSizeInFrames * sampleSize;
			return;
		}
		//-------------------------------------------------------------------------------------------
		private void SetMpegInfo() {
			// Integer division truncates. A bit rate of 17,500,000 gives 17, which is why the HD
			// branches below test 17 rather than 17.5.
			uint rateInMb = bitRate / 1000000;
			// For constant bit rate, only compression types equal to "D10" or "IMX", or starting
			// with "Imx", are accepted. Anything else throws QtUnsupportedException.
			if( constantBitRate ) {
				if( compressionType.Equals( "D10" ) || compressionType.Equals( "IMX" ) || compressionType.StartsWith( "Imx" ) ) {
					// Rates from 20 to 50 Mb/s inclusive are accepted.
					if( rateInMb < 20 || rateInMb > 50 ) {
						throw new QtErrorException( string.Format( "Illegal Mpeg SD bitrate of {0} Mb/s", rateInMb ) );
					}
					sampleSize  = (int) firstFrameSize;
					if( IsNTSC() ) {
						// The digit in the fourCC is the rate in tens of Mb/s. For example, 50
						// gives "mx5n" and 30 gives "mx3n".
						fourCC = string.Format( "mx{0}n", rateInMb/10 );
						width   = 720;
						height  = 486;
						compressorName = string.Format("CYNEBEX IMX-{0} NTSC", rateInMb);
					}
					else {
						fourCC = string.Format( "mx{0}p", rateInMb/10 );
						width   = 720;
						height  = 576;
						compressorName = string.Format("CYNEBEX IMX-{0} PAL", rateInMb);
					}
					return;
				}
				throw new QtUnsupportedException( "MOV generation for constant bit-rate MPEG is not supported, except for D10 streams" );
			}
			else if( IsHD() ) {
				uint mcmpFrameRate;
				// Frame rates above 100 are rounded to whole hundreds. For example, 5994 gives
				// (5994 + 50) / 100 = 60. The result only appears in the 720p compressor names.
				if( frameRate > 100 ) {
					mcmpFrameRate = (frameRate + (100/2))/100;
				}
				else {
					mcmpFrameRate = frameRate;
				}
				// A sampleSize of 0 means there is no fixed frame size. CreateStblVariable then
				// writes one stsz entry per frame.
				sampleSize = 0;
				// The truncated 17 case requires 4:2:0 chroma, interlaced scan and width 1440. A
				// 4/2 GOP on NTSC gives xdv2, a 3/2 GOP on PAL gives xdv3, and any other mix
				// throws.
				if( rateInMb == 17 ) {
					if( chroma != "4_2_0" ) {
						throw new QtUnsupportedException(string.Format("Bad HD-17.5i, not 4:2:0(" + chroma + "), w=" + pictureWidth + " pix struct B=" + pPerI + " P=" + bPerIP + ", ntsc=" + IsNTSC()));
					}
					if( !IsInterlaced() ) {
						throw new QtUnsupportedException(string.Format("Bad HD-17.5i, w=" + pictureWidth + " pix struct B=" + pPerI + " P=" + bPerIP + ", ntsc=" + IsNTSC() + " is progressive"));
					}
					if( pictureWidth != 1440 ) {
						throw new QtUnsupportedException( string.Format( "Bad HD-17.5i, bad picture width w=" + pictureWidth + " pix struct B=" + pPerI + " P=" + bPerIP + ", ntsc=" + IsNTSC() ) );
					}
					width   = 1440;
					height  = 1080;
					if( pPerI == 4 && bPerIP == 2 && IsNTSC() ) {
						fourCC               = "xdv2";
						compressorName = string.Format( "CYNEBEX XDCAM HD 1080i-{0} NTSC", rateInMb);
					}
					else if( pPerI == 3 && bPerIP == 2 && IsPAL() ) {
						fourCC               = "xdv3";
						compressorName = string.Format( "CYNEBEX XDCAM HD 1080i-{0} PAL", rateInMb);
					}
					else {
						throw new QtUnsupportedException( string.Format( "Bad HD-17.5i, w=" + pictureWidth + " pix struct B=" + pPerI + " P=" + bPerIP + ", ntsc=" + IsNTSC() ) );
					}
				}
				else if( rateInMb == 18 ) {
					if( chroma != "4_2_0" ) {
						throw new QtUnsupportedException( string.Format( "Bad HD-18 not 4:2:0(" + chroma + "), w=" + pictureWidth + " pix struct P=" + pPerI + " B=" + bPerIP + ", ntsc=" + IsNTSC() ) );
					}
					if( pictureWidth == 1440 ) {
						width   = 1440;
						height  = 1080;
						if( pPerI == 3 && bPerIP == 2 && IsInterlaced() ) {
							if( IsNTSC() ) {
								throw new QtUnsupportedException( string.Format( "Bad HD-18 CBR w=" + pictureWidth + " pix struct P=" + pPerI + " B=" + bPerIP + ", ntsc=" + IsNTSC() + " 1440" ) );
							}
							else {
								fourCC               = "xdv3";
								compressorName = string.Format( "CYNEBEX XDCAM HD 1080i50 CBR-{0}", rateInMb );
							}
						}
						else if( pPerI == 4 && bPerIP == 2 && IsInterlaced() ) {
							if( IsNTSC() ) {
								fourCC               = "xdv2";
								compressorName = string.Format( "CYNEBEX XDCAM HD 1080i60 CBR-{0}", rateInMb );
							}
							else {
								throw new QtUnsupportedException( string.Format( "Bad HD-18 CBR w=" + pictureWidth + " pix struct P=" + pPerI + " B=" + bPerIP + ", ntsc=" + IsNTSC() + " 1440" ) );
							}
						}
						else {
							throw new QtUnsupportedException( string.Format( "Bad HD-18 CBR w=" + pictureWidth + " pix struct P=" + pPerI + " B=" + bPerIP + ", ntsc=" + IsNTSC() + " 1440" ) );
						}
					}
					else if( pictureWidth == 1280 ) {
						// Only progressive 1280-wide streams are accepted. pPerI of 1 gives hdv1
						// or hdv5, and 3 gives hdv9 or hdva, chosen by NTSC or PAL.
						if( IsProgressive() ) {
							width   = 1280;
							height  = 720;
							if( pPerI == 1 && bPerIP == 2 ) {
								doLargeStss = true;
								if( IsNTSC() ) { // hdv1
									fourCC               = "hdv1";
									compressorName = string.Format( "CYNEBEX HDV 720p{0}-{1} NTSC", mcmpFrameRate, rateInMb );
								}
								else { // hdv5
									fourCC               = "hdv5";
									compressorName = string.Format( "CYNEBEX HDV 720p{0}-{1} PAL", mcmpFrameRate, rateInMb );
								}
							}
							else if( pPerI == 3 && bPerIP == 2 && IsProgressive() ) {
								doLargeStss = true;
								if( IsNTSC() ) { // hdv9
									fourCC               = "hdv9";
									compressorName = string.Format( "CYNEBEX HDV 720p{0}-{1} NTSC", mcmpFrameRate, rateInMb );
								}
								else { // hdva
									fourCC               = "hdva";
									compressorName = string.Format( "CYNEBEX HDV 720p{0}-{1} PAL", mcmpFrameRate, rateInMb );
								}
							}
							else {
								throw new QtUnsupportedException( string.Format( "Bad HD-18 CBR w=" + pictureWidth + " pix struct P=" + pPerI + " B=" + bPerIP + ", ntsc=" + IsNTSC() ) );
							}
						}
						else {
							throw new QtUnsupportedException( string.Format( "Bad HD-18 CBR bad picture width w=" + pictureWidth + " pix struct P=" + pPerI + " B=" + bPerIP + ", ntsc=" + IsNTSC() ) );
						}
					}
					else {
						throw new QtUnsupportedException( string.Format( "Bad HD-18 CBR bad picture width w=" + pictureWidth + " pix struct P=" + pPerI + " B=" + bPerIP + ", ntsc=" + IsNTSC() ) );
					}
				}
				else if( rateInMb == 25 ) {
					if( chroma != "4_2_0" ) {
						throw new QtUnsupportedException(string.Format("Bad HD-25, not 4:2:0(" + chroma + "), w=" + pictureWidth + " pix struct P=" + pPerI + " B=" + bPerIP + ", ntsc=" + IsNTSC()));
					}
					if( pictureWidth == 1440 ) {
						width   = 1440;
						height  = 1080;
						if( pPerI == 4 && bPerIP == 2 && IsNTSC() ) {
							if( IsInterlaced() ) {
								fourCC               = "xdv2";
								compressorName = string.Format( "CYNEBEX XDCAM HD 1080i60 CBR-{0}", rateInMb);
							}
							else {
								fourCC               = "hdv8";
								compressorName = string.Format( "CYNEBEX XDCAM HD 1080p30 CBR-{0}", rateInMb);
							}
						}
						else if( pPerI == 3 && bPerIP == 2 && IsPAL() ) {
							if( IsInterlaced() ) {
								fourCC               = "xdv3";
								compressorName = string.Format( "CYNEBEX XDCAM HD 1080i50 CBR-{0}", rateInMb);
							}
							else {
								throw new QtUnsupportedException( string.Format( "Bad HD-25, w=" + pictureWidth + " pix struct P=" + pPerI + " B=" + bPerIP + ", ntsc=" + IsNTSC() ) );
							}
						}
						else {
							throw new QtUnsupportedException( string.Format( "Bad HD-25, w=" + pictureWidth + " pix struct P=" + pPerI + " B=" + bPerIP + ", ntsc=" + IsNTSC() ) );
						}
					}
					else if( pictureWidth == 1280 ) {
						width   = 1280;
						height  = 720;
						if( pPerI == 3 && bPerIP == 2 && IsNTSC() ) {
							if( IsInterlaced() ) {
								throw new QtUnsupportedException( string.Format( "Bad HD-25, w=" + pictureWidth + " pix struct P=" + pPerI + " B=" + bPerIP + ", ntsc=" + IsNTSC() ) );
							}
							else {
								fourCC               = "xdv9";
								compressorName = string.Format( "CYNEBEX XDCAM EX 720p60-{0} NTSC", rateInMb );
							}
						}
						else if( pPerI == 3 && bPerIP == 2 && IsPAL() ) {
							if( IsInterlaced() ) {
								throw new QtUnsupportedException( string.Format( "Bad HD-25, w=" + pictureWidth + " pix struct P=" + pPerI + " B=" + bPerIP + ", ntsc=" + IsNTSC() ) );
							}
							else {
								fourCC               = "xdva";
								compressorName = string.Format( "CYNEBEX XDCAM EX 720p50-{0} PAL", rateInMb );
							}
						}
						else {
							throw new QtUnsupportedException( string.Format( "Bad HD-25, w=" + pictureWidth + " pix struct P=" + pPerI + " B=" + bPerIP + ", ntsc=" + IsNTSC() ) );
						}
					}
					else {
						throw new QtUnsupportedException( string.Format( "Bad HD-25, bad picture width w=" + pictureWidth + " pix struct P=" + pPerI + " B=" + bPerIP + ", ntsc=" + IsNTSC() ) );
					}
				}
				else if( rateInMb == 35 ) {
					if( chroma != "4_2_0" ) {
						throw new QtUnsupportedException( string.Format( "Bad HD-35, not 4:2:0(" + chroma + "), w=" + pictureWidth + " pix struct P=" + pPerI + " B=" + bPerIP + ", ntsc=" + IsNTSC() ) );
					}
					if( IsInterlaced() ) {
						if( pictureWidth == 1920 ) {
							width   = 1920;
							height  = 1080;
							if( pPerI == 4 && bPerIP == 2 && IsNTSC() ) {
								fourCC               = "xdvb";
								compressorName = string.Format( "CYNEBEX XDCAM EX 1080i-{0} NTSC", rateInMb );
							}
							else if( pPerI == 3 && bPerIP == 2 && IsPAL() ) {
								fourCC               = "xdvc";
								compressorName = string.Format( "CYNEBEX XDCAM EX 1080i-{0} PAL", rateInMb );
							}
							else {
								throw new QtUnsupportedException( string.Format( "Bad HD-35i, w=" + pictureWidth + " pix struct P=" + pPerI + " B=" + bPerIP + ", ntsc=" + IsNTSC() ) );
							}
						}
						else if( pictureWidth == 1440 ) {
							width   = 1440;
							height  = 1080;
							if( pPerI == 4 && bPerIP == 2 && IsNTSC() ) {
								fourCC               = "xdv2";
								compressorName = string.Format( "CYNEBEX XDCAM HD 1080i-{0} NTSC", rateInMb );
							}
							else if( pPerI == 3 && bPerIP == 2 && IsPAL() ) {
								fourCC               = "xdv3";
								compressorName = string.Format( "CYNEBEX XDCAM HD 1080i-{0} PAL", rateInMb );
							}
							else {
								throw new QtUnsupportedException( string.Format( "Bad HD-35i, w=" + pictureWidth + " pix struct B=" + pPerI + " P=" + bPerIP + ", ntsc=" + IsNTSC() ) );
							}
						}
						else {
							throw new QtUnsupportedException( string.Format( "Bad HD-35i, bad picture width w=" + pictureWidth + " pix struct B=" + pPerI + " P=" + bPerIP + ", ntsc=" + IsNTSC() ) );
						}
					}
					else { /* p60 or p50     */
						if( pictureWidth == 1280 ) {
							width   = 1280 ;
							height  = 720;
							if( pPerI == 3 && bPerIP == 2 ) {
								if( IsNTSC() ) {
									fourCC               = "xdv9";
									compressorName = string.Format( "CYNEBEX XDCAM EX 720p60-{0} NTSC", rateInMb )  ;
								}
								else {
									fourCC               = "xdva";
									compressorName = string.Format( "CYNEBEX XDCAM EX 720p50-{0} PAL", rateInMb );
								}
							}
							else {
								throw new QtUnsupportedException( string.Format( "Bad HD-35p, w=" + pictureWidth + " pix struct B=" + pPerI + " P=" + bPerIP + ", ntsc=" + IsNTSC() ) );
							}
						}
						else {
							throw new QtUnsupportedException( string.Format( "Bad HD-35p, bad picture width w=" + pictureWidth + " pix struct B=" + pPerI + " P=" + bPerIP + ", ntsc=" + IsNTSC() ) );
						}
					}
				}
				else if( rateInMb == 50 ) {
					if( chroma != "4_2_2" ) {
						throw new QtUnsupportedException( string.Format( "Bad HD-50, not 4:2:2(" + chroma + "), w=" + pictureWidth + " pix struct P=" + pPerI + " B=" + bPerIP + ", ntsc=" + IsNTSC() ) );
					}
					if( IsInterlaced() ) {
						if( pictureWidth == 1920 ) {
							width   = 1920;
							height  = 1080;
							if( pPerI == 4 && bPerIP == 2 && IsNTSC() ) {
								fourCC               = "xd5b";
								compressorName = string.Format( "CYNEBEX XDCAM HD422 1080i-{0} NTSC", rateInMb );
							}
							else if( pPerI == 3 && bPerIP == 2 && IsPAL() ) {
								fourCC               = "xd5c";
								compressorName = string.Format( "CYNEBEX XDCAM HD422 1080i-{0} PAL", rateInMb );
							}
							else {
								throw new QtUnsupportedException( string.Format( "Bad HD-50i 422, w=" + pictureWidth + " pix struct P=" + pPerI + " B=" + bPerIP + ", ntsc=" + IsNTSC() ) );
							}
						}
						else {
							throw new QtUnsupportedException( string.Format( "Bad HD-50i bad picture width w=" + pictureWidth + " pix struct P=" + pPerI + " B=" + bPerIP + ", ntsc=" + IsNTSC() ) );
						}
					}
					else { /* p60 or p50     */
						if( pictureWidth == 1280 ) {
							width   = 1280;
							height  = 720;
							if( pPerI == 3 && bPerIP == 2 ) {
								if( IsNTSC() ) {
									fourCC               = "xd59";
									compressorName = string.Format( "CYNEBEX XDCAM HD422 720p60-{0} NTSC", rateInMb );
								}
								else {
									fourCC               = "xd5a";
									compressorName = string.Format( "CYNEBEX XDCAM HD422 720p50-{0} PAL", rateInMb );
								}
							}
							else {
								throw new QtUnsupportedException( string.Format( "Bad HD-50p, w=" + pictureWidth + " pix struct P=" + pPerI + " B=" + bPerIP + ", ntsc=" + IsNTSC() ) );
							}
						}
						else {
							throw new QtUnsupportedException( string.Format( "Bad HD-50p, bad picture width w=" + pictureWidth + " pix struct P=" + pPerI + " B=" + bPerIP + ", ntsc=" + IsNTSC() ) );
						}
					}
				}
				else {
					throw new QtUnsupportedException(string.Format("Bad HD bit rate " + rateInMb + " Mbps, w=" + pictureWidth + " pix struct P=" + pPerI + " B=" + bPerIP + ", ntsc=" + IsNTSC()));
				}
			}
			else {
				throw new QtUnsupportedException( "MOV generation for SD MPEG is not supported" );
			}
		}
		//-------------------------------------------------------------------------------------------
		private void SetAvciInfo() {
			// "avc1" is only a starting value. Each supported branch below replaces it, and the
			// other branches throw.
			fourCC = "avc1";
			chunkSizeInFrames = 15;
			// GetMbitRate groups the rate into bands. For example, 112 Mb/s counts as 100, so
			// small variations in measured rate still land on a supported value.
			uint rateInMb = GetMbitRate();
			// Each rate, scan and format combination has a fixed frame byte size. This is what
			// lets MakeFourCC compute chunkSizeInBytes.
			if( rateInMb == 50 ) {
				if( IsInterlaced() ) {
					width = 1440;
					height = 1080;
					if( IsNTSC() ) {
						fourCC         = "ai56";
						sampleSize     = 232960;
						compressorName = "CYNEBEX AVC-I 50 1080i60 NTSC";
					}
					else {
						fourCC         = "ai55";
						sampleSize     = 281088;
						compressorName = "CYNEBEX AVC-I 50 1080i50 PAL";
					}
				}
				else {
					width = 960;
					height = 720;
					if( IsNTSC() ) {
						fourCC         = "ai5p";
						sampleSize     = 116736;
						compressorName = "CYNEBEX AVC-I 50 720p60 NTSC";
					}
					else{
						fourCC         = "ai5q";
						sampleSize     = 140800;
						compressorName = "CYNEBEX AVC-I 50 720p50 PAL";
					}
				}
			}
			else if( rateInMb == 100 ) {
				if( IsInterlaced() ) {
					width = 1920;
					height = 1080;
					if( IsNTSC() ) {
						fourCC         = "ai16";
						sampleSize     = 472576;
						compressorName = "CYNEBEX AVC-I 100 1080i60 NTSC";
					}
					else {
						fourCC         = "ai15";
						sampleSize     = 568832;
						compressorName = "CYNEBEX AVC-I 100 1080i50 PAL";
					}
				}
				else {
					width = 1280;
					height = 720;
					if( IsNTSC() ) {
						fourCC         = "ai1p";
						sampleSize     = 236544;
						compressorName = "CYNEBEX AVC-I 100 720p60 NTSC";
					}
					else{
						fourCC         = "ai1q";
						sampleSize     = 284672;
						compressorName = "CYNEBEX AVC-I 100 720p50 PAL";
					}
				}
			}
			else if( rateInMb == 200 ) {
				// The 200 band is accepted only for progressive scan.
				if( ! IsInterlaced() ) {
					width = 1920;
					height = 1080;
					if( IsNTSC() ) {
						fourCC         = "ai13";
						sampleSize     = 472576;
						compressorName = "CYNEBEX AVC-I 100 1080p60 NTSC";
					}
					else {
						fourCC         = "ai12";
						sampleSize     = 568832;
						compressorName = "CYNEBEX AVC-I 100 1080p50 PAL";
					}
				}
				else {
					// This case is reported with QtWarningException, not QtErrorException.
					throw new QtWarningException( string.Format( "Bad AVC-I bit rate {0}", rateInMb ) );
				}
			}
			else {
				throw new QtWarningException( string.Format( "Bad AVC-I bit rate {0}", rateInMb ) );
			}
			return;
		}
		//-------------------------------------------------------------------------------------------
		private void SetDnxHdInfo() { // AVdn	
			fourCC = "AVdn";
			chunkSizeInFrames = 15;
			// Interlaced streams are taken as 1920 × 1080 and progressive ones as 1280 × 720. The
			// frame size comes from DnxUtil using the bit rate and that height.
			if( IsInterlaced() ) {
				width = 1920;
				height = 1080;
				sampleSize = (int) DnxUtil.GetFrameSize( GetBitRate(), height );
				if( IsNTSC() ) {
					compressorName = "CYNEBEX AVID DNxHD 1080i60 NTSC";
				}
				else{
					compressorName = "CYNEBEX AVID DNxHD 1080i50 PAL";
				}
			}
			else {
				width = 1280;
				height = 720;
				sampleSize = (int) DnxUtil.GetFrameSize( GetBitRate(), height );
				if( IsNTSC() ) {
					compressorName = "CYNEBEX AVID DNxHD 720p60 NTSC";
				}
				else{
					compressorName = "CYNEBEX AVID DNxHD 720p50 PAL";
				}
			}
			return;
		}

		//-------------------------------------------------------------------------------------------
		private void SetProResInfo() {
			chunkSizeInFrames = 15;
			// This local variable hides the bitRate field but holds the same value, returned by
			// GetBitRate.
			uint bitRate = GetBitRate();
			// Only a width of 1920 gives 1080 lines. Any other width, such as 1280, gets 720.
			width = (uint) pictureWidth;
			if( width == 1920 ) {
				height  = 1080;
			}
			else {
				height  = 720;
			}
			// Exact rates are required, so only the four values below are accepted. SetBitRate
			// rounding to 10 b/s leaves them unchanged; for example, 45,000,000 + 5 rounds back to
			// 45,000,000.
			if( bitRate == 45000000 ) {
				compressorName = "CYNEBEX ProRes 422 Proxy";
				fourCC = "apco";
			}
			else if( bitRate == 100000000 ) {
				compressorName = "CYNEBEX ProRes 422 LT";
				fourCC = "apcs";
			}
			else if( bitRate == 147000000 ) {
				compressorName = "CYNEBEX ProRes 422";
				fourCC = "apcn";
			}
			else if( bitRate == 220000000 ) {
				compressorName = "CYNEBEX ProRes 422 HQ";
				fourCC = "apch";
			}
			else {
				// This throws a plain Exception, not one of the Qt exception types.
				throw new Exception( string.Format( "Unsupported ProRes bitrate {0}", bitRate ) );
			}
			return;
		}

		//-------------------------------------------------------------------------------------------
		public void SetDefinition( string v1 ) { 
			definition = v1; 
		}
		public bool IsHD() { 
			return definition == "HD";
		}
		public bool IsSD() {
			return ! IsHD();
		}
		//-------------------------------------------------------------------------------------------
		public void SetCompressionType( string v1 ) {
			compressionType = v1;
		}
		public void SetBitRate( uint v1 ) {
			// 	Round the bit rate to the nearest 10 b/s.
			bitRate = v1;
			// For example, 17,499,996 + 5 = 17,500,001, and truncating to tens gives 17,500,000.
			bitRate += 5;
			bitRate = (bitRate / 10)* 10;
		}
		public void SetAbsoluteBitRate( uint v1 ) {
			// 	Don't round bitrate.
			bitRate = v1;
		}
		public uint GetBitRate() {
			return bitRate;
		}
		public uint GetMbitRate() {
			// Whole Mb/s, truncated. The bands below map 0–74 to 50, 75–149 to 100 and 150–249 to
			// 200. Values of 250 or more are returned unchanged.
			uint mBitsPerSecond = GetBitRate()/1000000; // bit rate in Mb/s.
			if( mBitsPerSecond < 75 ) {
				mBitsPerSecond = 50;
			}
			else if( mBitsPerSecond < 150 ) {
				mBitsPerSecond = 100;
			}
			else if( mBitsPerSecond < 250 ) {
				mBitsPerSecond = 200;
			}
			return mBitsPerSecond;
		}
		//-------------------------------------------------------------------------------------------
		public bool IsConstantBitRate() { 
			return constantBitRate; 
		}
		//-------------------------------------------------------------------------------------------		
		public void SetAspectRatio( string aspect ) {
			aspectRatio = aspect;
		}
		public void SetAspectRatioV2( string aspect ) {
			// Only the exact strings "true" and "false" are mapped. Anything else stores the empty
			// string, which CreateTapt rejects with QtErrorException for the SD fourCCs.
			if( aspect == "true" ) {
				aspectRatio = "9x16";
			}
			else if( aspect == "false" ) {
				aspectRatio = "3x4";
			}
			else {
				aspectRatio = "";
			}
		}
		public bool AspectIs3x4() {
			return aspectRatio == "3x4";
		}
		public bool AspectIs9x16() {
			return aspectRatio == "9x16";
		}
		//-------------------------------------------------------------------------------------------
		public void SetChroma( string chromaValue ) {
			// A three-character value such as "420" becomes "4_2_0". Any other length, including
			// an already converted "4_2_0", is stored as is.
			if( chromaValue.Length == 3 ) {
				chroma = chromaValue[0] + "_" + chromaValue[1] + "_" + chromaValue[2];
			}
			else {
				chroma = chromaValue;
			}
		}
		public bool ChromaIs422() {
			return chroma == "4_2_2";
		}
		public bool ChromaIs420() {
			return chroma == "4_2_0";
		}
		public void SetGopStructure( string gopStruct ) {
			gopStructure = gopStruct;
		}
		public bool GopIsClosed() {
			return gopStructure == "GopClosedEnd";
		}
		public bool GopIsOpen() {
			return ! GopIsClosed();
		}
		public void SetIPerGop( string iPerGopStr ) {
			// Convert.ToInt32 throws FormatException for non-numeric text and returns 0 for a null
			// string. The same holds for the other two GOP setters.
			iPerGop = Convert.ToInt32( iPerGopStr );
		}
		public int GetIPerGop() {
			return iPerGop;
		}
		public void SetPPerIPix( string pPerIPixStr ) {
			pPerI = Convert.ToInt32( pPerIPixStr );
		}
		public int GetPPerIPix() {
			return pPerI;
		}
		public void SetBPerIPPix( string bPerIPPixStr ) {
			bPerIP = Convert.ToInt32( bPerIPPixStr );
		}
		public int GetBPerIPPix() {
			return bPerIP;
		}
		//----------------------------------------------------------------------------
		public override Tapt CreateTapt() {
			// The switch picks three dimension atoms per fourCC. A fourCC not listed, such as
			// "AVdn", leaves all three null, and no tapt is returned.
			Tapt tapt            = null;
			Clef clef            = null;
			Prof prof            = null;
			Enof enof            = null;
			switch( fourCC ) {
				case "dvc ":
				case "dv5n":
					// For these SD fourCCs, both the SetAspectRatio and SetAspectRatioV2 spellings
					// are accepted.
					if( aspectRatio == "3x4" || aspectRatio == "Default" || aspectRatio == "false" ) {
						clef = new Clef( 640.0,  height );
						prof = new Prof( 654.545456,  height );
						enof = new Enof( width,  height );
					}
					else if( aspectRatio == "9x16" || aspectRatio == "true" ) {
						clef = new Clef( 853.333328,  height );
						prof = new Prof( 872.72728,  height );
						enof = new Enof( width,  height );
					}
					else {
						throw new QtErrorException(string.Format("Bad aspect ratio {0}", aspectRatio));
					}
					break;
				case "dvpp":
				case "dv5p":
				case "dvcp":
					if(  aspectRatio == "3x4" || aspectRatio == "Default" || aspectRatio == "false"  ) {
						clef = new Clef( 768.0, height );
						prof = new Prof( 786.666672, height );
						enof = new Enof( width, height );
					}
					else if(  aspectRatio == "9x16" || aspectRatio == "true"  ) {
						clef = new Clef( 1024.0, height );
						prof = new Prof( 1048.88888,  height );
						enof = new Enof( width,  height );
					}
					else {
						throw new QtErrorException(string.Format("Bad aspect ratio {0}", aspectRatio));
					}
					break;
				case "dvh6":
				case "dvh5":
				case "ai16":
				case "ai15":
				case "ai12":
				case "ai13":
					clef = new Clef(1888.0, 1062.0 );
					prof = new Prof(1920.0, height );
					enof = new Enof(width, height );
					break;
				case "dvhp":
				case "dvhq":
				case "ai1p":
				case "ai1q":
					clef = new Clef(1248.0, 702.0 );
					prof = new Prof(1280.0, height );
					enof = new Enof(width, height );
					break;
				case  "mx3p":
				case  "mx4p":
				case  "mx5p":
				case  "mx3n":
				case  "mx4n":
				case  "mx5n":
					// In the 4:3 case all three atoms use the coded size. In the wide case, NTSC
					// uses 864 × 486 against a 720-wide encoding; 864 / 486 is 16 / 9.
					if(  aspectRatio == "false" || aspectRatio == "3x4" || aspectRatio == "Default"  ) {
						clef = new Clef( width,  height );
						prof = new Prof( width,  height );
						enof = new Enof( width,  height );
					}
					else if(  aspectRatio == "true" || aspectRatio == "9x16"  ) {
						if( fourCC == "mx3n" || fourCC == "mx4n" || fourCC == "mx5n" ) {
							clef = new Clef( 864.0, 486.0 );
							prof = new Prof( 864.0, 486.0 );
							enof = new Enof( 720.0, 486.0 );
						}
						else {
							clef = new Clef( 1024.0, 576.0 );
							prof = new Prof( 1024.0, 576.0 );
							enof = new Enof( 720.0, 576.0 );
						}
					}
					else {
						throw new QtErrorException(string.Format("Bad aspect ratio {0}", aspectRatio));
					}
					break;
				case "hdv5":
				case "hdv1":
				case "hdva":
				case "hdv9":
					clef = new Clef( 1248.0, 702.0 );
					prof = new Prof( width,  height );
					enof = new Enof( width,  height );
					break;
				case "hdv3":
				case "hdv2":
				case "hdv7":
				case "hdv8":
					clef = new Clef( 1888.0, 1062.0 );
					prof = new Prof( 1920.0, height );
					enof = new Enof( width, height );
					break;
				case "xdva":
				case "xdv9":
				case "xdv5":
				case "xdv1":
					clef = new Clef( 1248.0, 702.0 );
					prof = new Prof( width, height );
					enof = new Enof( width, height );
					break;
				case "xdvc":
				case "xdvb":
				case "xdve":
				case "xdvf":
					clef = new Clef( 1888.0, 1062.0 );
					prof = new Prof( 1920.0, height );
					enof = new Enof( width, height );
					break;
				case "xdv3":
				case "xdv2":
				case "xdv7":
				case "xdv8":
					clef = new Clef( 1888.0, 1062.0 );
					prof = new Prof( 1920.0, height );
					enof = new Enof( width, height );
					break;
				case "xd5a":
				case "xd59":
					clef = new Clef( 1248.0, 702.0 );
					prof = new Prof( width, height );
					enof = new Enof( width, height );
					break;
				case "xd5c":
				case "xd5b":
				case "xd5e":
				case "xd5f":
					clef = new Clef( 1888.0, 1062.0 );
					prof = new Prof( 1920.0, height );
					enof = new Enof( width, height );
					break;
				case "ai56":
				case "ai55":
					clef = new Clef( 1888.0, 1062.0 );
					prof = new Prof( 1920.0, height );
					enof = new Enof( width, height );
					break;
				case "ai5p":
				case "ai5q":
					clef = new Clef( 1248.0, 702.0 );
					prof = new Prof( 1280.0, height );
					enof = new Enof( width, height );
					break ;
				case "apcn":
				case "apcs":
				case "apch":
				case "apco":
					clef = new Clef( width, height );
					prof = new Prof( width, height );
					enof = new Enof( width, height );
					break;
			}
			// Every matching case sets all three atoms together, so this test is true exactly when
			// the fourCC matched a case.
			if( clef != null || prof != null || enof != null ) {
				tapt = new Tapt();
				tapt.AddAtom( clef );
				tapt.AddAtom( prof );
				tapt.AddAtom( enof );
			}
			return tapt;
		}
		//----------------------------------------------------------------------------
		public bool IsIFrameOnly() {
			// With the defaults (1, 0, 0) this returns true. An iPerGop of 0 makes it false even
			// with no P or B frames.
			if( iPerGop > 0 && pPerI == 0 && bPerIP == 0 ) { 
				return true;
			}
			return false;
		}
		//----------------------------------------------------------------------------
		public override Stbl CreateStbl() {
			// Don't let the media out point go past the last frame of the index file.
			if( GetReferentialToStartInFrames( lastFrame+1 ) < GetMediaOutFrames() ) {
				SetMediaOutWithFrames( lastFrame+1 );
			}
			// Constant bit-rate tracks can compute every offset from one frame size. Other tracks
			// need every index entry.
			if( constantBitRate ) {
				return CreateStblFixed();
			}
			else {
				return CreateStblVariable();
			}
		}
		//----------------------------------------------------------------------------
		public Stbl CreateStblFixed() {
			Stbl stbl      = new Stbl();
			Stts stts;
			Stsc stsc;
			Stsz stsz;
			Stco stco;
			Stsd stsd      = CreateStsd();
			int sampleSize;
			uint awareSize  = 0;

			// For example, an actual size of 122000 against a nominal 120000 gives awareSize 2000.
			// Each chunk offset then skips 2000 bytes and its length is reduced by the same
			// amount.
			if( actualSampleSize != 0 ) {
				sampleSize = actualSampleSize;
				awareSize = (uint) (sampleSize - this.sampleSize );
			}
			else {
				sampleSize = this.sampleSize;
			}

			stbl.FirstFrameInTrak              = 0;
			stbl.FirstPlayableFrameInTrakShifted = GetMediaInFramesShifted();
			stbl.LastFrameInTrak               = GetMediaOutFrames();
			stbl.LastPlayableFrameInTrakShifted = GetDurationShifted();
			stts                                = CreateStts();
			// These are kept in base fields because OutputFrame later maps frames to chunks
			// through them.
			stscAtom = stsc = CreateStsc();
			stszAtom = stsz = CreateStsz();
			stcoAtom = stco = CreateStco();
			uint numberOfSamples = GetMediaOutFrames();
			// One stts entry covers every sample with the same duration, the unit size.
			stts.SetUnitSize( timeShift );
			stts.AddValues( TimeShift( numberOfSamples ) / stts.GetUnitSize(), stts.GetUnitSize() );
			// For example, 100 samples in 15-frame chunks give 6 full chunks and a remainder of
			// 10.
			int indexOfCurrentChunk = (int)numberOfSamples / (int)chunkSizeInFrames;
			int remainder = (int) numberOfSamples - indexOfCurrentChunk * (int) chunkSizeInFrames;
			// Fewer samples than one chunk become a single short chunk. remainder equals
			// numberOfSamples here, because indexOfCurrentChunk is 0.
			if( numberOfSamples < chunkSizeInFrames ) {
				stsc.AddValues( 1, numberOfSamples, 1 );
				countFullChunks = 0;
				finalChunkSize = remainder * sampleSize;
			}
			else {
				// The first stsc entry applies 15 frames to chunk 1 onward. In the example, a
				// second entry starting at chunk 7 switches to 10 frames.
				stsc.AddValues( 1, (uint) chunkSizeInFrames, 1 );
				countFullChunks = indexOfCurrentChunk;
				if( remainder > 0 ) {
					stsc.AddValues( (uint) ( indexOfCurrentChunk + 1 ), (uint) remainder, 1 );
					finalChunkSize = remainder * sampleSize;
				}
			}
			// The stsz uses the nominal size even when actualSampleSize differs.
			stsz.sampleSize = (uint) this.sampleSize;
			stsz.SetNumberOfEntries( numberOfSamples );
			long calculatedOffset = 0;
			// The number of chunks is the full chunks plus one partial chunk when there is a
			// remainder. In the example that is 7.
			int countBufferedChunks = indexOfCurrentChunk;
			if( remainder > 0 ) { countBufferedChunks = countBufferedChunks + 1; }
			uint bufferSize = (uint) (sampleSize * (int) chunkSizeInFrames);
			long sampleLength = numberOfSamples * sampleSize;
			maximumBufferSizeNeeded = bufferSize;
			// Offsets step by a whole chunk each time. In the example, 100 × 120000 = 12,000,000
			// bytes gives six chunks of 1,800,000 and a last chunk of the remaining 1,200,000.
			for( int i = 0; i < countBufferedChunks; i++ ) {
				if( sampleLength < bufferSize ) {
					stco.AddValues( calculatedOffset+awareSize, (uint) sampleLength-awareSize );
				}
				else {
					stco.AddValues( calculatedOffset+awareSize, bufferSize - awareSize );
				}
				calculatedOffset += bufferSize;
				sampleLength -= bufferSize;
			}
			stbl.AddAtom( stsd );
			stbl.AddAtom( stts );
			stbl.AddAtom( stsc );
			stbl.AddAtom( stsz );
			stbl.AddAtom( stco );
			return stbl;
		}
		//----------------------------------------------------------------------------
		public Stbl CreateStblVariable() {
			Stbl stbl      = new Stbl();
			Stts stts;
			Stsc stsc;
			Stsz stsz;
			Stco stco;
			Stsd stsd      = CreateStsd();
			Ctts ctts      = null;
			Cslg cslg	   = null;
			Stss stss	   = null;
			Stps stps      = null;
			Sdtp sdtp      = null;

			bool iOnly     = IsIFrameOnly();
			int bCount      = 0;

			stts           = CreateStts();
			stscAtom = stsc = CreateStsc();
			stszAtom = stsz = CreateStsz();
			stcoAtom = stco = CreateStco();
			// Because of this reset, the long-GOP path below always writes stps, starts stss at
			// sample 1, and adds stss entries only at the 2000-frame checkpoints.
			doLargeStss = false;

			VideoIndexInfo vii;
			long totalLength         = 0; // Bytes
			uint nChunks             = 0;
			uint nBytesInChunk       = 0;
			uint nframesInLastChunk = 0;
			uint nframesInThisChunk = 0;
			stts.SetUnitSize( timeShift );
			uint nextCheckpoint = 2000;
			uint nFrames       = firstFrame; // The index file can start with a frame number other than zero.
			SetMinMediaInWithFrames( nFrames );
			// This is the frame count to read from the index. The long-GOP path may add one frame
			// below.
			uint numFrames     = GetDurationOfMedia();  // The frame count of the index file.
			uint refToStartFromIndex = GetReferentialToStartInFrames( idxReader.LastFrame );
			if( ! iOnly ) {
				// When the index reaches or passes the media out point, long-GOP tracks read one
				// frame more than the media duration.
				if( refToStartFromIndex >= GetMediaOutFrames() ) {
					numFrames++;
				}
				ctts                     = new Ctts();
				cslg                     = new CslgInterlaced();
				// This early shift is replaced after the loop by the largest B run counted in
				// ctts.
				if( 2 != bPerIP ) { cslg.SetBFrameShift( bPerIP ); }
				cslg.SetDisplayEndTime( TimeShift( numFrames ) );
				stss                     = new Stss();
				if( ! doLargeStss ) {
						stss.AddValues( 1 );
						stps = new Stps();
				}
				sdtp                     = new Sdtp();
				// The long-GOP stts covers numFrames, while the I-only stts covers the media out
				// duration.
				stts.AddValues( TimeShift( numFrames ) / stts.GetUnitSize(), stts.GetUnitSize() );
			}
			else {
				stts.AddValues( GetMediaOutFramesShifted() / stts.GetUnitSize(), stts.GetUnitSize() );
			}
			// A sampleSize of 0 means per-frame sizes follow through AddValues in the loop.
			stsz.sampleSize = 0;
			for( uint i = 0; i < numFrames; i++ ) {
				if( AbortIndexFileCreation ) {
					throw new QtWarningException ("Asset being deleted.  Aborting reference file creation.");
				}
				vii = idxReader.GetNext();
				// Every indexed frame must have a nonzero size. Otherwise the build stops and
				// names the frame.
				if( vii.frameSize == 0 ) {
					throw new QtWarningException( string.Format( "Index entry has a zero size for frame {0}", i ) );
				}
				// Each I-only chunk gets its own stsc entry, even when the frame count repeats.
				// The next chunk starts where this frame ends, at offset plus size.
				if( iOnly ) {
					stsz.AddValues( vii.frameSize );
					nBytesInChunk += vii.frameSize;
					nframesInThisChunk = nframesInThisChunk +1;
					if( nframesInThisChunk >= chunkSizeInFrames ) {
						stsc.AddValues( nChunks+1, nframesInThisChunk, 1 );
						stco.AddValues( totalLength, nBytesInChunk );
						if( nBytesInChunk > maximumBufferSizeNeeded ) {
							maximumBufferSizeNeeded = nBytesInChunk;
						}
						nBytesInChunk = 0;
						nChunks++;
						nframesInThisChunk = 0;
						totalLength = vii.frameOffset + vii.frameSize;
					}
				} // End I-Only media processing
				else { // Long GOP media: a new chunk starts at each I frame.
					if( vii.pictureType == MpegPixType.IFrame ) {
						if( nframesInThisChunk != 0 ) {
							if( nframesInThisChunk != nframesInLastChunk ) {
								stsc.AddValues( nChunks+1, nframesInThisChunk, 1 );
								nframesInLastChunk = nframesInThisChunk;
							}
							stco.AddValues( totalLength, nBytesInChunk );
							if( nBytesInChunk > maximumBufferSizeNeeded ) {
								maximumBufferSizeNeeded = nBytesInChunk;
							}
							nBytesInChunk = 0;
							nChunks++;
							nframesInThisChunk = 0;
							totalLength = vii.frameOffset;
							if( ! doLargeStss ) {
								// Sample numbers are 1-based, so frame i is recorded as i + 1.
								stps.AddValues( i+1 );
							}
							if( i+1 > nextCheckpoint ) {
								stss.AddValues( i+1 );
								nextCheckpoint += 2000;
							}
						}
						sdtp.AddValues( SampleDependency.IsKey );
						if( doLargeStss ) {
							stss.AddValues( i+1 );
						}
						ctts.AddIorP();
						if( bCount > 0 ) {
							bCount = 0;
						}
					}
					else if( vii.pictureType == MpegPixType.PFrame ) {
						sdtp.AddValues( SampleDependency.EarlierDisplayTimesAllowed );
						ctts.AddIorP();
						if( bCount > 0 ) {
							bCount = 0;
						}
					}
					else if( vii.pictureType == MpegPixType.BFrame ) {
						sdtp.AddValues( SampleDependency.IsNotDependedOnByOthers );
						bCount++;
						ctts.AddB();
						if( bCount >= bPerIP ) {
							bCount = 0;
						}
					}
					else {
						throw new QtWarningException( string.Format( "Bad Mpeg pix type {0} in index file", vii.pictureType ) );
					}
					stsz.AddValues( vii.frameSize );
					nBytesInChunk += vii.frameSize;
					nframesInThisChunk++;
				} // End long GOP media processing.
			} // End index iteration from 0..numFrames
			// This flushes the last partial chunk. In I-only media, nframesInLastChunk stays 0, so
			// the stsc entry is always written. When the frame count is an exact multiple of 15,
			// nothing is left to flush.
			if( nframesInThisChunk > 0 ) {
				if( nframesInThisChunk != nframesInLastChunk ) {
					stsc.AddValues( nChunks+1, nframesInThisChunk, 1 );
				}
				stco.AddValues( totalLength, nBytesInChunk );
				if( nBytesInChunk > maximumBufferSizeNeeded ) {
					maximumBufferSizeNeeded = nBytesInChunk;
				}
			}
			if( ctts != null ) {
				ctts.AddFlush();
			}
			if( cslg != null ) {
				cslg.SetBFrameShift( ctts.MaxBCount );
			}
			// The last frame is numFrames, including the possible extra frame added above, rather
			// than the media out value used by the fixed builder.
			stbl.FirstFrameInTrak              = 0;
			stbl.FirstPlayableFrameInTrakShifted = GetMediaInFramesShifted();
			stbl.LastFrameInTrak               = numFrames;
			stbl.LastPlayableFrameInTrakShifted = GetDurationShifted();
			// The atoms are added in a fixed order. For I-only media, ctts, cslg, stss, stps and
			// sdtp are still null when passed.
			stbl.AddAtom( stsd );
			stbl.AddAtom( stts );
			stbl.AddAtom( ctts );
			stbl.AddAtom( cslg );
			stbl.AddAtom( stss );
			stbl.AddAtom( stps );
			stbl.AddAtom( sdtp );
			stbl.AddAtom( stsc );
			stbl.AddAtom( stsz );
			stbl.AddAtom( stco );

			return stbl;
		}
		//------------------------------------------------------------------------
		public override Stsd CreateStsd() {
			VideoStsd stsd = new VideoStsd();
			Colr colr      = null;
			Fiel fiel      = null;
			Pasp pasp      = null;
			Clap clap      = null;
			ACLR aclr      = null;
			APRG aprg      = null;
			ARES ares      = null;

			// These values are set for every fourCC. The codec branches below override some of
			// them and pick the extension atoms.
			stsd.SetFormat( fourCC );
			stsd.SetSubVersion( 1 );
			stsd.SetSubRevision( 1 );
			stsd.SetTemporalQuality( 0 );
			stsd.SetSpatialQuality( 0x200 );
			stsd.SetWidth( width );
			stsd.SetHeight( height );
			stsd.SetHorizontalResolution( 72 );
			stsd.SetVerticalResolution( 72 );
			stsd.SetDataSize( 0 );
			stsd.SetFrameCount( 1 );
			stsd.SetCompressorName( compressorName );
			stsd.SetColorDepth( 24 );
			stsd.SetColorTableId( 0xFFFF );
			SpacerAtom spacer = null;
			// The four dv100 fourCCs pick their pasp and clap by scan: the 720p atoms when
			// progressive and the 1080i atoms otherwise.
			if( fourCC == "dvh6" || fourCC == "dvh5" || fourCC == "dvhp" || fourCC == "dvhq" ) {
				colr = new ColrHD();
				fiel = new Fiel( IsProgressive() );
				if( IsProgressive() ) {
					pasp = new PaspDV100_720p();
					clap = new ClapDV100_720p( IsNTSC() );
				}
				else {
					pasp = new PaspDV100_1080i();
					clap = new ClapDV100_1080i( IsNTSC() );
				}
				spacer = new SpacerAtom();
			}
			else if( fourCC == "AVdn" ) {
				// For this fourCC the sub-version carries the compression id from DnxUtil, based
				// on bit rate, height and the 10-bit flag. The same id goes into ARES, and colr,
				// fiel, pasp and clap are left null.
				uint compressionId = DnxUtil.GetCompressionId( GetBitRate(), height, dnx10Bit );
				stsd.SetSubVersion( compressionId );
				stsd.SetSubRevision( 8 );
				stsd.SetSpatialQuality( 0x300 );
				stsd.SetVendor( 0x47562020 );
				aclr = new ACLR();
				aprg = new APRG( IsProgressive() );
				ares = new ARES( );
				ares.CompressionId = compressionId;
				ares.SetDimensions( width, height );
				spacer = new SpacerAtom();
			}
			else if( fourCC.StartsWith( "hdv" ) || fourCC.StartsWith( "xd" ) ) {
				colr = new ColrHD();
				fiel = new Fiel( IsProgressive() );
				stsd.SetTemporalQuality( 512 );
				pasp = new PaspHd( width, height );
				clap = new ClapHd( width, height );
				spacer = new SpacerAtom();
			}
			else if( fourCC.StartsWith( "ai" ) ) {
				colr = new ColrHD();
				fiel = new Fiel( IsProgressive() );
				pasp = new PaspAVCI( width, height );
				// Only "ai5" fourCCs use the 50 clap. Every other "ai" fourCC, including ai12 and
				// ai13, uses the 100 clap.
				if( fourCC.StartsWith( "ai5" ) ) {
					clap = new ClapAVCI50( width, height );
				}
				else {
					clap = new ClapAVCI100( width, height );
				}
				spacer = new SpacerAtom();
			}
			else if ( ( fourCC.Equals( "apcn" ) || fourCC.Equals( "apch" ) || fourCC.Equals( "apcs" ) || fourCC.Equals( "apco" ) ) ) {
				colr = new ColrHD();
				fiel = new Fiel( IsProgressive() );
				pasp = new PaspProRes( width, height );
				clap = new ClapProRes( width, height );
				spacer = new SpacerAtom();
			}
			else {
				colr = new ColrDvSD( IsNTSC() );
				fiel = new Fiel( IsProgressive() );
				fiel.SetFieldOrdering( FieldOrderingType.TopDisplayedBottomStoredFirst );
				pasp = new PaspDvSD( IsNTSC(), AspectIs9x16() );
				clap = new ClapDvSD( IsNTSC() );
				spacer = new SpacerAtom();
			}
			// The extension atoms are added in a fixed order. Atoms a branch leaves null are still
			// passed.
			stsd.AddAtom( clap );
			stsd.AddAtom( pasp );
			stsd.AddAtom( colr );
			stsd.AddAtom( fiel );
			stsd.AddAtom( aclr );
			stsd.AddAtom( aprg );
			stsd.AddAtom( ares );
			stsd.AddAtom( spacer );
			return stsd;
		}

		//----------------------------------------------------------------------------
		public override uint GetFieldsPerFrame() {
			return idxReader.FieldsPerFrame;
		}


		/// <summary>
		/// Changing the fields per frame changes how the reader numbers its frames, so the first
		/// and last frames are read again. This must happen before CreateStbl clamps the media out
		/// point against lastFrame.
		/// </summary>
		public override void SetFieldsPerFrame(uint fieldsPerFrame) {
			idxReader.FieldsPerFrame = fieldsPerFrame;
			firstFrame = idxReader.FirstFrame;
			lastFrame = idxReader.LastFrame;
		}
		//-------------------------------------------------------------------------------------
		// The copy into the movie file is done chunk by chunk,
		// from the media file to the movie file.
		public override void OutputFrame( uint frameNumber, ref long location )
		{
			// The chunk comes from the stsc built by CreateStbl. A frame whose chunk is not above
			// currentChunk copies nothing, so frames have to arrive in increasing order.
			uint chunkNumber = stscAtom.GetChunkFromSample( frameNumber );
			if( currentChunk < chunkNumber ) {
				long offset = stcoAtom.GetOffset( chunkNumber );
				uint size = stcoAtom.GetLength( chunkNumber );  // chunk size

				trackStream.Seek( offset, System.IO.SeekOrigin.Begin ); // Seek on the media file
				// workSize is the number of bytes actually read, and only that many are written.
				int workSize = trackStream.Read( buffer, 0, (int) size);

				movieStream.Seek( location, System.IO.SeekOrigin.Begin ); // Seek on the movie file
				movieStream.Write( buffer, 0, workSize );
				// After copying, the stco entry holds the chunk's position in the movie file
				// instead of its offset in the media file.
				stcoAtom.SetOffset( chunkNumber, location ); // Set the chunk offset in the movie
				// The write position moves on by the stored chunk length, not by workSize.
				location = location + stcoAtom.GetLength( chunkNumber ); // and the cumulative location
				currentChunk = chunkNumber;
			}
			return;
		}
	}
}
