/*
 * Builds an edit list atom. Each AddValues call appends one 12-byte entry of duration, media time
 * and rate, and grows the length and the entry count together. Output writes version, flags and
 * count, then the entries in the order they were added.
 */
using System.Collections.Generic;

namespace IxmeZo.Seltaro.QtCreator {
    public class Elst : BaseAtom {
        private uint version = 0;
        private uint flags = 0;
        private uint numberOfEntries = 0;

        private List<uint> editListTable;

        public Elst() {
            baseLevel = 4;
            name = "elst";
            editListTable = new List<uint>();
            baseLength = 8;
        }

        public void AddValues(uint duration, uint mediaTime, uint rate) {
            editListTable.Add(duration);
            editListTable.Add(mediaTime);
            editListTable.Add(rate);
            baseLength += 12;
            numberOfEntries += 1;
        }

        public override long DoOutputBasicFixedPart(long location) {
            OutputOne(location, version);
            OutputThree(location + 1, flags);
            OutputLong(location + 4, numberOfEntries);
            for (int i = 0; i < editListTable.Count; i++) {
                // Entries are stored flattened, three values each, so entry k starts at byte 8 +
                // 12k.
                OutputLong(location + 8 + (i * 4), editListTable[i]);
            }
            return baseLength;
        }
    }
}
