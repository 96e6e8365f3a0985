/*
 * Defines the top-level media data, wide and free atoms. An mdat either carries 32-bit values
 * written inline, or, when empty, heads media copied in after it and has its length patched to
 * cover that media. For inline values it records where each attached chunk offset table's value
 * sits. Once the file position of the data part is known, FixUpOffsets hands each table its
 * absolute offset.
 */
using System.Collections.Generic;

namespace IxmeZo.Seltaro.QtCreator {
    public class Mdat : BaseAtom {
        private List<uint> data;
        private List<Stco> fixUpList;
        private List<long> fixUpPositions;

        public Mdat() {
            baseLevel = 1;
            name = "mdat";
            data = new List<uint>();
            fixUpList = new List<Stco>();
            fixUpPositions = new List<long>();
        }

        public void AddData(uint v1) {
            data.Add(v1);
            baseLength += 4;
        }

        // The chunk offset table points at the data just added
        public void AddToFixUpList(Stco stco) {
            fixUpList.Add(stco);
            // Records the offset of the value added last, so call this right after the AddData it
            // refers to.
            fixUpPositions.Add(baseLength - 4);
        }

        public void FixUpOffsets(long dataStart) {
            for (int i = 0; i < fixUpList.Count; i++) {
                // dataStart must be the file position where the data part begins.
                fixUpList[i].UpdateMdatOffsets(dataStart + fixUpPositions[i]);
            }
        }

        public override long DoOutputBasicFixedPart(long location) {
            for (int i = 0; i < data.Count; i++) {
                OutputLong(location + (i * 4), data[i]);
            }
            return data.Count * 4;
        }

        public override long DoOutput(long location) {
            long total = base.DoOutput(location);
            if (data.Count == 0) {
                // Media copied behind this header up to the file position baseLength
                if (total > 8) {
                    // A header longer than 8 bytes has a 64-bit size field after it, so the length
                    // goes there; otherwise it goes into the 32-bit size at the start.
                    OutputLongLong(location + 8, baseLength - location);
                } else {
                    OutputLong(location, baseLength - location);
                }
            }
            return total;
        }
    }

    public class Wide : BaseAtom {
        public Wide() {
            baseLevel = 1;
            name = "wide";
        }

        public override long DoOutputBasicFixedPart(long location) {
            // A wide atom is only its header.
            return 0;
        }
    }

    public class Free : BaseAtom {
        public Free() {
            baseLevel = 1;
            name = "free";
        }

        public void SetLength(uint size) {
            baseLength = size;
        }

        public override long DoOutputBasicFixedPart(long location) {
            return baseLength; // the buffer is already zero
        }
    }
}
