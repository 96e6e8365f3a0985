/*
 * Builds the "stsz" atom: version and flags, a constant sampleSize, a sample count, then a 4-byte
 * size per sample when sizes vary. When sampleSize is non-zero, AddValues ignores values and
 * SetNumberOfEntries supplies the count. The table then stays empty, and only the 12-byte header
 * is written.
 */
using System;
using System.Collections.Generic;

namespace IxmeZo.Seltaro.QtCreator {
    public class Stsz : BaseAtom {
        private uint version = 0;
        private uint flags = 0;

        public uint sampleSize = 0;
        private uint numberOfEntries = 0;

        private List<uint> sampleSizeTable;

        public Stsz() {
            baseLevel = 6;
            name = "stsz";
            sampleSizeTable = new List<uint>();
            baseLength = 12;
        }

        public void AddValues(uint v1) {
            // A non-zero constant size means no per-sample table, so the value, the length and the
            // count are all left unchanged.
            if (sampleSize != 0) {
                return;
            }

            sampleSizeTable.Add(v1);
            baseLength += 4;
            numberOfEntries += 1;
        }

        public void ReplaceLastValues(uint v1) {
            int indx = sampleSizeTable.Count;
            if (indx > 0) {
                indx--;
            }

            sampleSizeTable.RemoveRange(indx, 1);
            baseLength -= 4;
            numberOfEntries -= 1;
            AddValues(v1);
        }

        /// <summary>
        /// Sets the count alone; the table and baseLength are not touched.
        /// </summary>
        public void SetNumberOfEntries(uint v1) {
            numberOfEntries = v1;
        }

        public uint NumberOfFrames() {
            return numberOfEntries;
        }

        public override long DoOutputBasicFixedPart(long location) {
            try {
                OutputOne(location, version); //version
                OutputThree(location + 1, flags);
                OutputLong(location + 4, sampleSize);
                OutputLong(location + 8, numberOfEntries);
                // Loops over the table rather than numberOfEntries, so a count set by
                // SetNumberOfEntries adds no entries here.
                for (int i = 0; i < sampleSizeTable.Count; i++) {
                    OutputLong(location + 12 + (i * 4), sampleSizeTable[i]);
                }
            } catch (Exception ex) {
                throw new QtErrorException("Stsz: {" + ex.Message);
            }

            return baseLength;
        }
    }
}
