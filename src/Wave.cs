/*
 * Defines a container atom that fills itself with a Frma, an Enda and a TerminatorAtom when
 * constructed; the three shorter constructors all chain to the two-argument one, defaulting the
 * type to "in24" and the flag to true.
 */
namespace IxmeZo.Seltaro.QtCreator {
    /// <summary>
    /// Class representing the 'wave' audio format atom
    /// </summary>
    public class Wave : ContainerBaseAtom {

        /// <summary>
        /// Class constructor
        /// </summary>
        public Wave() : this("in24", true) {}

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="type">Wave type (defined by Apple.  i.e. "ipcm")</param>
        public Wave(string type) : this(type, true) {}

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="little">Little endian or big endian</param>
        public Wave(bool little) : this("in24", little) {}

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="type">Wave type (defined by Apple.  i.e. "ipcm")</param>
        /// <param name="little">Little endian or big endian</param>
        public Wave(string type, bool little) {
            // The atom name is always "wave", whatever type string is passed.
            name = "wave";

            Frma frma = new Frma(type);
            Enda enda = new Enda(little);
            TerminatorAtom term = new TerminatorAtom();

            // Children are added in the order Frma, Enda, terminator, so the terminator is always
            // the last child this constructor adds.
            AddAtom(frma);
            AddAtom(enda);
            AddAtom(term);
        }
    }
}
