/*
 * Broadcast time constants: a capability code, two negative sentinels for unavailable and
 * unlimited time, and notices for ending a broadcast and for five-minute and one-minute warnings.
 */
namespace LansaLin;

internal static class BroadcastTimeStatus
{
    public const int Capability = 0x4C535431;
    public const int Unavailable = -2;
    public const int Unlimited = -1;
    public const string ExhaustedNotice = "오늘의 방송 이용 시간을 모두 사용해 방송을 종료합니다.";
    public const string UnavailableNotice = "방송 이용권을 확인할 수 없어 방송을 종료합니다.";
    public const string FiveMinuteNotice = "방송 이용 시간이 5분 이내로 남았습니다. 시간이 다 되면 방송이 종료됩니다.";
    public const string OneMinuteNotice = "방송 이용 시간이 1분 이내로 남았습니다. 시간이 다 되면 방송이 종료됩니다.";
}
