/*
 * Two string constants: a message prefix and the prefix used when displaying it.
 */
namespace LansaLin;
internal static class AdminBroadcastMessage
{
    internal const string Prefix = "@LansaLin.AdminBroadcast:";
    internal const string DisplayPrefix = "SYSTEM : ";
}
