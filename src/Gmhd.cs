/*
 * Container atom named "gmhd" at baseLevel 5; all its behavior comes from ContainerBaseAtom.
 */
namespace IxmeZo.Seltaro.QtCreator {
    public class Gmhd : ContainerBaseAtom {
        public Gmhd() {
            baseLevel = 5;
            name = "gmhd";
        }
    }
}
