/*
 * A top-level container atom; only its children supply content.
 */
namespace IxmeZo.Seltaro.QtCreator {
    public class Moov : ContainerBaseAtom {
        public Moov() {
            baseLevel = 1;
            name = "moov";
        }
    }
}
