/*
 * Builds an "iods" atom: version and flags, an initial object descriptor with five profile-level
 * bytes, then one 6-byte entry per track added. AddValues and ReplaceLastValues keep baseLength,
 * descriptorLength and numberOfEntries in step with the esidTag list. The output method reads that
 * list three items per entry, so entries should change only through these two methods.
 */
using System;
using System.Collections.Generic;

namespace IxmeZo.Seltaro.QtCreator {
    public class IodsAtom : BaseAtom {
        private uint version = 0;
        private uint flags = 0;
        private uint numberOfEntries = 0;

        private byte iodTag = 0x10; //valid for mpeg-4
        /// <summary>
        /// Counts the descriptor bytes after this one: 2 bytes of id plus 5 profile bytes, growing
        /// by 6 for each entry.
        /// </summary>
        private byte descriptorLength = 7;
        private ushort objDescriptorID = 0x4f; //valid for mpeg-4
        private byte objDescriptorProfileLevel = 0xff;
        private byte sceneProfileLevel = 0xff;
        /// <summary>
        /// The defaults 40 and 21 equal 0x28 and 0x15, the same bytes that SetAudioLevel(1) and
        /// SetVisualLevel(2) produce.
        /// </summary>
        private byte audioProfileLevel = 40;
        private byte videoProfileLevel = 21;
        private byte graphicsProfileLevel = 0xff;

        /// <summary>
        /// Flat list holding the tag, length and track id of each entry in turn, so entry i starts
        /// at index 3i.
        /// </summary>
        private List<uint> esidTag;

        public IodsAtom() {
            name = "iods";
            // 4 bytes of version and flags plus 9 descriptor header bytes. Example: two entries
            // make baseLength 25 and descriptorLength 19.
            baseLength = 13;
            esidTag = new List<uint>();
        }

        public void SetVisualLevel(uint level) {
            // Only levels 1 and 2 map; any other value throws and leaves the previous level in
            // place.
            switch (level) {
                case 1:
                    videoProfileLevel = 0x16;
                    return;
                case 2:
                    videoProfileLevel = 0x15;
                    return;
                default:
                    throw new QtErrorException(String.Format("Unknown Visual Level, can't map {0} value", level));
            }
        }

        public void SetAudioLevel(uint level) {
            switch (level) {
                case 1:
                    audioProfileLevel = 0x28;
                    return;
                case 2:
                    audioProfileLevel = 0x29;
                    return;
                case 4:
                    audioProfileLevel = 0x2a;
                    return;
                case 5:
                    audioProfileLevel = 0x2b;
                    return;
                default:
                    throw new QtErrorException(String.Format("Unknown Audio Level, can't map {0} value", level));
            }
        }

        public void AddValues(byte tag, byte length, uint trackId) {
            esidTag.Add(tag);
            esidTag.Add(length);
            esidTag.Add(trackId);
            baseLength += 6;
            descriptorLength += 6;
            numberOfEntries += 1;
        }

        public void ReplaceLastValues(byte tag, byte length, uint trackId) {
            // Steps back one 3-item entry. With no entries the index stays 0, and RemoveRange
            // throws because fewer than three items remain.
            int indx = esidTag.Count;
            if (indx > 2) {
                indx -= 3;
            }

            esidTag.RemoveRange(indx, 3);
            baseLength -= 6;
            descriptorLength -= 6;
            numberOfEntries -= 1;
            AddValues(tag, length, trackId);
        }

        public override long DoOutputBasicFixedPart(long location) {
            try {
                OutputOne(location, version); //version
                OutputThree(location + 1, flags);
                OutputOne(location + 4, iodTag);
                OutputOne(location + 5, descriptorLength);
                OutputTwo(location + 6, objDescriptorID);
                OutputOne(location + 8, objDescriptorProfileLevel);
                OutputOne(location + 9, sceneProfileLevel);
                OutputOne(location + 10, audioProfileLevel);
                OutputOne(location + 11, videoProfileLevel);
                OutputOne(location + 12, graphicsProfileLevel);
                for (int i = 0; i < numberOfEntries; i++) {
                    // Entries follow the 13 fixed bytes at 6-byte strides: one byte each for tag
                    // and length, four for the track id.
                    long entry = location + 13 + (i * 6);
                    int j = i * 3;
                    OutputOne(entry, (byte)esidTag[j]);
                    OutputOne(entry + 1, (byte)esidTag[j + 1]);
                    OutputLong(entry + 2, esidTag[j + 2]);
                }
            } catch (Exception ex) {
                // Any failure while writing, such as an index past the list, is rethrown as
                // QtErrorException prefixed with "iods: ".
                throw new QtErrorException("iods: " + ex.Message);
            }

            return baseLength;
        }
    }
}
