/*
 * Positional record bundling a chat's Id, Title, Cwd, Status and Archived flag, compared by value.
 */
namespace Platzpruefer
{
    public record ChatInfo(string Id, string Title, string Cwd, string Status, bool Archived);
}
