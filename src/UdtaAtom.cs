/*
 * A udta container atom at nesting level 2, adding no fields.
 */
namespace IxmeZo.Seltaro.QtCreator {
    public class UdtaAtom : ContainerBaseAtom {
        public UdtaAtom() {
            baseLevel = 2;
            name = "udta";
        }
    }
}
