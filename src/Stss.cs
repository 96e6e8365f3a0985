using System.Collections.Generic;

namespace IxmeZo.Seltaro.QtCreator
{
	public class Stss : BaseAtom
	{
		public Stss()
		{
			baseLevel = 6;
			name = "stss";
			syncSampleTable = new List<uint>();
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

					OutputLong(loc, syncSampleTable[k]);
				}
			}
			catch(System.Exception e)
			{
				throw new QtErrorException("Stss: " + e.Message);
			}

			return baseLength;
		}

		public void		AddValues(uint v1)
		{
			syncSampleTable.Add(v1);
			baseLength += 4;				// Each entry is one unsigned long
			numberOfEntries += 1;
		}

		public void		ReplaceLastValues(uint v1, uint v2, uint v3)
		{
			// Remove the table entries used for these values
			int		index = syncSampleTable.Count;
			if(index > 0)
				index -= 1;
			syncSampleTable.RemoveRange(index, 1);

			// Impact size and entry count
			baseLength -= 4;				// Each entry is one unsigned long
			numberOfEntries -= 1;

			// Add new values
			AddValues(v1);
		}

		uint			version;
		uint			flags;
		uint			numberOfEntries;
		List<uint>		syncSampleTable;
	}
}
