using System;
using System.Collections.Generic;

namespace IxmeZo.Seltaro.QtCreator
{
	public class Ctts : BaseAtom
	{
		public Ctts()
		{
			baseLevel = 6;
			name = "ctts";
			compositionOffsetTable = new List<int>();
			baseLength = 8;
		}

		public override long	DoOutputBasicFixedPart(long location)
		{
			try
			{
				OutputOne(location, version);
				OutputThree(location + 1, flags);
				OutputLong(location + 4, numberOfEntries);

				// Iterate through the entries
				for(int k = 0; k < numberOfEntries; k++)
				{
					long		loc = location + 8 + k * 8;

					OutputLong(loc, compositionOffsetTable[k * 2]);
					OutputLong(loc + 4, compositionOffsetTable[k * 2 + 1]);
				}
			}
			catch(System.Exception e)
			{
				throw new QtErrorException("Ctts: " + e.Message);
			}

			return baseLength;
		}

		public void		AddValues(int v1, int v2)
		{
			if(v1 == 0)
				return;
			compositionOffsetTable.Add(v1);
			compositionOffsetTable.Add(v2);
			baseLength += 8;				// Each entry is two signed longs
			numberOfEntries += 1;
		}

		public void		ReplaceLastValues(int v1, int v2)
		{
			// Remove the table entries used for these values
			int		index = compositionOffsetTable.Count;
			if(index > 0)
				index -= 2;
			compositionOffsetTable.RemoveRange(index, 2);

			// Impact size and entry count
			baseLength -= 8;				// Each entry is two signed longs
			numberOfEntries -= 1;

			// Add new values
			AddValues(v1, v2);
		}

		public void		AddB()
		{
			bCount += 1;
		}
		public void		AddIorP()
		{
			if(ipCount > 0)
				AddValues(1, bCount * 100);
			if(bCount > 0)
			{
				if(bCount > maxBCount)
					maxBCount = bCount;
				AddValues(bCount, -100);
				bCount = 0;
			}
			ipCount = 1;
		}
		public void		AddFlush()
		{
			AddIorP();
			ipCount = 0;
		}

		public int		MaxBCount
		{
			get{ return maxBCount; }
		}

		uint			version;
		uint			flags;
		uint			numberOfEntries;
		List<int>		compositionOffsetTable;

		int				bCount;
		int				ipCount;
		int				maxBCount;
	}

	public class Stsh : BaseAtom
	{
		public Stsh()
		{
			baseLevel = 6;
			name = "stsh";
			shadowSyncTable = new List<uint>();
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

				OutputLong(loc, shadowSyncTable[k * 2]);
				OutputLong(loc + 4, shadowSyncTable[k * 2 + 1]);
			}

			return baseLength;
		}

		public void		AddValues(uint v1, uint v2)
		{
			shadowSyncTable.Add(v1);
			shadowSyncTable.Add(v2);
			baseLength += 8;				// Each entry is two unsigned longs
			numberOfEntries += 1;
		}

		public void		ReplaceLastValues(uint v1, uint v2)
		{
			// Remove the table entries used for these values
			int		index = shadowSyncTable.Count;
			if(index > 0)
				index -= 2;
			shadowSyncTable.RemoveRange(index, 2);

			// Impact size and entry count
			baseLength -= 8;				// Each entry is two unsigned longs
			numberOfEntries -= 1;

			// Add new values
			AddValues(v1, v2);
		}

		uint			version;
		uint			flags;
		uint			numberOfEntries;
		List<uint>		shadowSyncTable;
	}

	public class Stps : BaseAtom
	{
		public Stps()
		{
			baseLevel = 6;
			name = "stps";
			partialSyncTable = new List<uint>();
			baseLength = 8;
		}

		public override long	DoOutputBasicFixedPart(long location)
		{
			try
			{
				OutputOne(location, version);
				OutputThree(location + 1, flags);
				OutputLong(location + 4, numberOfEntries);

				// Iterate through the entries
				for(int k = 0; k < numberOfEntries; k++)
				{
					long		loc = location + 8 + k * 4;

					OutputLong(loc, partialSyncTable[k]);
				}
			}
			catch(System.Exception e)
			{
				throw new QtErrorException("Stps: " + e.Message);
			}

			return baseLength;
		}

		public void		AddValues(uint v1)
		{
			partialSyncTable.Add(v1);
			baseLength += 4;				// Each entry is one unsigned long
			numberOfEntries += 1;
		}

		public void		ReplaceLastValues(uint v1)
		{
			// Remove the table entries used for these values
			int		index = partialSyncTable.Count;
			if(index > 0)
				index -= 1;
			partialSyncTable.RemoveRange(index, 1);

			// Impact size and entry count
			baseLength -= 4;				// Each entry is one unsigned long
			numberOfEntries -= 1;

			// Add new values
			AddValues(v1);
		}

		uint			version;
		uint			flags;
		uint			numberOfEntries;
		List<uint>		partialSyncTable;
	}
}
