/*
 * Defines a container atom named "minf" with base level 4, one more than mdia's.
 */
namespace IxmeZo.Seltaro.QtCreator {
    public class Minf : ContainerBaseAtom {
        public Minf() {
            baseLevel = 4;
            name = "minf";
        }
    }
}
