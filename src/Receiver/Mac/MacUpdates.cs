/*
 * Reads an update feed address from a file beside the app and fetches a small JSON release
 * description. It checks that description against this Mac's CPU and the running version, and
 * returns a release only when it is newer. DownloadInstallerAsync then streams the package into a
 * new temp directory while hashing it, checks the size, hash, entry list and Installer.plist, and
 * unpacks it with ditto. It returns the path of Install.command. Callers go ConfiguredFeed, then
 * FindAsync, then DownloadInstallerAsync with the returned Release.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace LansaLin.Receiver.Mac;

internal static class MacUpdates {
    /// <summary>
    /// Cap on the declared package size (200 MiB); the unpacked total is limited separately to 1
    /// GiB in CheckArchive.
    /// </summary>
    private const long MaxArchive = 200 * 1024 * 1024;
    /// <summary>
    /// With redirects off, a 3xx answer fails EnsureSuccessStatusCode instead of being followed.
    /// The client has no timeout of its own; each call sets its deadline through a linked token.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) {
        Timeout = Timeout.InfiniteTimeSpan
    };
    /// <summary>
    /// Empty on other CPUs, and Parse rejects an empty runtime, so no update is ever offered there.
    /// </summary>
    internal static string Runtime => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture switch {
        System.Runtime.InteropServices.Architecture.X64 => "osx-x64",
        System.Runtime.InteropServices.Architecture.Arm64 => "osx-arm64",
        _ => ""
    };
    /// <summary>
    /// Null means no feed file, so updates are off; an oversized file or a bad address throws
    /// instead.
    /// </summary>
    internal static Uri? ConfiguredFeed() {
        string path = Path.Combine(AppContext.BaseDirectory, "mac-update-feed.txt");
        if (!File.Exists(path)) return null;
        if (new FileInfo(path).Length > 4096) throw new InvalidDataException("업데이트 주소가 너무 깁니다.");
        return PublicHttps(File.ReadAllText(path).Trim());
    }
    /// <summary>
    /// Only absolute https addresses with no user info, query or fragment pass.
    /// </summary>
    private static Uri PublicHttps(string text) => Uri.TryCreate(text, UriKind.Absolute, out Uri? result)
        && result.Scheme == Uri.UriSchemeHttps && result.UserInfo.Length == 0
        && result.Query.Length == 0 && result.Fragment.Length == 0
        ? result : throw new InvalidDataException("업데이트 주소가 올바르지 않습니다.");
    internal sealed record Release(Version Version, Uri Download, long Size, string Sha256);
    internal static async Task<Release?> FindAsync(Uri feed, Version current, CancellationToken cancellation) {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // Twenty seconds cover both the headers and the body read, and caller cancellation still
        // applies.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using HttpResponseMessage response = await Http.GetAsync(feed, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        // Checked only when the header is sent; the bounded read below enforces the limit either
        // way.
        if (response.Content.Headers.ContentLength is > 32 * 1024) throw new InvalidDataException("업데이트 정보가 너무 큽니다.");
        await using Stream input = await response.Content.ReadAsStreamAsync(timeout.Token);
        // One byte more than the limit, so reading 32769 bytes shows the body is too large.
        byte[] buffer = new byte[32 * 1024 + 1];
        int count = await input.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, timeout.Token);
        if (count > 32 * 1024) throw new InvalidDataException("업데이트 정보가 너무 큽니다.");
        return Parse(buffer.AsMemory(0, count), feed, current, Runtime);
    }
    internal static Release? Parse(ReadOnlyMemory<byte> bytes, Uri feed, Version current, string runtime) {
        using JsonDocument document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 8 });
        var root = document.RootElement;
        if (root.GetProperty("runtime").GetString() != runtime || string.IsNullOrEmpty(runtime))
            throw new InvalidDataException("현재 Mac에 맞는 업데이트가 아닙니다.");
        if (!Version.TryParse(root.GetProperty("version").GetString(), out Version? version) || version.Build < 0 || version.Revision >= 0)
            throw new InvalidDataException("업데이트 버전이 올바르지 않습니다.");
        Uri download = PublicHttps(root.GetProperty("url").GetString()!);
        // The package must share the feed's host and port, and its file name must repeat the
        // version and runtime. For example, 1.4.0 on arm64 must be
        // LansaLin-Installer-1.4.0-osx-arm64-unsigned.zip.
        if (download.IdnHost != feed.IdnHost || download.Port != feed.Port || Path.GetFileName(download.AbsolutePath) != $"LansaLin-Installer-{version}-{runtime}-unsigned.zip")
            throw new InvalidDataException("업데이트 패키지 주소가 올바르지 않습니다.");
        string? sha = root.GetProperty("sha256").GetString();
        long size = root.GetProperty("size").GetInt64();
        // The length test is also false for a missing or null hash, so that case throws as well.
        if (size <= 0 || size > MaxArchive || sha?.Length != 64 || !sha.All(Uri.IsHexDigit))
            throw new InvalidDataException("업데이트 크기 또는 해시가 올바르지 않습니다.");
        var currentFamily = new Version(current.Major, current.Minor, current.Build);
        return version <= currentFamily ? null : new Release(version, download, size, sha);
    }
    internal static async Task<string> DownloadInstallerAsync(Release release, CancellationToken cancellation) {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(10));
        using HttpResponseMessage response = await Http.GetAsync(release.Download, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        // Checked only when the header is sent; the copy loop enforces the size either way.
        if (response.Content.Headers.ContentLength is long length && length != release.Size)
            throw new InvalidDataException("업데이트 파일 크기가 일치하지 않습니다.");
        // A fresh, uniquely named directory; the caller owns it after success, since only the zip
        // is removed.
        string root = Directory.CreateTempSubdirectory("lansalin2027-update-").FullName;
        string archive = Path.Combine(root, "update.zip");
        try {
            await using (Stream input = await response.Content.ReadAsStreamAsync(timeout.Token))
            await using (FileStream output = new(archive, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256)) {
                byte[] buffer = new byte[64 * 1024]; int count;
                while ((count = await input.ReadAsync(buffer, timeout.Token)) > 0) {
                    // Stops before writing past the declared size, so an over-long body never
                    // grows the file beyond Size.
                    if (output.Position + count > release.Size) throw new InvalidDataException("업데이트 파일이 너무 큽니다.");
                    hash.AppendData(buffer, 0, count);
                    await output.WriteAsync(buffer.AsMemory(0, count), timeout.Token);
                }
                // Convert.ToHexString gives uppercase hex, so the ignore-case compare also accepts
                // a lowercase hash from the feed.
                if (output.Position != release.Size || !Convert.ToHexString(hash.GetHashAndReset())
                    .Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("업데이트 파일 검증에 실패했습니다.");
            }
            // Entries are vetted before ditto writes anything to disk.
            CheckArchive(archive, release.Version, Runtime);
            string extracted = Path.Combine(root, "installer");
            ProcessStartInfo info = new("/usr/bin/ditto");
            info.ArgumentList.Add("-x"); info.ArgumentList.Add("-k");
            info.ArgumentList.Add(archive); info.ArgumentList.Add(extracted);
            using Process process = Process.Start(info) ?? throw new IOException("압축을 풀지 못했습니다.");
            // The token is not passed here, so ditto runs to its end and cancellation is observed
            // just after.
            await process.WaitForExitAsync();
            timeout.Token.ThrowIfCancellationRequested();
            if (process.ExitCode != 0) throw new IOException("압축을 풀지 못했습니다.");
            File.Delete(archive);
            return Path.Combine(extracted, "Install.command");
        } catch {
            // Cleanup errors are swallowed so the original exception is the one rethrown.
            try { Directory.Delete(root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }
    private static void CheckArchive(string path, Version version, string runtime) {
        using ZipArchive archive = ZipFile.OpenRead(path);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        if (archive.Entries.Count > 2048) throw new InvalidDataException("업데이트 파일 수가 너무 많습니다.");
        foreach (ZipArchiveEntry entry in archive.Entries) {
            // The high 16 bits hold the Unix mode. The allowed types are 0 (no Unix info), 0x4000
            // (directory) and 0x8000 (regular file), so links and device entries fail.
            int type = (entry.ExternalAttributes >> 16) & 0xF000;
            string name = entry.FullName.TrimEnd('/');
            // "dir/" and "dir" collide after trimming, and duplicates are found ignoring case.
            if (type is not (0 or 0x4000 or 0x8000) || name.Contains('\\') || name.Contains(':')
                || name.Split('/').Any(part => part.Length == 0 || part is "." or "..") || !names.Add(name))
                throw new InvalidDataException("업데이트 압축 경로가 올바르지 않습니다.");
            // The checked sum throws OverflowException rather than wrapping; the running total of
            // unpacked sizes is capped at 1 GiB.
            total = checked(total + entry.Length);
            if (total > 1024L * 1024 * 1024) throw new InvalidDataException("업데이트 압축이 너무 큽니다.");
        }
        if (!names.Contains("Install.command") || !names.Contains("SHA256SUMS")
            || !names.Contains("LansaLin2027 Receiver.app/Contents/MacOS/LansaLin.Receiver"))
            throw new InvalidDataException("설치 파일이 누락되었습니다.");
        ZipArchiveEntry? metadata = archive.GetEntry("Installer.plist");
        // The plist must exist and hold between 1 and 8192 bytes.
        if (metadata is null || metadata.Length is <= 0 or > 8 * 1024) throw new InvalidDataException("설치 정보가 없습니다.");
        using Stream input = metadata.Open();
        using XmlReader reader = XmlReader.Create(input, new() {
            DtdProcessing = DtdProcessing.Ignore, XmlResolver = null,
            MaxCharactersInDocument = 8 * 1024 });
        // A missing dict gives an empty array, so every lookup returns null and the check below
        // fails.
        XElement[] entries = XDocument.Load(reader).Root?.Element("dict")?.Elements().ToArray() ?? [];
        // Finds the first key element with this text whose next sibling is a string element; any
        // other value type gives null.
        string? Property(string key) {
            for (int i = 0; i + 1 < entries.Length; i++)
                if (entries[i].Name == "key" && entries[i].Value == key && entries[i + 1].Name == "string")
                    return entries[i + 1].Value;
            return null;
        }
        // For a three-part version ToString gives "1.4.0", the form the plist must hold.
        if (Property("Runtime") != runtime || Property("Version") != version.ToString())
            throw new InvalidDataException("업데이트 설치본 버전 또는 CPU가 일치하지 않습니다.");
    }
}
