/*
 * Writes a video sample description and the optional child atoms that describe its picture.
 * VideoStsd stores header values through setters and writes 70 bytes after the base Stsd part.
 * Colr, Fiel, Pasp and Clap each write a fixed-size body. Their subclasses only choose preset
 * field values from flags or frame dimensions in their constructors, and sizes they do not list
 * keep the base defaults.
 */
namespace IxmeZo.Seltaro.QtCreator
{
	public class VideoStsd : Stsd
	{
		public VideoStsd()
		{
			SetSubVersion(1);
			SetSubRevision(1);
			// 70 is the span DoOutputBasicFixedPart fills: the last write puts two bytes at offset
			// 68.
			optionalFixed = 16 + 12 + 42;
		}

		public void	SetTemporalQuality(uint v)
		{
			temporalQuality = v;
		}
		public void	SetSpatialQuality(uint v)
		{
			spatialQuality = v;
		}
		public void	SetWidth(uint v)
		{
			// The cast keeps only the low 16 bits, for example 70000 becomes 4464; height and the
			// other ushort setters behave the same way.
			width = (ushort)v;
		}
		public void	SetHeight(uint v)
		{
			height = (ushort)v;
		}
		public void SetHorizontalResolution(uint v)
		{
			horizontalResolution = v;
		}
		public void SetVerticalResolution(uint v)
		{
			verticalResolution = v;
		}
		public void SetDataSize(uint v)
		{
			dataSize = v;
		}
		public void SetFrameCount(uint v)
		{
			frameCount = (ushort)v;
		}
		public void	SetCompressorName(string v)
		{
			compressorName = v;
		}
		public void	SetColorDepth(uint v)
		{
			colorDepth = (ushort)v;
		}
		public void SetColorTableId(uint v)
		{
			colorTableId = (ushort)v;
		}
		public void SetVendor(uint v)
		{
			vendor = v;
		}

		public override long DoOutputBasicFixedPart(long location)
		{
			long		loc = 0;

			long n = base.DoOutputBasicFixedPart(location);
			location += n;
			loc += n;

			OutputTwo(location, subVersion);
			OutputTwo(location + 2, subRevision);
			OutputLong(location + 4, vendor);
			OutputLong(location + 8, temporalQuality);
			OutputLong(location + 12, spatialQuality);
			OutputTwo(location + 16, width);
			OutputTwo(location + 18, height);
			// Both resolutions go through Shift with 16 before being cut to 32 bits, the same
			// conversion SoundStsd applies to its sample rate.
			OutputLong(location + 20, (uint)Shift(horizontalResolution, 16));
			OutputLong(location + 24, (uint)Shift(verticalResolution, 16));
			OutputLong(location + 28, dataSize);
			OutputTwo(location + 32, frameCount);
			// The compressor name has the slot from offset 34 up to 65, 32 bytes in all, before
			// colorDepth at 66.
			OutputLenString(location + 34, compressorName);
			OutputTwo(location + 66, colorDepth);
			OutputTwo(location + 68, colorTableId);
			loc += optionalFixed;
			return loc;
		}

		uint			temporalQuality = 0;
		uint			spatialQuality = 0;
		uint			width = 0;
		uint			height = 0;
		uint			horizontalResolution = 0;
		uint			verticalResolution = 0;
		uint			dataSize = 0;

		uint			vendor = 1634758764;		// 'appl'
		ushort			frameCount = 1;
		string			compressorName = "";
		ushort			colorDepth = 1;
		ushort			colorTableId = 0xffff;
	}

	public class Colr : BaseAtom
	{
		public Colr()
		{
			name = "colr";
			// 10 bytes are the four-character "nclc" tag followed by three 2-byte indices.
			baseLength = 10;
		}
		public override long DoOutputBasicFixedPart(long location)
		{
			OutputString(location, "nclc");
			// The indices are uint fields but each is written as two bytes, so only values up to
			// 65535 fit.
			OutputTwo(location + 4, primariesIndex);
			OutputTwo(location + 6, transferFctnIndex);
			OutputTwo(location + 8, matrixIndex);
			return baseLength;
		}

		protected uint	primariesIndex = 1;
		protected uint	transferFctnIndex = 1;
		protected uint	matrixIndex = 1;
	}

