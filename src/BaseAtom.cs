/*
 * Serialises atoms into one shared output buffer. DoOutput writes an atom at a caller-given
 * position in four steps: the header, the subclass's fixed part, the final part, and then a return
 * to fill in the length. The buffer, its length and the file handle are static, so every atom
 * writes into the same buffer. CreateBuffer must run before any output, and SetFileHandle must run
 * before WriteBuffer. Multi-byte numbers are written big-endian through OutputBytes.
 */
using System;
using System.Text;
using System.IO;

namespace IxmeZo.Seltaro.QtCreator
{
    public abstract class BaseAtom
    {
        public static System.IO.FileStream fileHandle;
        public static Byte[] outputBuffer;
        public static Int64 outputBufferLength;
        /// <summary>
        /// Four-character atom type; OutputAtomName writes exactly its first four characters.
        /// </summary>
        protected String name = "BADD";
        /// <summary>
        /// Size of this atom's own data without the header; it decides whether DoOutput uses the
        /// extended 64-bit header.
        /// </summary>
        public Int64 baseLength;
        public Int32 baseLevel;

        public abstract Int64 DoOutputBasicFixedPart(Int64 location);

        /// <summary>
        /// Reverses the four low bytes and drops any higher bytes. Example: 0x11223344 becomes
        /// 0x44332211.
        /// </summary>
        protected Int64 ByteSwap(Int64 value)
        {
            return (((value) & 0xFF000000) >> 24) |
                (((value) & 0x00FF0000) >> 8) |
                (((value) & 0x0000FF00) << 8) |
                (((value) & 0x000000FF) << 24);
        }

        /// <summary>
        /// Swaps the two 16-bit halves of the low 32 bits. Example: 0x11223344 becomes 0x33441122.
        /// </summary>
        protected Int64 ShortSwap(Int64 value)
        {
            return (((value) & 0xFFFF0000) >> 16) |
                (((value) & 0x0000FFFF) << 16);
        }

        protected Int64 Shift(Int64 value, Int32 nbits)
        {
            return (value << nbits);
        }

        public String GetAtomName()
        {
            return name;
        }

        /// <summary>
        /// Encodes the string as UTF-16 bytes, then converts those bytes to UTF-8.
        /// </summary>
        protected Byte[] Utf8String(String str)
        {
            Encoding utf8 = Encoding.UTF8;
            Encoding unicode = Encoding.Unicode;
            Byte[] uniBytes = unicode.GetBytes(str);
            return Encoding.Convert(unicode, utf8, uniBytes);
        }

        /// <summary>
        /// The type goes in bytes 4 to 7; the first four bytes are left for the length, which
        /// DoOutput fills in afterwards. Convert.ToByte throws for a character above 255.
        /// </summary>
        protected void OutputAtomName(Int64 location)
        {
            outputBuffer[location + 4] = Convert.ToByte(name[0]);
            outputBuffer[location + 5] = Convert.ToByte(name[1]);
            outputBuffer[location + 6] = Convert.ToByte(name[2]);
            outputBuffer[location + 7] = Convert.ToByte(name[3]);
        }

        protected void OutputLongLong(Int64 location, Int64 value)
        {
            OutputBytes(location, value, 8);
        }

        protected void OutputLong(Int64 location, Int64 value)
        {
            OutputBytes(location, value, 4);
        }

        protected void OutputThree(Int64 location, Int64 value)
        {
            OutputBytes(location, value, 3);
        }

        protected void OutputTwo(Int64 location, Int64 value)
        {
            OutputBytes(location, value, 2);
        }

        protected void OutputOne(Int64 location, Int64 value)
        {
            OutputBytes(location, value, 1);
        }

        /// <summary>
        /// Writes the low length bytes of value, most significant first, and drops higher bytes
        /// that do not fit. Example: 0x0102 with length 2 gives 0x01 and then 0x02.
        /// </summary>
        private void OutputBytes(Int64 location, Int64 value, Int32 length)
        {
            if (length > 8)
            {
                throw new OverflowException("OutputBytes will only handle up to 8 bytes");
            }

            for (Int32 i = length - 1; i >= 0; i--)
            {
                outputBuffer[location + i] = (byte)(value & 0xFF);
                value = value >> 8;
            }
        }

        protected void OutputByteArray(Int64 location, Byte[] value)
        {
            Int32 lg = value.Length;
            for (Int32 i = 0; i < lg; i++)
            {
                OutputOne(location + i, value[i]);
            }
        }

        protected void OutputString(Int64 location, String value)
        {
            Int32 lg = value.Length;
            for (Int32 i = 0; i < lg; i++)
            {
                // Keeps only the low byte of each character.
                outputBuffer[location + i] = (byte)value[i];
            }
        }

        /// <summary>
        /// Writes two big-endian bytes per character, so the output is twice the string length.
        /// </summary>
        protected void OutputUnicodeString(Int64 location, String value)
        {
            Int32 lg = value.Length;
            for (Int32 i = 0; i < lg; i++)
            {
                OutputTwo(location + (2 * i), value[i]);
            }
        }

        /// <summary>
        /// The one-byte length prefix counts characters, and a length over 255 keeps only its low
        /// byte; the Short forms below use a two-byte prefix instead.
        /// </summary>
        protected void OutputLenString(Int64 location, String value)
        {
            UInt32 lg = (UInt32)value.Length;
            OutputOne(location, lg);
            OutputString(location + 1, value);
        }

