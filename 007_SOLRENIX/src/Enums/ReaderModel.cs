/*
 * Card reader models, numbered from 1; 0 matches no member.
 */
namespace SOLRENIX.Enums
{
    public enum ReaderModel
    {
        BENNETT = 1,
        WAYNE = 2,
        INVENCO = 3,
    }
}
