/*
 * A container atom named tmcd at nesting level 6, adding no fields.
 */
namespace IxmeZo.Seltaro.QtCreator {
    public class Tmcd : ContainerBaseAtom {
        public Tmcd() {
            baseLevel = 6;
            name = "tmcd";
        }
    }
}
