/*
 * Defines a container atom named "mdia" with base level 3.
 */
namespace IxmeZo.Seltaro.QtCreator {
    public class Mdia : ContainerBaseAtom {
        public Mdia() {
            baseLevel = 3;
            name = "mdia";
        }
    }
}
