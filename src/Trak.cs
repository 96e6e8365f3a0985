/*
 * Container atom named "trak" at baseLevel 2; all its behavior comes from ContainerBaseAtom.
 */
namespace IxmeZo.Seltaro.QtCreator {
    public class Trak : ContainerBaseAtom {
        public Trak() {
            baseLevel = 2;
            name = "trak";
        }
    }
}
