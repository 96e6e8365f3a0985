/*
 * Builds the sound sample-description body on top of Stsd. The setters fill in channel,
 * sample-size and rate fields and derive per-packet and per-frame byte counts.
 * DoOutputBasicFixedPart writes a 20-byte sound header after the base part, plus 16 more bytes for
 * sub-versions 1 and 2. SetSampleSize and SetEndian both try Set24BitAtoms, which adds a single
 * Wave child only once the data format, a 24-bit size and an endianness are all known, so those
 * setters may be called in either order. Frma, Enda and TerminatorAtom are small child atoms
 * written as fixed bytes.
 */
namespace IxmeZo.Seltaro.QtCreator
{
	public class SoundStsd : Stsd
	{
		public SoundStsd()
		{
			SetSubVersion(0);					// default sub-version
			SetSubRevision(0);
			optionalFixed = 12 + 8;
		}

		public override void SetSubVersion(uint v)
		{
			if(subVersion == v)
				return;

			subVersion = (ushort)v;
			// optionalFixed tracks the bytes DoOutputBasicFixedPart writes after the base part: 20
			// for sub-version 0 and 36 for 1 and 2. Any other value stores subVersion but keeps
			// the previous compressionId and optionalFixed.
			switch(v)
			{
				case 0:
					compressionId = 0x0000;		// version 0
					optionalFixed = 12 + 8;
					break;

				case 1:
					compressionId = 0xffff;		// version 1
					optionalFixed = 28 + 8;
					break;

				case 2:
					compressionId = 0xfffe;		// version 2
					numChannels = 3;
					sampleSize = 16;
					packetSize = 0;
					sampleRate = 65536;
					optionalFixed = 28 + 8;
					break;
			}
		}

		public void SetChannelCount(ushort n)
		{
			numChannels = n;
			// Uses whatever bytesPerPacket holds now; SetSampleSize recomputes the same product,
			// so the frame size ends up right whichever setter runs last.
			bytesPerFrame = numChannels * bytesPerPacket;
			numAudioChannels = n;
		}

		public void SetSampleSize(ushort size)
		{
			sampleSize = size;
			// Integer division: 24 bits gives 3 bytes per packet and bytesPerSample 2, while 8
			// bits gives 1 and 1.
			bytesPerPacket = size/8u;
			if(bytesPerPacket == 1)
				bytesPerSample = 1;
			else
				bytesPerSample = 2;

			bytesPerFrame = numChannels * bytesPerPacket;

			if(sampleSize == 24)
				Set24BitAtoms();
		}

		public void SetEndian(bool little)
		{
			littleEndian = little;	// true-little, false-big
			littleEndianSet = true;
			Set24BitAtoms();
		}

		private void Set24BitAtoms()
		{
			if(haveSet24BitAtoms)
				return;

			// Returns quietly until all three facts are known; the later setter call then
			// completes the work, and the flag set below keeps a second Wave from being added.
			if(dataFormat == "" || sampleSize != 24 || !littleEndianSet)
				return;

			// Check if we have all the information needed and if this has already been done.
			haveSet24BitAtoms = true;

			// Are we 24-bits and little endian?
			bool le = true;
			// The endian flag handed to the wave atom comes only from dataFormat; the value passed
			// to SetEndian decides just whether this point is reached.
			if(dataFormat == "in24")
				le = false;

			// Make a 24-bit wave atom
			Wave wave = new Wave("in24", le);
			AddAtom(wave);
		}

		public void SetSampleRate(uint rate)
		{
			sampleRate = rate;
		}

		public override long DoOutputBasicFixedPart(long location)
		{
			long		loc = 0;

			long n = base.DoOutputBasicFixedPart(location);
			location += n;
			loc += n;

			if(subVersion == 2)
				OutputTwo(location, 0x0001);
			else
				OutputTwo(location, subVersion);
			OutputTwo(location + 2, subRevision);
			OutputLong(location + 4, vendor);
			OutputTwo(location + 8, numChannels);
			if(sampleSize > 16)
				OutputTwo(location + 10, 16);
			else
				OutputTwo(location + 10, sampleSize);
			OutputTwo(location + 12, compressionId);
			OutputTwo(location + 14, packetSize);
			OutputLong(location + 16, (uint)Shift(sampleRate, 16));
			// loc now holds the base length plus the 20 common bytes, which is optionalFixed for
			// sub-version 0.
			loc += 20;

			// Write version 1 and version 2 data if appropriate
			if(subVersion == 1)
			{
				OutputLong(location + 20, samplesPerPacket);
				OutputLong(location + 24, bytesPerPacket);
				OutputLong(location + 28, bytesPerFrame);
				OutputLong(location + 32, bytesPerSample);
				loc += 16;
			}
			else if(subVersion == 2)
			{
				OutputLong(location + 20, samplesPerPacket);
				OutputLong(location + 24, bytesPerPacket);
				OutputLong(location + 28, bytesPerFrame);
				OutputLong(location + 32, bytesPerSample);
				loc += 16;
			}

			// Totals n + 20 for sub-version 0 and n + 36 for 1 and 2, matching optionalFixed.
			return loc;
		}

		private uint		vendor;
		private ushort		numChannels;
		private ushort		sampleSize;
		private ushort		compressionId;
		private ushort		packetSize;
		private uint		sampleRate;

		private uint		numAudioChannels;

		private uint		samplesPerPacket = 1;
		private uint		bytesPerPacket = 2;
		private uint		bytesPerFrame = 2;
		private uint		bytesPerSample = 2;

		private bool		littleEndian;
		private bool		littleEndianSet = false;
		private bool		haveSet24BitAtoms = false;
	}

	// Atoms
	public class Frma : BaseAtom
	{
		public Frma()
			: this(null)
		{ }

		public Frma(string type)
		{
			name = "frma";
			baseLength = 4;
			if(type != null)
				audioType = type;
			else
				audioType = "in24";
		}

		public override long DoOutputBasicFixedPart(long location)
		{
			OutputString(location, audioType);
			// Returns the string's length rather than baseLength; for the default four-character
			// type both are 4.
			return audioType.Length;
		}

		private string	audioType = "";
	}

	public class Enda : BaseAtom
	{
		public Enda()
			: this(true)
		{ }

		public Enda(bool little)
		{
			name = "enda";
			baseLength = 2;
			littleEndian = 0;
			if(little)
				littleEndian = 1;
		}

		public override long DoOutputBasicFixedPart(long location)
		{
			OutputTwo(location, littleEndian);
			return baseLength;
		}

		private ushort	littleEndian;
	}

	// Terminator atoms
	// Not certain when these are used but they're in stsds and wave atoms
	public class	TerminatorAtom : BaseAtom
	{
		public TerminatorAtom()
			: this(8)
		{ }

		public TerminatorAtom(int size)
		{
			// size counts the 8-byte atom header, so the body is size - 8 zero bytes; the default
			// of 8 gives an empty body.
			name = "\0\0\0\0";
			baseLength = (uint)size - 8;
		}

		public override long DoOutputBasicFixedPart(long location)
		{
			for(int k = 0; k < baseLength; k++)
				OutputOne(location + k, 0);

			return baseLength;
		}
	}
}
