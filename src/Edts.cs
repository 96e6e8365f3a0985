/*
 * Container atom named "edts" at baseLevel 3; all its behavior comes from ContainerBaseAtom.
 */
namespace IxmeZo.Seltaro.QtCreator {
    public class Edts : ContainerBaseAtom {
        public Edts() {
            baseLevel = 3;
            name = "edts";
        }
    }
}
