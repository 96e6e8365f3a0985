namespace IxmeZo.Seltaro.QtCreator {
    // Sample description atom holding one sample description; the subclasses write its optional fixed part
    public class Stsd : ContainerBaseAtom {
        protected uint version = 0;
        protected string dataFormat = "";
        protected ushort subVersion = 0;
        protected ushort subRevision = 0;
        protected long optionalFixed = 0;

        public Stsd() {
            baseLevel = 6;
            name = "stsd";
            baseLength = 24;
        }

        public void SetFormat(string format) {
            dataFormat = format;
        }

        public void SetVersion(uint v) {
            version = v;
        }

        public virtual void SetSubVersion(uint v) {
            subVersion = (ushort)v;
        }

        public void SetSubRevision(uint v) {
            subRevision = (ushort)v;
        }

        public override long GetLength() {
            return base.GetLength() + optionalFixed;
        }

        public override long DoOutputBasicFixedPart(long location) {
            OutputOne(location, version);                  // flags stay 0
            OutputLong(location + 4, 1);                   // number of entries
            OutputLong(location + 8, GetLength() - 16);    // sample description size
            OutputString(location + 12, dataFormat);
            OutputTwo(location + 22, 1);                   // data reference index, after 6 reserved bytes
            return baseLength;
        }
    }
}
