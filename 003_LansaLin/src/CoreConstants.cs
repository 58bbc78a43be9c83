namespace LansaLin;
/// <summary>
/// The host version is the root magic plus one, so the two values never match.
/// </summary>
internal static class VersionStr { private const int SERVER_TOOL_MAGIC_CODE = 0x7A602020; public const int ROOT_SERVER_VERSION = SERVER_TOOL_MAGIC_CODE; public const int HOST_SERVER_VERSION = SERVER_TOOL_MAGIC_CODE + 1; public const string SERVER_PROGRAM_VERSION = "1.0.3"; public const string PROGRAM_VERSION = "0.0.48"; public const string BASIC_VERSION = "2027.0.0"; public const string FULL_VERSION = "0.0.48"; public const string CLIENT_VERSION = "0.0.48"; public const string REALSE_VERSION = "0.0.48"; }
internal enum TOKEN_ID : byte { ECHO = 0, CHAT = 10, AUDIO = 15, VIDEO = 20, SCREEN = 25, WHITEBOARD = 30, VOD_CONTROL = 150, VOD_KEYFRAME = 160, VOD_CHAT = 170, MANAGER = 210, MANAGER_ACK = 211, UNKNOWN = 255 }
internal enum CHAT_PACKET_HEADER_CODE : ushort { NO_HEADER = 1, HEADER_NORMAL = 2 }
internal enum CHAT_PACKET_CODE : ushort { USER_LOGIN = 1, ERROR_CODE = 4, USER_LOGOUT = 5, CHAT = 30, WHISPER = 31, NOTICE = 32, USER_INFO = 40, LECTURE_INFO = 41, SYS_MSG = 42, SYS_COMMAND = 43, CASTER_INFO = 44, SCREEN_REFRESH = 101, RELAY_SCREEN_DELIVERY = 102, RELAY_SCREEN_CATALOG = 103, STUDENT_SCREEN_DELIVERY = 106, RELAY_SCREEN_CATALOG_V2 = 105, RELAY_SCREEN_SIGNAL = 104, BROADCAST_TIME = 107, END = 0xffff }
internal enum USER_LEVEL_CODE : byte { SYSTEM = 1, TEACHER = 10, SUB_TEACHER = 11, WATCHER = 50, STUDENT = 100, MOBILE = 110, STUDENT_WITHOUT_CAST = 200, GUEST = 254, INVALID = 255 }
/// <summary>
/// Receiving counts from 0 and sending from 1.
/// </summary>
internal static class CHAT_CONST { public const uint START_RECV_SEQ_NUM = 0; public const uint START_SEND_SEQ_NUM = 1; }
/// <summary>
/// 48000 Hz × 2 bytes × 1 channel = 96000 bytes/s. At 20 packets/s that is 4800 bytes (50 ms) per
/// packet. The 288000-byte output cap is 60 packets, or 3 seconds.
/// </summary>
internal static class CLIENT_AUDIO_CONST { public const int SAMPLE_RATE = 48000; public const int BITS_PER_SAMPLE = 16; public const int BYTES_PER_SAMPLE = 2; public const int CHANNELS = 1; public const int SAMPLE_BYTES_PER_SEC = 96000; public const int AUDIO_PACKET_PER_SECOND = 20; public const int WAVEIN_BUFFER_SIZE = 4800; public const int WAVEOUT_MAX_BUFFER_SIZE = 288000; public const int AUDIO_MAX_PACKET_COUNT = 60; }
/// <summary>
/// NO_CASTER_POS lies outside the 0–15 caster slots, and caster flags follow MAX_CASTER_COUNT.
/// </summary>
internal static class GLOBAL_CONST { public const string APP_NAME = "LansaLin2027"; public const ushort MAX_CASTER_COUNT = 16; public const ushort TEACHER_CASTER_POS = 0; public const ushort NO_CASTER_POS = 0xffff; public const int LECTURE_FLAGS_COUNT = 64; public const int CASTER_FLAGS_COUNT = MAX_CASTER_COUNT; public const int USER_FLAGS_COUNT = 32; public const int MD5_LENGTH = 16; public const int VOD_VERSION = 6; }
internal static class AdminBroadcastMessage { internal const string Prefix = "@LansaLin.AdminBroadcast:"; internal const string DisplayPrefix = "SYSTEM : "; }
/// <summary>
/// Unlimited and Unavailable are negative so they cannot be confused with a remaining time.
/// </summary>
internal static class BroadcastTimeStatus { public const int Capability = 0x4C535431; public const int Unlimited = -1; public const int Unavailable = -2; public const string ExhaustedNotice = "오늘의 방송 이용 시간을 모두 사용해 방송을 종료합니다."; public const string UnavailableNotice = "방송 이용권을 확인할 수 없어 방송을 종료합니다."; public const string FiveMinuteNotice = "방송 이용 시간이 5분 이내로 남았습니다. 시간이 다 되면 방송이 종료됩니다."; public const string OneMinuteNotice = "방송 이용 시간이 1분 이내로 남았습니다. 시간이 다 되면 방송이 종료됩니다."; }
