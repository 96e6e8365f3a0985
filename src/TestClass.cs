/*
 * Declares an empty class with only a default constructor.
 */
namespace IxmeZo.Seltaro.QtCreator
{
    public class TestClass
    {
        public TestClass()
        {
        }
    }
}