	// Color atoms
	public class ColrHD : Colr
	{
		public ColrHD()
		{ }
	}

	public class ColrDvSD : Colr
	{
		public ColrDvSD(bool isNTSC)
		{
			// Only primaries and matrix change; transferFctnIndex keeps its default of 1 for both
			// standards.
			if(isNTSC)
			{
				primariesIndex = 6;		// SMPTE 170M
				matrixIndex = 6;
			}
			else
			{
				primariesIndex = 5;
				matrixIndex = 6;
			}
		}
	}

	// Field order atoms
	public class Fiel : BaseAtom
	{
		public Fiel(bool progressive)
		{
			name = "fiel";
			baseLength = 2;

			// The field initializers are overwritten here, so the mode always comes from the
			// constructor argument.
			if(progressive)
				SetProgressive();
			else
				SetInterlaced();
		}

		public Fiel()
			: this(false)
		{ }

		public void	SetProgressive()
		{
			interlaced = false;
			// Progressive mode forces single-field ordering and later SetFieldOrdering calls have
			// no effect.
			fieldOrdering = FieldOrderingType.SingleField;
		}
		public void	SetInterlaced()
		{
			interlaced = true;
			fieldOrdering = FieldOrderingType.BottomDisplayedTopStoredFirst;
		}
		public void	SetFieldOrdering(FieldOrderingType fo)
		{
			// Ignored while progressive, so call SetInterlaced before choosing an ordering.
			if(interlaced)
			{
				fieldOrdering = fo;
			}
		}

		public override long DoOutputBasicFixedPart(long location)
		{
			// The first byte is the field count, 2 for interlaced and 1 for progressive; the
			// second is the enum value cast to a byte.
			OutputOne(location, interlaced ? 2 : (uint)1);
			OutputOne(location + 1, (uint)fieldOrdering);
			return baseLength;
		}

		bool				interlaced = false;
		FieldOrderingType	fieldOrdering = FieldOrderingType.BottomDisplayedTopStoredFirst;
	}

	public class FielDvSD : Fiel
	{
		/// <summary>
		/// Interlaced, with the bottom-displayed, top-stored-first ordering that SetInterlaced
		/// picks.
		/// </summary>
		public FielDvSD()
			: base(false)
		{ }
	}

	// Pixel aspect atoms
	public class Pasp : BaseAtom
	{
		public Pasp()
		{
			name = "pasp";
			baseLength = 8;
		}

		public void SetPixelAspect(PixelAspects pa)
		{
			// Values not listed here leave the current spacing, 1:1 by default.
			switch(pa)
			{
				case PixelAspects.Square4x3:
					horizontalSpacing = 1;
					verticalSpacing = 1;
					break;

				case PixelAspects.NonSquare4x3NTSC:
					horizontalSpacing = 10;
					verticalSpacing = 11;
					break;

				case PixelAspects.NonSquare4x3PAL:
					horizontalSpacing = 59;
					verticalSpacing = 54;
					break;

				case PixelAspects.Analog16x9:
					horizontalSpacing = 4;
					verticalSpacing = 3;
					break;

				case PixelAspects.Digital16x9NTSC:
					horizontalSpacing = 40;
					verticalSpacing = 33;
					break;

				case PixelAspects.Digital16x9PAL:
					horizontalSpacing = 118;
					verticalSpacing = 81;
					break;

				case PixelAspects.HdSmpte260M_1992:
					horizontalSpacing = 113;
					verticalSpacing = 118;
					break;

				case PixelAspects.HdSmpteRp187_1995:
					horizontalSpacing = 1018;
					verticalSpacing = 1062;
					break;

				case	PixelAspects.HdNormal:
					horizontalSpacing = 1;
					verticalSpacing = 1;
					break;
			}
		}

		public override long DoOutputBasicFixedPart(long location)
		{
			// The two spacings are written as horizontal then vertical, each as four bytes.
			OutputLong(location, horizontalSpacing);
			OutputLong(location + 4, verticalSpacing);
			return baseLength;
		}

		protected uint	horizontalSpacing = 1;
		protected uint	verticalSpacing = 1;
	}

	public class PaspDV100_720p : Pasp
	{
		public PaspDV100_720p()
		{
			SetPixelAspect(PixelAspects.Analog16x9);
		}
	}

