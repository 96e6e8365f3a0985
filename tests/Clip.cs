/*
 * Helpers that the tests use to build a clip on disk and read back what the library produces. Clip
 * makes a folder under a unique temporary directory and writes binary index files into it: an
 * 8192-byte header, then 16-byte frame records. It also writes patterned media files, and its
 * static methods build PdrDB XML strings. Log registers as a global Trace listener for its
 * lifetime and keeps each message as an entry. Mov parses the written QuickTime file into a flat
 * list of atom paths and data offsets, failing the test unless every container's children fill it
 * exactly. A test typically creates a Clip, writes indexes, calls the library with XML built here,
 * then inspects the result through Mov.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using IxmeZo.Seltaro.QtCreator;
using Xunit;

// XmlToQt's singleton, the atoms' static buffer and the abort flag are shared: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QtCreator.Tests
{
    // A clip folder in a temporary directory, with the index and media files a test writes into it
    public sealed class Clip : IDisposable
    {
        /// <summary>
        /// A GUID in its 32-digit form names the directory, so two instances do not share files,
        /// and Dispose deletes the whole directory.
        /// </summary>
        public readonly string Root;
        /// <summary>
        /// CreateDirectory makes every missing level, so a folderName with separators gives nested
        /// folders.
        /// </summary>
        public readonly string Folder;

        public Clip(string folderName = "Test.clip")
        {
            Root = Path.Combine(Path.GetTempPath(), "qtc" + Guid.NewGuid().ToString("N"));
            Folder = Path.Combine(Root, folderName);
            Directory.CreateDirectory(Folder);
        }

        public string MoviePath
        {
            // Named after the folder without its extension and placed inside it: Test.clip gives
            // Test.clip/Test.mov, and Other gives Other/Other.mov.
            get { return Path.Combine(Folder, Path.GetFileNameWithoutExtension(Folder) + ".mov"); }
        }

        // Header block then 16-byte records; the fields run from 0 to lastField, two a frame
        public void Index(string name, MediaType type, uint lastField, VioFrameRate rate = VioFrameRate.VIO_FR_25,
            uint flags = 0, params VideoIndexInfo[] records)
        {
            // At least one record slot is allocated, so an index with no records still has one
            // zeroed record after the 8192-byte header.
            byte[] data = new byte[8192 + 16 * Math.Max(1, records.Length)];
            Put(data, 0, (uint)type);
            Put(data, 12, lastField);
            // Stores the number of the last record, clamped to 0 when there are no records.
            Put(data, 16, (uint)Math.Max(0, records.Length - 1));
            Put(data, 20, (uint)rate);
            Put(data, 28, 2);
            Put(data, 36, flags);
            for (int i = 0; i < records.Length; i++)
            {
                // Record layout: 8-byte offset, 4-byte size at +8, picture type at +12.
                // BitConverter uses the machine's byte order, not the big-endian order that Mov
                // reads.
                BitConverter.GetBytes(records[i].frameOffset).CopyTo(data, 8192 + 16 * i);
                Put(data, 8192 + 16 * i + 8, records[i].frameSize);
                Put(data, 8192 + 16 * i + 12, (uint)records[i].pictureType);
            }
            File.WriteAllBytes(Path.Combine(Folder, name), data);
        }

        public byte[] Media(string name, int length)
        {
            byte[] data = new byte[length];
            // Bytes cycle through 0 to 250, so the content varies along the file and a copy taken
            // from a wrong offset no longer matches the returned array.
            for (int i = 0; i < length; i++)
                data[i] = (byte)(i % 251);
            File.WriteAllBytes(Path.Combine(Folder, name), data);
            return data;
        }

        private static void Put(byte[] data, int offset, uint value)
        {
            BitConverter.GetBytes(value).CopyTo(data, offset);
        }

        public void Dispose()
        {
            // Deletes everything under Root, including any Assets tree a test made beside the clip
            // folder.
            Directory.Delete(Root, true);
        }

        // PdrDB layout: movie fields, then tracks
        public static string Summit(string movie, string sourceClips = "")
        {
            // sourceClips goes inside Data before Movie, which is where the SourceClip entries for
            // asset-id lookups are placed.
            return "<XML xmlns='PdrDB__1.0'><Data>" + sourceClips + "<Movie>" + movie + "</Movie></Data></XML>";
        }

        public static string Marks(uint markOut, string construction = "<Construction>DoneConstruction</Construction>",
            string format = "Format625")
        {
            // MarkIn is always 0. Passing an empty construction leaves out the Construction
            // element entirely.
            return "<MarkIn>0</MarkIn><MarkOut>" + markOut + "</MarkOut><VideoFormat>" + format + "</VideoFormat>" + construction;
        }

        public static string Track(string type, string name, string index, uint mediaOut, string extra = "")
        {
            // FileType follows from the type name: any type containing Audio becomes AudioSegment,
            // and every other type, timecode included, becomes VideoSegment. The extra text lands
            // inside MediaSegment.
            return "<Track><Type>" + type + "</Type><MediaSegment><Name>" + name + "</Name><TrackIndex>" + index +
                "</TrackIndex><MediaIn>0</MediaIn><MediaOut>" + mediaOut + "</MediaOut><FileType>" +
                (type.Contains("Audio") ? "AudioSegment" : "VideoSegment") + "</FileType>" + extra + "</MediaSegment></Track>";
        }
    }

    // The lines the library logs while it is alive
    public sealed class Log : TraceListener
    {
        public readonly List<string> Lines = new List<string>();

        public Log()
        {
            // Trace.Listeners is process-wide, so any trace written between construction and
            // Dispose lands here, whatever its source.
            Trace.Listeners.Add(this);
        }

        public override void Write(string message)
        {
            // Write and WriteLine each add their own entry, so Has only matches text that sits
            // within a single call's message.
            Lines.Add(message);
        }

        public override void WriteLine(string message)
        {
            Lines.Add(message);
        }

        public bool Has(string text)
        {
            return Lines.Any(l => l.Contains(text));
        }

        protected override void Dispose(bool disposing)
        {
            // Unregistering stops a disposed Log from collecting lines during later tests.
            Trace.Listeners.Remove(this);
            base.Dispose(disposing);
        }
    }

    // Reads a written movie back: each atom with its path from the top
    public sealed class Mov
    {
        /// <summary>
        /// Only these types are parsed as child atoms. Every other atom, stsd included, stays one
        /// opaque entry.
        /// </summary>
        private static readonly string[] containers = { "moov", "trak", "mdia", "minf", "stbl", "edts", "dinf", "udta", "tapt", "gmhd", "tmcd" };
        public readonly byte[] Data;
        public readonly List<KeyValuePair<string, long>> Atoms = new List<KeyValuePair<string, long>>();

        public Mov(string path)
        {
            Data = File.ReadAllBytes(path);
            // The top-level atoms must cover the file exactly, otherwise the constructor fails the
            // test.
            Assert.Equal(Data.Length, Read(0, Data.Length, ""));
        }

        // Returns the bytes the atoms between start and end cover; they must fill it exactly
        private long Read(long start, long end, string parent)
        {
            long pos = start;
            while (pos < end)
            {
                // The size counts the header too. A size of 1 means the real 64-bit size follows
                // the type, making the header 16 bytes.
                long size = U32(pos);
                long header = 8;
                if (size == 1)
                {
                    size = ((long)U32(pos + 8) << 32) | U32(pos + 12);
                    header = 16;
                }
                string path = parent + Encoding.ASCII.GetString(Data, (int)pos + 4, 4);
                // Stores where the atom's data begins, after the header, so callers add field
                // offsets from there.
                Atoms.Add(new KeyValuePair<string, long>(path, pos + header));
                // Only the last four characters are compared, so a container type is recursed into
                // wherever it nests.
                if (containers.Contains(path.Substring(path.Length - 4)))
                    Assert.Equal(size - header, Read(pos + header, pos + size, path + "/"));
                pos += size;
            }
            Assert.Equal(end, pos);
            return pos - start;
        }

        // Data offsets of the atoms with this path
        public long[] All(string path)
        {
            return Atoms.Where(a => a.Key == path).Select(a => a.Value).ToArray();
        }

        public uint U32(long pos)
        {
            // Big-endian, the byte order of QuickTime fields.
            return (uint)(Data[pos] << 24 | Data[pos + 1] << 16 | Data[pos + 2] << 8 | Data[pos + 3]);
        }

        public string Text(long pos, int length)
        {
            return Encoding.ASCII.GetString(Data, (int)pos, length);
        }

        public string[] Formats()
        {
            // Offset 12 skips stsd's version/flags, entry count and first entry size, landing on
            // the first entry's four-character format. The result is one string per track, in file
            // order.
            return All("moov/trak/mdia/minf/stbl/stsd").Select(p => Text(p + 12, 4)).ToArray();
        }
    }
}
