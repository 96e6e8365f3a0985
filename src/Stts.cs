using System.Collections.Generic;

namespace IxmeZo.Seltaro.QtCreator
{
	public class Stts : BaseAtom
	{
		public Stts()
		{
			baseLevel = 6;
			name = "stts";
			timeToSampleTable = new List<uint>();
			baseLength = 8;
		}

		public override long	DoOutputBasicFixedPart(long location)
		{
			OutputOne(location, version);
			OutputThree(location + 1, flags);
			OutputLong(location + 4, numberOfEntries);

			// Iterate through the entries
			for(int k = 0; k < numberOfEntries; k++)
			{
				long		loc = location + 8 + k * 8;

				OutputLong(loc, timeToSampleTable[k * 2]);
				OutputLong(loc + 4, timeToSampleTable[k * 2 + 1]);
			}

			return baseLength;
		}

		public void		AddValues(uint v1, uint v2)
		{
			timeToSampleTable.Add(v1);
			timeToSampleTable.Add(v2);
			baseLength += 8;				// Each entry is two unsigned longs
			numberOfEntries += 1;
		}

		public void		ReplaceLastValues(uint v1, uint v2)
		{
			// Remove the table entries used for these values
			int		index = timeToSampleTable.Count;
			if(index > 0)
				index -= 2;
			timeToSampleTable.RemoveRange(index, 2);

			// Impact size and entry count
			baseLength -= 8;				// Each entry is two unsigned longs
			numberOfEntries -= 1;

			// Add new values
			AddValues(v1, v2);
		}

		public void		SetUnitSize(uint v1)
		{
			unitSize = v1;
		}
		public uint		GetUnitSize()
		{
			return unitSize;
		}

		uint			version;
		uint			flags;
		uint			numberOfEntries;
		List<uint>		timeToSampleTable;
		uint			unitSize;
	}
}
