/*
 * Turns a launch URI into a live-lecture join request. WebLaunch.Parse yields the query, and Parse
 * rejects VOD launches and a sitecode of "@@@direct". It then validates the root endpoint, lecture
 * id and role, and builds the immutable request. ToString returns fixed text, so logging the
 * object shows no field values.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace LansaLin.Receiver;

/// <summary>학생 전용 강의 입장 요청입니다. VOD 시청 실행은 제외합니다.</summary>
public sealed class JoinRequest
{
    public string UserId { get; private init; }
    public string Nickname { get; private init; }
    public string SiteCode { get; private init; }
    public string Title { get; private init; }
    public string YouTubeChannel { get; private init; }
    public uint LectureId { get; private init; }
    public uint Role { get; private init; }
    public IPEndPoint RootEndpoint { get; private init; }

    /// <summary>로그에 개인정보, 접속코드, 강의 위치가 출력되지 않도록 합니다.</summary>
    public override string ToString() => "LansaLin 학생 접속 요청";
    internal string? Credential { get; set; }

    /// <summary>실행 URI에 녹화 위치가 있으면 그 값을 반환합니다.</summary>
    public static string? GetVodLocation(string uri) => WebLaunch.Parse(uri)?["vod"];

    private static string ParseYouTubeHandle(string handle)
    {
        // Accepts only @ plus 1 to 100 letters, marks, digits, _, ., · or -. Anything else, null
        // included, yields an empty string instead of an error.
        if (string.IsNullOrEmpty(handle) || handle.Length > 101 ||
            !Regex.IsMatch(handle, @"\A@[\p{L}\p{M}\p{N}_.·-]{1,100}\z")) return "";
        return new Uri("https://www.youtube.com/" + handle).AbsoluteUri;
    }

    public static JoinRequest Parse(string uri)
    {
        var query = WebLaunch.Parse(uri);
        if (query is null || query["vod"] is not null || query["sitecode"] == "@@@direct")
            throw new ArgumentException("웹사이트의 강의 입장 버튼으로 실행해 주세요.");
        // Port must be a non-zero ushort. lectureid uses NumberStyles.None, so "+5" or " 5" fail.
        // level must be one of the four listed student-side roles.
        if (!IPAddress.TryParse(query["logip"], out var address) || !ushort.TryParse(query["logport"], out var port) ||
            port == 0 || !uint.TryParse(query["lectureid"], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var lectureId) || !uint.TryParse(query["level"], out var role) ||
            role is not ((uint)USER_LEVEL_CODE.STUDENT or (uint)USER_LEVEL_CODE.MOBILE or
            (uint)USER_LEVEL_CODE.STUDENT_WITHOUT_CAST or (uint)USER_LEVEL_CODE.GUEST))
            throw new ArgumentException("학생용 강의 접속 정보가 올바르지 않습니다.");
        // UserId, Nickname and SiteCode stay null if their parameters are absent, while Title and
        // Credential fall back to empty.
        return new JoinRequest
        {
            UserId = query["id"],
            Nickname = query["nickname"],
            SiteCode = query["sitecode"],
            Title = query["lecturetitle"] ?? "",
            YouTubeChannel = ParseYouTubeHandle(query["youtube"]),
            LectureId = lectureId,
            Role = role,
            RootEndpoint = new(address, port),
            Credential = query["auth"] ?? ""
        };
    }
}

public sealed record Participant(uint Key, string Name, byte Role, bool Connected, bool CanChat);