        protected void OutputLenUnicodeString(Int64 location, String value)
        {
            UInt32 lg = (UInt32)value.Length;
            OutputOne(location, lg);
            OutputUnicodeString(location + 1, value);
        }

        protected void OutputLenByteArray(Int64 location, Byte[] value)
        {
            UInt32 lg = (UInt32)value.Length;
            OutputOne(location, lg);
            OutputByteArray(location + 1, value);
        }

        protected void OutputShortString(Int64 location, String value)
        {
            UInt32 lg = (UInt32)value.Length;
            OutputTwo(location, lg);
            OutputString(location + 2, value);
        }

        protected void OutputShortUnicodeString(Int64 location, String value)
        {
            UInt32 lg = (UInt32)value.Length;
            OutputTwo(location, lg);
            OutputUnicodeString(location + 2, value);
        }

        protected void OutputShortByteArray(Int64 location, Byte[] value)
        {
            UInt32 lg = (UInt32)value.Length;
            OutputTwo(location, lg);
            OutputByteArray(location + 2, value);
        }

        /// <summary>
        /// Returns 8 although only the type is written here, because the four length bytes in front
        /// of it are counted too.
        /// </summary>
        public virtual Int64 DoOutputHeader(Int64 location)
        {
            OutputAtomName(location);
            return 8; // Length of the Atom name
        }

        public virtual Int64 DoOutputFinal(Int64 location)
        {
            return 0; // This is just the default
        }

        public virtual void UpdateMdatOffsets(Int64 mdataStart)
        {
            // This is so it can be overridden by the STCO
        }

        public virtual Int64 DoOutput(Int64 location)
        {
            Int64 total = 0;
            Int64 lenHere;
            Int64 lenSaveLocation = 0;
            Int64 actLocation = location;
            Boolean atom64 = false;

            // Atoms whose data nearly fills 32 bits use the extended form: a length field of 1,
            // the type, then an 8-byte length. The 1 is written now, and the real length goes at
            // location + 8.
            if (baseLength >= (UInt32.MaxValue - 7)) // Need 64-bit Atom Header
            {
                atom64 = true;
                OutputLong(location, 1);
                actLocation = location + 8;
                lenSaveLocation = 8;
            }

            // Output the Header
            lenHere = DoOutputHeader(location);
            // lenSaveLocation adds the 8 bytes of the extended length, so in that case the fixed
            // part starts 16 bytes in.
            location = location + lenHere + lenSaveLocation;
            total += lenHere + lenSaveLocation;

            // Output the Basic fixed part of the atom
            lenHere = DoOutputBasicFixedPart(location);
            location = location + lenHere;
            total += lenHere;

            // Output the Final part of the data
            lenHere = DoOutputFinal(location);
            total += lenHere;
             
            // Back up and put proper length in field
            if (atom64)
            {
                UInt32 high = (UInt32)((total >> 32) & UInt32.MaxValue);
                OutputLong(actLocation, high);
                OutputLong(actLocation + 4, (UInt32)(total & UInt32.MaxValue));
            }
            else
            {
                OutputLong(actLocation, (UInt32)total);
            }

            return total;
        }

        public virtual Int64 GetLength()
        {
            return AtomHeaderSize(baseLength) + baseLength; 
        }

        public virtual Int64 AtomHeaderLength()
        {
            if (GetLength() > UInt32.MaxValue)
            {
                return 16;
            }
            return 8;
        }

        protected virtual Int64 AtomHeaderSize(Int64 baseLen)
        {
            // If the length is larger than (UInt32.MaxValue - (Atom Header Size)) the length won't fit in 32 bits
            // need to do somthing special
            if ((8 + baseLength) > UInt32.MaxValue)
            {
                return 16;
            }
            return 8;
        }

        public virtual Boolean IsAtom64bit()
        {
            return (AtomHeaderLength() != 8);
        }

        public virtual Boolean HasData()
        {
            return (baseLength > 0);
        }

        public virtual Boolean HasSubAtoms()
        {
            return false;
        }

        /// <summary>
        /// Packs up to four characters big-endian and pads on the right with zero bytes. Example:
        /// "ab" gives 0x61620000; a longer string keeps only its first four characters.
        /// </summary>
        protected UInt32 ConvertStringToUint32(String v)
        {
            UInt32 res = 0;
            Int32 lg = v.Length;
            if (lg > 4)
            {
                lg = 4;
            }

            for (Int32 i = 0; i < lg; i++)
            {
                res = (res << 8) | (UInt32)(v[i]);
            }

            Int32 pad = lg;
            while (pad < 4)
            {
                res = (res << 8);
                pad++;
            }
            return res;
        }

        public void SetFileHandle(FileStream fh)
        {
            fileHandle = fh;
        }

        public void CreateBuffer(Int64 size)
        {
            outputBuffer = new Byte[size];
            outputBufferLength = size;
        }


        public void WriteBuffer()
        {
            // Writes the whole buffer from the start of the file; the length is cast to Int32, so
            // it must fit in that type.
            fileHandle.Seek(0, SeekOrigin.Begin);
            fileHandle.Write(outputBuffer, 0, (Int32)outputBufferLength);
        }

        public void SetFileLengthToBufferLength()
        {
            // Sets the file length to the buffer length, dropping any old bytes past it.
            fileHandle.SetLength(outputBufferLength);
        }
    }
}
