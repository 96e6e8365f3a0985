/*
 * Container atom named "dinf" at baseLevel 5; all its behavior comes from ContainerBaseAtom.
 */
namespace IxmeZo.Seltaro.QtCreator {
    public class Dinf : ContainerBaseAtom {
        public Dinf() {
            baseLevel = 5;
            name = "dinf";
        }
    }
}
