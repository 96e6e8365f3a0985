using System.Collections.Generic;

namespace IxmeZo.Seltaro.QtCreator
{
	public class Stsc : BaseAtom
	{
		public Stsc()
		{
			baseLevel = 6;
			name = "stsc";
			sampleToChunkTable = new List<uint>();
			baseLength = 8;
		}

		public override long DoOutputBasicFixedPart(long location)
		{
			OutputOne(location, version);
			OutputThree(location + 1, flags);
			OutputLong(location + 4, numberOfEntries);

			// Iterate through the entries
			for(int k = 0; k < numberOfEntries; k++)
			{
				long		loc = location + 8 + k * 12;

				OutputLong(loc, sampleToChunkTable[k * 3]);
				OutputLong(loc + 4, sampleToChunkTable[k * 3 + 1]);
				OutputLong(loc + 8, sampleToChunkTable[k * 3 + 2]);
			}

			return baseLength;
		}

		public void		AddValues(uint v1, uint v2, uint v3)
		{
			sampleToChunkTable.Add(v1);
			sampleToChunkTable.Add(v2);
			sampleToChunkTable.Add(v3);
			baseLength += 12;				// Each entry is three unsigned longs
			numberOfEntries += 1;
		}

		public void		ReplaceLastValues(uint v1, uint v2, uint v3)
		{
			// Remove the table entries used for these values
			int		index = sampleToChunkTable.Count;
			if(index > 2)
				index -= 3;
			sampleToChunkTable.RemoveRange(index, 3);

			// Impact size and entry count
			baseLength -= 12;				// Each entry is three unsigned longs
			numberOfEntries -= 1;

			// Add new values
			AddValues(v1, v2, v3);
		}

		private uint	GetChunkNum(int index)
		{
			if(index >= numberOfEntries)
				return uint.MaxValue;
			return sampleToChunkTable[index * 3];
		}

		private uint	GetNextChunkNum(int index)
		{
			index++;
			return GetChunkNum(index);
		}

		/**
		 * Return the size of a chunk
		 */
		private uint	GetChunkSize(int index)
		{
			if(index >= numberOfEntries)
				return 0;
			return sampleToChunkTable[index * 3 + 1];
		}

		/**
		 * Given a sampleNumber return the chunk it resides in
		 */
		public uint		GetChunkFromSample(uint sampleNumber)
		{
			uint		chunkNum = 0;
			uint		currentSampleNumber = 0;
			uint		chunkSize = GetChunkSize(0);

			// Check to see if we are in the correct chunk
			for(int k = 0; k < numberOfEntries; k++)
			{
				uint	nextChunkNum = GetChunkNum(k);
				if(chunkNum + 1 < nextChunkNum)
				{
					while(chunkNum +1 < nextChunkNum)
					{
						currentSampleNumber += chunkSize;
						if(sampleNumber < currentSampleNumber)
							return chunkNum;
						chunkNum++;
					}
				}
				chunkSize = GetChunkSize(k);
				currentSampleNumber += chunkSize;
				if(sampleNumber < currentSampleNumber)
					return chunkNum;
				chunkNum++;
			}

			// At this point we are extrapolating, read the last chunk size and avoid all the table lookups
			chunkSize = GetChunkSize((int)numberOfEntries - 1);
			while(true)
			{
				currentSampleNumber += chunkSize;
				if(sampleNumber < currentSampleNumber)
					return chunkNum;
				chunkNum++;
			}
		}

		public void AddChunk(uint chunkNum, uint chunkSize)
		{
			// Zero based input we need to add one
			chunkNum += 1;

			// If we are already in the chunk, just keep going
			if(chunkNum - 1 == currentChunkNum)
			{
				// Verify we are adding properly
				if(chunkSize != chunkNumInTableSize)
				{
					AddValues(chunkNum, chunkSize, 1);
					chunkNumInTableSize = chunkSize;
				}
			}
			else if(chunkNum > currentChunkNum)
			{
				throw new IxmeZo.Seltaro.QtCreator.QtErrorException("Out of order addition to stsc");
			}

			// Keep track of what we looked at
			currentChunkNum = chunkNum;
		}

		uint			version;
		uint			flags;
		uint			numberOfEntries;
		List<uint>		sampleToChunkTable;
		uint			chunkNumInTableSize;
		uint			currentChunkNum;
	}
}
