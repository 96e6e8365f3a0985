/*
 * Builds the "sdtp" atom: a zero version byte, three zero flag bytes, then one byte per sample
 * taken from the SampleDependency list. The add and replace methods keep baseLength and the entry
 * count equal to the list size.
 */
using System;
using System.Collections.Generic;

namespace IxmeZo.Seltaro.QtCreator {
    /// <summary>
    /// Bit flags meant to be combined per sample. Example: DoesNotDependOnOthers |
    /// IsDependedOnByOthers writes byte 0x24. IsKey is an alias for 0x20.
    /// </summary>
    public enum SampleDependency {
        EarlierDisplayTimesAllowed = 0x40,
        DoesNotDependOnOthers = 0x20,
        IsKey = DoesNotDependOnOthers,
        DependsOnOthers = 0x10,
        IsNotDependedOnByOthers = 0x08,
        IsDependedOnByOthers = 0x04,
        HasNoRedundantCoding = 0x02,
        HasRedundantCoding = 0x01
    }

    public class Sdtp : BaseAtom {
        private uint version = 0;
        private uint flags = 0;
        private uint numberOfEntries = 0;

        private List<SampleDependency> sampleDependencyTable;

        public Sdtp() {
            baseLevel = 6;
            name = "sdtp";
            sampleDependencyTable = new List<SampleDependency>();
            baseLength = 4;
        }

        public void AddValues(SampleDependency v1) {
            sampleDependencyTable.Add(v1);
            baseLength += 1;
            numberOfEntries += 1;
        }

        public void ReplaceLastValues(SampleDependency v1) {
            // Points at the last entry. With an empty table the index stays 0 and RemoveRange
            // throws.
            int indx = sampleDependencyTable.Count;
            if (indx > 0) {
                indx--;
            }

            sampleDependencyTable.RemoveRange(indx, 1);
            baseLength -= 1;
            numberOfEntries -= 1;
            AddValues(v1);
        }

        public override long DoOutputBasicFixedPart(long location) {
            try {
                OutputOne(location, version); //version
                OutputThree(location + 1, flags);
                for (int i = 0; i < numberOfEntries; i++) {
                    // Each value is cast to one byte, which holds every listed flag because the
                    // highest is 0x40.
                    OutputOne(location + 4 + i, (byte)sampleDependencyTable[i]);
                }
            } catch (Exception ex) {
                throw new QtErrorException("Sdtp: " + ex.Message);
            }

            return baseLength;
        }
    }
}
