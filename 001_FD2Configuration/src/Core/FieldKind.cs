/*
 * Lists four field kinds with explicit values 0 through 3.
 */
namespace FD2Configuration.Core
{
    public enum FieldKind
    {
        Text = 0,
        Combo = 1,
        Check = 2,
        Integer = 3,
    }
}
