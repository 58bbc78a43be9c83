/*
 * Defines the fixed user keys and login ids for the recorder and VOD playback, plus Korean display
 * labels for user levels.
 */
namespace LansaLin;

using System;

internal static class STOCK_USER_CONST {
    public const uint INVALID_USER_KEY = UInt32.MaxValue;
    public const uint RECORDER_USER_KEY = UInt32.MaxValue - 1;
    public const string RECORDER_USER_LOGIN_ID = "녹화기";
    public const string VOD_USER_LOGIN_ID = "VOD재생";
    public const uint VOD_LECTURE_KEY = UInt32.MaxValue - 1;
    /// <summary>
    /// Slot 0 gives "녹화기#1"; ids are numbered from 1.
    /// </summary>
    public static string RemoteRecorderId(int slot) => "녹화기#" + (slot + 1);
    public static int RecorderSlot(string id) {
        // Only slots 0–2 are recognized; any other id gives -1.
        for (var i = 0; i < 3; ++i) if (id == RemoteRecorderId(i)) return i;
        return -1;
    }
    /// <summary>
    /// Accepts exactly the four keys UInt32.MaxValue - 4 through UInt32.MaxValue - 1.
    /// </summary>
    public static bool IsRecorderKey(uint key) => key <= RECORDER_USER_KEY && key >= RECORDER_USER_KEY - 3;
}

internal static class UserLevelTypeExtension {
    /// <summary>
    /// Any value not listed, including an undefined cast, yields "비정상".
    /// </summary>
    public static string Enum2String(this USER_LEVEL_CODE ul) {
        switch (ul) {
            case USER_LEVEL_CODE.TEACHER:
                return "강사";
            case USER_LEVEL_CODE.SYSTEM:
                return "시스템";
            case USER_LEVEL_CODE.GUEST:
                return "게스트";
            case USER_LEVEL_CODE.STUDENT:
                return "수강생";
            case USER_LEVEL_CODE.MOBILE:
                return "모바일";
            case USER_LEVEL_CODE.SUB_TEACHER:
                return "부강사";
            case USER_LEVEL_CODE.WATCHER:
                return "감시자";
            default:
                return "비정상";
        }
    }
}
