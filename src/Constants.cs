/*
 * Compile-time protocol and application constants: chat packet headers and codes, sequence starts,
 * caster and flag counts, versions, user levels, token ids and audio sizes.
 */
namespace LansaLin;

internal enum CHAT_PACKET_HEADER_CODE : ushort
{
    NO_HEADER = 1,
    HEADER_NORMAL = 2,
}

internal enum CHAT_PACKET_CODE : ushort
{
    USER_LOGIN = 1,
    ERROR_CODE = 4,
    USER_LOGOUT = 5,
    CHAT = 30,
    WHISPER = 31,
    NOTICE = 32,
    USER_INFO = 40,
    LECTURE_INFO = 41,
    SYS_MSG = 42,
    SYS_COMMAND = 43,
    CASTER_INFO = 44,
    /// <summary>
    /// The screen codes are not declared in numeric order; each is identified by its value.
    /// </summary>
    SCREEN_REFRESH = 101,
    STUDENT_SCREEN_DELIVERY = 106,
    RELAY_SCREEN_DELIVERY = 102,
    RELAY_SCREEN_CATALOG = 103,
    RELAY_SCREEN_CATALOG_V2 = 105,
    RELAY_SCREEN_SIGNAL = 104,
    BROADCAST_TIME = 107,
    END = 0xFFFF,
}

internal static class CHAT_CONST
{
    /// <summary>
    /// Received sequence numbers start at 0, while sent ones start at 1.
    /// </summary>
    public const uint START_RECV_SEQ_NUM = 0;
    public const uint START_SEND_SEQ_NUM = 1;
}

internal static class GLOBAL_CONST
{
    public const string APP_NAME = "LansaLin2027";

    public const ushort MAX_CASTER_COUNT = 16;

    /// <summary>
    /// The teacher holds caster slot 0; 65535, the largest ushort, means no slot.
    /// </summary>
    public const ushort TEACHER_CASTER_POS = 0;
    public const ushort NO_CASTER_POS = 65535;

    public const int LECTURE_FLAGS_COUNT = 64;
    public const int CASTER_FLAGS_COUNT = 16;
    public const int USER_FLAGS_COUNT = 32;
    public const int MD5_LENGTH = 16;
    public const int VOD_VERSION = 6;
}

internal static class VersionStr
{
    const int SERVER_TOOL_MAGIC_CODE = 2053120032;
    /// <summary>
    /// Equals the private magic code; the host version is one higher.
    /// </summary>
    public const int ROOT_SERVER_VERSION = SERVER_TOOL_MAGIC_CODE;
    public const int HOST_SERVER_VERSION = 2053120033;
    public const string SERVER_PROGRAM_VERSION = "1.0.3";
    public const string PROGRAM_VERSION = "0.0.48";
    public const string BASIC_VERSION = "2027.0.0";
    public const string FULL_VERSION = "0.0.48";
    public const string CLIENT_VERSION = "0.0.48";
    public const string RELEASE_VERSION = "0.0.48";
}

internal enum USER_LEVEL_CODE : byte
{
    /// <summary>
    /// Lower values sort first; TeacherRoom orders participants by this byte and hides SYSTEM.
    /// </summary>
    SYSTEM = 1,
    TEACHER = 10,
    SUB_TEACHER = 11,
    WATCHER = 50,
    STUDENT = 100,
    MOBILE = 110,
    STUDENT_WITHOUT_CAST = 200,
    GUEST = 254,
    INVALID = 255,
}

internal enum TOKEN_ID : byte
{
    ECHO = 0,
    CHAT = 10,
    AUDIO = 15,
    VIDEO = 20,
    SCREEN = 25,
    WHITEBOARD = 30,
    VOD_CONTROL = 150,
    VOD_KEYFRAME = 160,
    VOD_CHAT = 170,
    MANAGER = 210,
    MANAGER_ACK = 211,
    UNKNOWN = 255,
    /// <summary>
    /// These aliases share values, so LOGIN, EXPEL_USER and LECTURE_INIT_REQUEST are the same byte
    /// and only context distinguishes them.
    /// </summary>
    PING = ECHO,
    LECTURE_CMD = CHAT,
    MIC_STREAMING = AUDIO,
    LOGIN = MANAGER,
    LECTURE_INIT_REQUEST = MANAGER,
    EXPEL_USER = MANAGER,
    LOGIN_RESULT = MANAGER_ACK,
    LECTURE_INIT_RESULT = MANAGER_ACK,
}

internal static class CLIENT_AUDIO_CONST
{
    public const int SAMPLE_RATE = 48000;
    public const int BITS_PER_SAMPLE = 16;
    public const int BYTES_PER_SAMPLE = BITS_PER_SAMPLE / 8;
    public const int CHANNELS = 1;
    /// <summary>
    /// 48000 × 2 = 96000 bytes per second of mono audio.
    /// </summary>
    public const int SAMPLE_BYTES_PER_SEC = SAMPLE_RATE * BYTES_PER_SAMPLE;

    public const int AUDIO_PACKET_PER_SECOND = 20;

    /// <summary>
    /// 48000 / 20 × 2 = 4800 bytes, one 50 ms packet.
    /// </summary>
    public const int WAVEIN_BUFFER_SIZE = SAMPLE_RATE / AUDIO_PACKET_PER_SECOND * BYTES_PER_SAMPLE;
    /// <summary>
    /// 288000 bytes, three seconds of audio.
    /// </summary>
    public const int WAVEOUT_MAX_BUFFER_SIZE = SAMPLE_RATE * BYTES_PER_SAMPLE * 3;
    /// <summary>
    /// 60 packets, also three seconds at 20 per second.
    /// </summary>
    public const int AUDIO_MAX_PACKET_COUNT = AUDIO_PACKET_PER_SECOND * 3;
}
