/*
 * A sealed store class that declares no members.
 */
namespace FD2Configuration.Persistence;

public sealed class JsonConfigStore
{
}
