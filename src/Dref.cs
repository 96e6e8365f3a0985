/*
 * Builds a track's data reference atoms. The dref atom writes its version and flags, then its
 * entry count, which it takes from its child atoms. Each alis child either marks the data as lying
 * in the movie file itself, or carries an alias record that locates the media file. The record
 * form works out four things from the full paths of the media and the movie: the media's volume,
 * its file name, a colon-separated absolute path, and the directory levels between the two files.
 */
using System;
using System.IO;

namespace IxmeZo.Seltaro.QtCreator {
    // Data reference atom: its entries are its children
    public class Dref : ContainerBaseAtom {
        public Dref() {
            baseLevel = 6;
            name = "dref";
            baseLength = 8;
        }

        public override long DoOutputBasicFixedPart(long location) {
            OutputLong(location, 0); // version and flags
            OutputLong(location + 4, atomList.Count);
            return baseLength;
        }
    }

    // Alias data reference: the movie file itself (flag 1) or a Mac OS alias record (version 2) of the media
    public class Alis : BaseAtom {
        private const int recordFixedLength = 150;
        private uint flags;
        private string volumeName = "";
        private string fileName = "";
        private string absolutePath = "";
        private uint nlvlFrom;
        private uint nlvlTo;

        public Alis() {
            baseLevel = 7;
            name = "alis";
            flags = 1;
            baseLength = 4;
        }

        public Alis(string mediaFile, string movieFile) {
            baseLevel = 7;
            name = "alis";
            string[] media = SplitFullPath(mediaFile, out volumeName);
            string volume;
            string[] movie = SplitFullPath(movieFile, out volume);
            int common = 0;
            // Counts the leading directories the two paths share, never comparing the last
            // component, which is the file name. Media C:\clips\a\v.dv and movie C:\clips\m.mov
            // give common 1, nlvlFrom 1, nlvlTo 2 and absolute path C:clips:a:v.dv.
            while (common < media.Length - 1 && common < movie.Length - 1 && media[common] == movie[common]) {
                common++;
            }
            nlvlFrom = (uint)(movie.Length - common);
            nlvlTo = (uint)(media.Length - common);
            fileName = media[media.Length - 1];
            absolutePath = volumeName + ":" + String.Join(":", media);
            baseLength = 4 + RecordLength();
        }

        private static string[] SplitFullPath(string file, out string volume) {
            // Backslashes become the platform separator before the path is resolved, and the
            // volume is the path root with its separators and colon trimmed off.
            string full = Path.GetFullPath(file.Replace('\\', Path.DirectorySeparatorChar));
            string root = Path.GetPathRoot(full);
            volume = root.Trim('\\', '/', ':');
            return full.Substring(root.Length).Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private int RecordLength() {
            // The length is the fixed part, plus 4 bytes of tag type and length, plus the path
            // padded to an even length, plus a 4-byte end marker. A 14-character path gives 172.
            return recordFixedLength + 4 + ((absolutePath.Length + 1) & ~1) + 4;
        }

        public override long DoOutputBasicFixedPart(long location) {
            OutputThree(location + 1, flags);
            // The flag 1 form has no record, so only its version and flags are written.
            if (flags == 1) {
                return baseLength;
            }
            long r = location + 4;
            OutputTwo(r + 4, RecordLength());
            OutputTwo(r + 6, 2); // alias record version
            OutputLenString(r + 10, volumeName.Substring(0, Math.Min(volumeName.Length, 27)));
            OutputString(r + 42, "H+");
            OutputLenString(r + 50, fileName.Substring(0, Math.Min(fileName.Length, 63)));
            OutputTwo(r + 130, nlvlFrom);
            OutputTwo(r + 132, nlvlTo);
            OutputTwo(r + recordFixedLength, 2); // absolute path
            OutputShortString(r + recordFixedLength + 2, absolutePath);
            OutputTwo(r + RecordLength() - 4, 0xFFFF); // end of the list
            return baseLength;
        }
    }
}
