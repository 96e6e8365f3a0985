/*
 * Writes a timecode sample description. The setters turn single bits of the flags word on or off
 * and store scale, duration and frame count. DoOutputBasicFixedPart appends 18 bytes after the
 * base Stsd part.
 */
namespace IxmeZo.Seltaro.QtCreator
{
	public class TimecodeStsd : Stsd
	{
		const uint	DROPFRAME = 0x0001;
		const uint	WRAPAT24 = 0x0002;
		const uint	NEGATIVEOK = 0x0004;
		const uint	TAPECOUNTER = 0x0008;

		public TimecodeStsd()
		{
			// 18 is four 4-byte fields plus two single bytes, matching the offsets written up to
			// location + 17.
			optionalFixed = 18;
		}

		public void SetFlags(uint n)
		{
			flags = n;
		}
		public void SetDropFrame()
		{
			flags |= DROPFRAME;
		}
		public void UnsetDropFrame()
		{
			flags &= ~DROPFRAME;
		}
		public void SetWrapAt24()
		{
			flags |= WRAPAT24;
		}
		public void UnsetWrapAt24()
		{
			flags &= ~WRAPAT24;
		}
		public void SetNegativeOk()
		{
			flags |= NEGATIVEOK;
		}
		public void UnsetNegativeOk()
		{
			flags &= ~NEGATIVEOK;
		}
		public void SetTapeCounter()
		{
			flags |= TAPECOUNTER;
		}
		public void UnsetTapeCounter()
		{
			flags &= ~TAPECOUNTER;
		}
		public void SetTimeScale(uint scale)
		{
			timeScale = scale;
		}
		public void SetFrameDuration(uint duration)
		{
			frameDuration = duration;
		}
		public void SetNumberOfFrames(uint num)
		{
			numberOfFrames = num;
		}

		public override long DoOutputBasicFixedPart(long location)
		{
			long		loc = 0;

			long n = base.DoOutputBasicFixedPart(location);
			location += n;
			loc += n;

			OutputLong(location, rsvd1);
			OutputLong(location + 4, flags);
			OutputLong(location + 8, timeScale);
			OutputLong(location + 12, frameDuration);
			// Only one byte is reserved for the frame count, between frameDuration and the final
			// reserved byte.
			OutputOne(location + 16, numberOfFrames);
			OutputOne(location + 17, rsvd2);
			loc += optionalFixed;
			return loc;
		}

		uint		rsvd1;
		uint		flags;
		uint		timeScale;
		uint		frameDuration = 1;
		uint		numberOfFrames;
		uint		rsvd2;
	}
}
