/*
 * Holds a product number and product name as two independently settable strings, with no
 * validation.
 */
namespace AlteRel
{
    public class IFSFProduct
    {
        public string productno { get; set; }
        public string productname { get; set; }
    }
}
