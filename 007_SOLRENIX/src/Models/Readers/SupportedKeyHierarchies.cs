/*
 * Key hierarchy entry with an Active flag; HierarchyType and PINVerification are free-form
 * strings, not enums.
 */
namespace SOLRENIX.Models.Readers
{
    public class SupportedKeyHierarchies
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string HierarchyType { get; set; }
        public string PINVerification { get; set; }
        public bool Active { get; set; }
    }
}
