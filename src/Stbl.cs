/*
 * Sample-table container atom "stbl" at baseLevel 5. It also carries four frame numbers for its
 * track: first and last frame, and first and last playable frame. These are plain stored values
 * that start at zero, and this class does not write them itself.
 */
namespace IxmeZo.Seltaro.QtCreator {
    public class Stbl : ContainerBaseAtom {
        private uint firstFrameInTrak = 0;
        private uint lastFrameInTrak = 0;
        private uint firstPlayableFrameInTrak = 0;
        private uint lastPlayableFrameInTrak = 0;

        public uint FirstFrameInTrak { get { return firstFrameInTrak; } set { firstFrameInTrak = value; } }
        public uint LastFrameInTrak { get { return lastFrameInTrak; } set { lastFrameInTrak = value; } }
        public uint FirstPlayableFrameInTrakShifted { get { return firstPlayableFrameInTrak; } set { firstPlayableFrameInTrak = value; } }
        public uint LastPlayableFrameInTrakShifted { get { return lastPlayableFrameInTrak; } set { lastPlayableFrameInTrak = value; } }

        public Stbl() {
            baseLevel = 5;
            name = "stbl";
        }
    }
}
