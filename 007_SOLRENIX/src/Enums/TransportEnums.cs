/*
 * Nests the ResponseExpectation enum, valued None 0, Optional 1, Required 2.
 */
namespace SOLRENIX.Enums
{
    public class TransportEnums
    {
        public enum ResponseExpectation
        {
            None = 0,
            Optional = 1,
            Required = 2
        }
    }
}
