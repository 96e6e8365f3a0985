/*
 * Builds a "co64" chunk offset atom from a list that stores each chunk's offset and length as a
 * pair. Only the offsets are written, as 64-bit values after a 4-byte version/flags word and a
 * 4-byte count; the lengths stay in memory for GetLength. Offsets are added relative to the media
 * data and shifted later by UpdateMdatOffsets.
 */
using System.Collections.Generic;

namespace IxmeZo.Seltaro.QtCreator {
    public class Stco : BaseAtom {
        private uint version = 0;
        private uint flags = 0;
        private uint numberOfEntries = 0;

        private List<long> chunkOffsetTable;

        public Stco() {
            baseLevel = 6;
            name = "co64";
            numberOfEntries = 0;
            chunkOffsetTable = new List<long>();
            baseLength = 8;
        }

        public void AddValues(long v1, uint len) {
            chunkOffsetTable.Add(v1);
            // The uint length is widened to long so it fits the shared list. Each pair adds 8
            // output bytes, for the offset only.
            chunkOffsetTable.Add(len);
            baseLength += 8;
            numberOfEntries += 1;
        }

        public void ReplaceLastValues(long v1, uint v2) {
            // With an empty table the index stays 0 and RemoveRange throws.
            int indx = chunkOffsetTable.Count;
            if (indx > 1) {
                indx -= 2;
            }

            chunkOffsetTable.RemoveRange(indx, 2);
            baseLength -= 8;
            numberOfEntries -= 1;
            AddValues(v1, v2);
        }

        public override long DoOutputBasicFixedPart(long location) {
            OutputOne(location, version); //version
            OutputThree(location + 1, flags);
            OutputLong(location + 4, numberOfEntries);
            for (int i = 0; i < numberOfEntries; i++) {
                OutputLongLong(location + 8 + (i * 8), chunkOffsetTable[i * 2]);
            }

            return baseLength;
        }

        public long GetOffset(uint index) {
            // Indices at or past the entry count return 0 instead of throwing.
            if (index >= numberOfEntries) {
                return 0;
            }

            index = index * 2;
            return chunkOffsetTable[(int)index];
        }

        public void SetOffset(uint index, long v1) {
            // Out-of-range indices are ignored silently.
            if (index >= numberOfEntries) {
                return;
            }

            index = index * 2;
            chunkOffsetTable[(int)index] = v1;
        }

        public uint GetLength(uint index) {
            if (index >= numberOfEntries) {
                return 0;
            }

            index = index * 2;
            index += 1;
            return (uint)chunkOffsetTable[(int)index];
        }

        public override void UpdateMdatOffsets(long mdataStart) {
            // Adds mdataStart to every offset: a relative offset 0 with data starting at byte 48
            // becomes 48. A second call adds it again.
            int i = chunkOffsetTable.Count / 2;
            for (int j = 0; j < i; j++) {
                chunkOffsetTable[j * 2] += mdataStart;
            }
        }
    }
}
