namespace IxmeZo.Seltaro.QtCreator {
    // The movie file itself: a container with no header of its own.
    public class MovieAtom : ContainerBaseAtom {
        public MovieAtom() {
            baseLevel = 0;
        }

        public override long GetLength() {
            long total = 0;
            foreach (BaseAtom b in atomList) {
                total += b.GetLength();
            }
            return total;
        }

        public override long DoOutput(long location) {
            return DoOutputFinal(location);
        }
    }
}