	public class PaspDV100_1080i : Pasp
	{
		public PaspDV100_1080i()
		{
			SetPixelAspect(PixelAspects.Analog16x9);
		}
	}

	public class PaspDvSD : Pasp
	{
		public PaspDvSD(bool isNTSC, bool is16x9)
		{
			if(is16x9)
			{
				if(isNTSC)
					SetPixelAspect(PixelAspects.Digital16x9NTSC);
				else
					SetPixelAspect(PixelAspects.Digital16x9PAL);
			}
			else
			{
				if(isNTSC)
					SetPixelAspect(PixelAspects.NonSquare4x3NTSC);
				else
					SetPixelAspect(PixelAspects.NonSquare4x3PAL);
			}
		}
	}

	public class PaspHdProgressive : Pasp
	{
		public PaspHdProgressive(bool isNTSC)
		{
			// Both branches pick HdNormal, so isNTSC makes no difference.
			if(isNTSC)
				SetPixelAspect(PixelAspects.HdNormal);
			else
				SetPixelAspect(PixelAspects.HdNormal);
		}
	}

	public class PaspHdInterlaced : Pasp
	{
		public PaspHdInterlaced(bool isNTSC)
		{
			if(isNTSC)
				SetPixelAspect(PixelAspects.HdNormal);
			else
				SetPixelAspect(PixelAspects.HdNormal);
		}
	}

	public class PaspHd : Pasp
	{
		public PaspHd(uint width, uint height)
		{
			// Any other size stays 1:1 through the field defaults.
			if(width == 1920 && height == 1080)
				SetPixelAspect(PixelAspects.HdNormal);
			else if(width == 1440 && height == 1080)
				SetPixelAspect(PixelAspects.Analog16x9);
			else if(width == 1280 && height == 720)
				SetPixelAspect(PixelAspects.HdNormal);
		}
	}

	public class PaspAVCI : Pasp
	{
		public PaspAVCI(uint width, uint height)
		{
			// 1440 by 1080 and 960 by 720 get the 4:3 spacing; full-width frames and unlisted
			// sizes get 1:1.
			if((width == 1920 && height == 1080) ||
			   (width == 1280 && height == 720))
				SetPixelAspect(PixelAspects.HdNormal);
			else if((width == 1440 && height == 1080) ||
			        (width == 960 && height == 720))
				SetPixelAspect(PixelAspects.Analog16x9);
		}
	}

	public class PaspProRes : Pasp
	{
		public PaspProRes(uint width, uint height)
		{
			// width and height are not used; every instance is 1:1.
			SetPixelAspect(PixelAspects.HdNormal);
		}
	}

	// Clean aperture atoms
	public class Clap : BaseAtom
	{
		public Clap()
		{
			name = "clap";
			// 32 bytes hold eight 4-byte numerator and denominator fields, in the order written
			// below.
			baseLength = 32;
		}

		public override long DoOutputBasicFixedPart(long location)
		{
			OutputLong(location, apertureWidthNumerator);
			OutputLong(location + 4, apertureWidthDenominator);
			OutputLong(location + 8, apertureHeightNumerator);
			OutputLong(location + 12, apertureHeightDenominator);
			OutputLong(location + 16, horizontalNumerator);
			OutputLong(location + 20, horizontalDenominator);
			OutputLong(location + 24, verticalNumerator);
			OutputLong(location + 28, verticalDenominator);
			return baseLength;
		}

		protected uint apertureWidthNumerator;
		protected uint apertureWidthDenominator;

		protected uint apertureHeightNumerator;
		protected uint apertureHeightDenominator;

		protected uint horizontalNumerator;
		/// <summary>
		/// The offset fractions default to 0/1, so subclasses only set the aperture width and
		/// height.
		/// </summary>
		protected uint horizontalDenominator = 1;

		protected uint verticalNumerator;
		protected uint verticalDenominator = 1;
	}

	public class ClapDV100_720p : Clap
	{
		/// <summary>
		/// isNTSC is not used; both standards get a 936 by 702 aperture.
		/// </summary>
		public ClapDV100_720p(bool isNTSC)
		{
			apertureWidthNumerator = 936;
			apertureWidthDenominator = 1;
			apertureHeightNumerator = 702;
			apertureHeightDenominator = 1;
		}
	}

