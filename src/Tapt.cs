/*
 * A track-level container atom; only its children supply content.
 */
namespace IxmeZo.Seltaro.QtCreator {
    public class Tapt : ContainerBaseAtom {
        public Tapt() {
            baseLevel = 3;
            name = "tapt";
        }
    }
}
