namespace LansaLin;

using System.IO;

/// <summary>
/// Both helpers always throw InvalidDataException, so these checks stay active in every build.
/// </summary>
internal static class D {
    public static void Assert(bool condition) {
        if (!condition) throw new InvalidDataException("화면 데이터 검증에 실패했습니다.");
    }
    public static void NeverHere() {
        throw new InvalidDataException("지원하지 않는 화면 형식입니다.");
    }
}
