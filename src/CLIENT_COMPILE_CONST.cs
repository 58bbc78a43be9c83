/*
 * Holds the screen-packing switches; both MD5 flags are static readonly without initializers, so
 * they stay false.
 */
namespace LansaLin;

static class CLIENT_COMPILE_CONST
{
    internal const bool SCREEN_PACK_DONT_PACKING = false;
    internal static readonly bool SCREEN_PACK_ADD_MD5;
    internal static readonly bool SCREEN_PACK_CHECK_MD5_WHEN_PACKING;
}
