/*
 * Holds client-wide compile-time switches; GetAlias ignores the login id and returns the nickname
 * unchanged.
 */
namespace LansaLin;

internal static class COMMON_COMPILE_CONST {
#pragma warning disable CS0162
    private const bool USER_ALIAS_AS_USER_LOGIN_ID = false;
#pragma warning restore CS0162
    public const bool CLIENT_PRINT_CHAT = true;

    public static string GetAlias(string UserLoginId, string UserNickName) {
        return UserNickName;
    }
}
