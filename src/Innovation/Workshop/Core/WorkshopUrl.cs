/*
 * String helpers for workshop locations. They recognise absolute http, https and file URLs, join
 * relative paths onto a base, and turn file URLs into local paths. Anything that is not http or
 * https is treated as local, so a bare path passes through these helpers as a file location.
 */
using System;

namespace Innovation.Workshop.Core
{
    public static class WorkshopUrl
    {
        public static bool IsAbsolute(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            string u = url.Trim();
            return u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                   || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                   || u.StartsWith("file://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An absolute relative part, or a missing root, returns the trimmed relative part. An
        /// empty relative part returns the root untouched. Otherwise backslashes in the root become
        /// slashes and exactly one slash joins the two, so "a\b" plus "/c" gives "a/b/c".
        /// </summary>
        public static string Combine(string root, string relative)
        {
            if (string.IsNullOrEmpty(relative))
            {
                return root ?? string.Empty;
            }
            string rel = relative.Trim();
            if (IsAbsolute(rel))
            {
                return rel;
            }
            if (string.IsNullOrEmpty(root))
            {
                return rel;
            }
            string baseUrl = root.Trim().Replace('\\', '/');
            if (!baseUrl.EndsWith("/", StringComparison.Ordinal))
            {
                baseUrl += "/";
            }
            while (rel.StartsWith("/", StringComparison.Ordinal))
            {
                rel = rel.Substring(1);
            }
            return baseUrl + rel;
        }

        /// <summary>
        /// Only http and https count as remote. Any other string, including a relative path or
        /// another scheme, is reported as local.
        /// </summary>
        public static bool IsLocalFile(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            string u = url.Trim();
            if (u.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return !u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                   && !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        public static string ToLocalPath(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return url;
            }
            string u = url.Trim();
            if (!u.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                return u;
            }
            string path = u.Substring("file://".Length);
            while (path.StartsWith("/", StringComparison.Ordinal) && path.Length > 3 && path[2] == ':')
            {
                path = path.Substring(1);
            }
            return Uri.UnescapeDataString(path);
        }
    }
}
