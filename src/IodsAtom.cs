using System;
using System.Collections.Generic;

namespace IxmeZo.Seltaro.QtCreator {
    public class IodsAtom : BaseAtom {
        private uint version = 0;
        private uint flags = 0;
        private uint numberOfEntries = 0;

        private byte iodTag = 0x10; //valid for mpeg-4
        private byte descriptorLength = 7;
        private ushort objDescriptorID = 0x4f; //valid for mpeg-4
        private byte objDescriptorProfileLevel = 0xff;
        private byte sceneProfileLevel = 0xff;
        private byte audioProfileLevel = 40;
        private byte videoProfileLevel = 21;
        private byte graphicsProfileLevel = 0xff;

        private List<uint> esidTag;

        public IodsAtom() {
            name = "iods";
            baseLength = 13;
            esidTag = new List<uint>();
        }

        public void SetVisualLevel(uint level) {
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
                long tmp = location + 1;
                OutputThree(tmp, flags);
                tmp = location + 4;
                OutputOne(tmp, iodTag);
                tmp = location + 5;
                OutputOne(tmp, descriptorLength);
                tmp = location + 6;
                OutputTwo(tmp, objDescriptorID);
                tmp = location + 8;
                OutputOne(tmp, objDescriptorProfileLevel);
                tmp = location + 9;
                OutputOne(tmp, sceneProfileLevel);
                tmp = location + 10;
                OutputOne(tmp, audioProfileLevel);
                tmp = location + 11;
                OutputOne(tmp, videoProfileLevel);
                tmp = location + 12;
                OutputOne(tmp, graphicsProfileLevel);
                for (int i = 0; i < numberOfEntries; i++) {
                    tmp = location + 13 + (i * 6);
                    int j = i * 3;
                    OutputOne(tmp, (byte)esidTag[j]);
                    OutputOne(tmp + 1, (byte)esidTag[j + 1]);
                    OutputLong(tmp + 2, esidTag[j + 2]);
                }
            } catch (Exception ex) {
                throw new QtErrorException("iods: " + ex.Message);
            }

            return baseLength;
        }
    }
}
