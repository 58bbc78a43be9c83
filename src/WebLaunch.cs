/*
 * Checks a custom-scheme launch URI and returns its query parameters, or null on any violation.
 * Only the hosts join and vod are accepted, with no user info, explicit port, path or fragment,
 * and no % that lacks two hex digits after it. Each query pair needs a non-empty key; duplicates
 * and NUL characters are refused.
 */
namespace LansaLin;

using System;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

internal static class WebLaunch {
    internal const string Scheme = "lansalin2027";
    internal static readonly string[] RequiredJoinParameters = {
        "sitecode", "id", "nickname", "level", "lectureid", "logip", "logport"
    };

    internal static NameValueCollection Parse(string input) {
        if (string.IsNullOrEmpty(input) || input.Length > 16384 || Regex.IsMatch(input, "%(?![0-9A-Fa-f]{2})") ||
            !Uri.TryCreate(input, UriKind.Absolute, out var uri) || uri.Scheme != Scheme ||
            (uri.Host != "join" && uri.Host != "vod") ||
            uri.UserInfo.Length > 0 || !uri.IsDefaultPort || (uri.AbsolutePath != "" && uri.AbsolutePath != "/") ||
            uri.Fragment.Length > 0)
            return null;
        var parameters = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
        // An empty query splits into one empty pair, which has no '=' and so makes the result
        // null.
        foreach (var pair in uri.Query.TrimStart('?').Split('&')) {
            var separator = pair.IndexOf('=');
            if (separator <= 0) return null;
            var key = Uri.UnescapeDataString(pair.Substring(0, separator).Replace("+", " "));
            var value = Uri.UnescapeDataString(pair.Substring(separator + 1).Replace("+", " "));
            // Keys compare case-insensitively, so "ID" after "id" counts as a duplicate.
            if (key.Length == 0 || parameters[key] != null || key.IndexOf('\0') >= 0 || value.IndexOf('\0') >= 0)
                return null;
            parameters.Add(key, value);
        }
        if (uri.Host == "vod") {
            // A vod launch must carry the vod parameter alone.
            if (parameters.Count != 1 || string.IsNullOrEmpty(parameters["vod"])) return null;
            return parameters;
        }
        foreach (var key in RequiredJoinParameters)
            if (string.IsNullOrEmpty(parameters[key])) return null;
        // A join launch must not carry vod or room parameters, nor the sitecode "@@@direct" in any
        // letter case.
        if (parameters["vod"] != null || parameters["room"] != null) return null;
        if (string.Equals(parameters["sitecode"], "@@@direct", StringComparison.OrdinalIgnoreCase)) return null;
        return parameters;
    }
}