	public class ClapDV100_1080i : Clap
	{
		public ClapDV100_1080i(bool isNTSC)
		{
			if(isNTSC)
			{
				// A fractional width, 3776/3 or about 1258.67; height is 1062 for both standards.
				apertureWidthNumerator = 3776;
				apertureWidthDenominator = 3;
				apertureHeightNumerator = 1062;
				apertureHeightDenominator = 1;
			}
			else
			{
				apertureWidthNumerator = 1416;
				apertureWidthDenominator = 1;
				apertureHeightNumerator = 1062;
				apertureHeightDenominator = 1;
			}
		}
	}

	public class ClapDvSD : Clap
	{
		public ClapDvSD(bool isNTSC)
		{
			if(isNTSC)
			{
				apertureWidthNumerator = 704;
				apertureWidthDenominator = 1;
				apertureHeightNumerator = 480;
				apertureHeightDenominator = 1;
			}
			else
			{
				// The width fraction 41472/59 comes to about 702.9.
				apertureWidthNumerator = 41472;
				apertureWidthDenominator = 59;
				apertureHeightNumerator = 576;
				apertureHeightDenominator = 1;
			}
		}
	}

	public class ClapHd : Clap
	{
		public ClapHd(uint width, uint height)
		{
			apertureWidthDenominator = 1;
			apertureHeightDenominator = 1;
			// Widths or heights not listed leave their numerator at 0, giving a zero-sized
			// aperture in that dimension.
			switch(width)
			{
				case 1280: apertureWidthNumerator = 1248; break;
				case 1440: apertureWidthNumerator = 1416; break;
				case 1920: apertureWidthNumerator = 1888; break;
			}
			switch(height)
			{
				case 720: apertureHeightNumerator = 702; break;
				case 1080: apertureHeightNumerator = 1062; break;
			}
		}
	}

	public class ClapXdcamHdvProgressive : Clap
	{
		public ClapXdcamHdvProgressive(bool isNTSC)
		{
			apertureWidthNumerator = 1248;
			apertureWidthDenominator = 1;
			apertureHeightNumerator = 702;
			apertureHeightDenominator = 1;
		}
	}

	public class ClapXdcamHdvInterlaced : Clap
	{
		public ClapXdcamHdvInterlaced(bool isNTSC)
		{
			apertureWidthNumerator = 1416;
			apertureWidthDenominator = 1;
			apertureHeightNumerator = 1062;
			apertureHeightDenominator = 1;
		}
	}

	public class ClapAVCI50 : Clap
	{
		public ClapAVCI50(uint width, uint height)
		{
			apertureWidthDenominator = 1;
			apertureHeightDenominator = 1;
			// Only the reduced widths 960 and 1440 are matched; full-width frames keep a numerator
			// of 0.
			switch(width)
			{
				case 960: apertureWidthNumerator = 936; break;
				case 1440: apertureWidthNumerator = 1416; break;
			}
			switch(height)
			{
				case 720: apertureHeightNumerator = 702; break;
				case 1080: apertureHeightNumerator = 1062; break;
			}
		}
	}

	public class ClapAVCI100 : Clap
	{
		public ClapAVCI100(uint width, uint height)
		{
			apertureWidthDenominator = 1;
			apertureHeightDenominator = 1;
			switch(width)
			{
				case 1280: apertureWidthNumerator = 1248; break;
				case 1920: apertureWidthNumerator = 1888; break;
			}
			switch(height)
			{
				case 720: apertureHeightNumerator = 702; break;
				case 1080: apertureHeightNumerator = 1062; break;
			}
		}
	}

	public class ClapProRes : Clap
	{
		public ClapProRes(uint width, uint height)
		{
			apertureWidthDenominator = 1;
			apertureHeightDenominator = 1;
			// Same table as ClapAVCI100: 1280 and 1920 widths, 720 and 1080 heights, and anything
			// else stays 0.
			switch(width)
			{
				case 1280: apertureWidthNumerator = 1248; break;
				case 1920: apertureWidthNumerator = 1888; break;
			}
			switch(height)
			{
				case 720: apertureHeightNumerator = 702; break;
				case 1080: apertureHeightNumerator = 1062; break;
			}
		}
	}
}
