/*
 * Path and header helpers for the WebDAV endpoint, which answers under two base paths, /DavWWWRoot
 * and /api/v1/WebDav. Incoming values, whether relative paths, rooted paths or absolute http(s)
 * URLs, pass through ExtractPath and NormalizeRelativePath, which strip the base path and return
 * slash-joined segments, or null for the root. GetResourcePath reverses this for responses: it
 * keeps the caller's base path, escapes each segment and adds a trailing slash for collections.
 * The timestamp helpers label values as UTC and derive ETags from quoted tick counts.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace Storage.Server.Controllers.Services.Impl;

public static class WebDavServiceUtils
{
	/// <summary>
	/// Order matters, because the first base path that matches, exactly or followed by "/", is the
	/// one stripped or returned; matching ignores case.
	/// </summary>
	static readonly string[] SupportedBasePaths = ["/DavWWWRoot", "/api/v1/WebDav"];
	/// <summary>
	/// Compared case-insensitively, so "Thumbs.db" and "THUMBS.DB" both match.
	/// </summary>
	static readonly HashSet<string> ClientProbeFileNames = new (StringComparer.OrdinalIgnoreCase)
	{
		"desktop.ini",
		"thumbs.db",
		"ehthumbs.db",
		"folder.jpg",
		"folder.gif",
		"autorun.inf",
		".xdg-volume-info",
		".hidden"
	};

	/// <summary>
	/// Fallback returned when a path carries neither supported base; it has the same value as the
	/// first SupportedBasePaths entry.
	/// </summary>
	public const string CanonicalBasePath = "/DavWWWRoot";
	public const string ApiBasePath = "/api/v1/WebDav";

	public static bool IsWebDavRequestPath(PathString path)
	{
		var rawPath = path.Value;
		if (string.IsNullOrWhiteSpace(rawPath))
			return false;

		foreach (var basePath in SupportedBasePaths)
		{
			// A longer prefix such as "/DavWWWRootX" does not count; only the exact base, or the
			// base followed by "/", matches.
			if (rawPath.Equals(basePath, StringComparison.OrdinalIgnoreCase) ||
			    rawPath.StartsWith(basePath + "/", StringComparison.OrdinalIgnoreCase))
				return true;
		}

		return false;
	}

	public static string GetRequestBasePath(PathString requestPath)
	{
		return GetRequestBasePath(requestPath.Value);
	}

	public static string GetRequestBasePath(string? path)
	{
		// A blank or unrecognized path falls back to CanonicalBasePath, while a recognized one
		// keeps the input's casing, e.g. "/davwwwroot/a" gives "/davwwwroot".
		return TryExtractBasePath(path, out var basePath) ? basePath! : CanonicalBasePath;
	}

	public static string? NormalizeRelativePath(string? path)
	{
		return NormalizeRelativePath(path, decode: false);
	}

	public static string? NormalizeDestinationPath(string? destination)
	{
		// Destinations are percent-decoded per segment: "/DavWWWRoot/a%20b" becomes "a b" here but
		// stays "a%20b" through NormalizeRelativePath.
		return NormalizeRelativePath(destination, decode: true);
	}

	// Windows clients may probe shell metadata and icon files even when the user did not
	// explicitly access them. Quietly rejecting those exact-name probes avoids noisy 404s
	// and extra failed lookups during normal directory browsing.
	public static bool IsClientProbePath(string? path)
	{
		// Only the final segment is compared, so "docs/Thumbs.db" matches but "thumbs.db/x" does
		// not.
		var normalizedName = GetLastPathSegment(path);
		return !string.IsNullOrEmpty(normalizedName) &&
		       ClientProbeFileNames.Contains(normalizedName);
	}

	// Negotiate must stay first so browser and net use rely on Kerberos/SPN tickets
	// instead of sending passwords to a DAV endpoint that serves normal web traffic.
	public static StringValues GetAuthenticateHeaderValue(string realm, bool isKerberos)
	{
		var basic = $"Basic realm=\"{realm}\", charset=\"UTF-8\"";
		// With Kerberos the header carries two challenges, Negotiate and then Basic; otherwise it
		// carries Basic alone.
		return isKerberos ? new StringValues(["Negotiate", basic]) : new StringValues(basic);
	}

	static string? NormalizeRelativePath(string? path, bool decode)
	{
		var normalized = ExtractPath(path);
		if (string.IsNullOrWhiteSpace(normalized))
			return null;

		foreach (var basePath in SupportedBasePaths)
		{
			if (normalized.Equals(basePath, StringComparison.OrdinalIgnoreCase))
				return null;

			if (normalized.StartsWith(basePath + "/", StringComparison.OrdinalIgnoreCase))
			{
				// Only the first matching base is stripped, and only once, so
				// "/DavWWWRoot/DavWWWRoot/x" gives "DavWWWRoot/x".
				normalized = normalized[basePath.Length..];
				break;
			}
		}

		// Decoding runs before the filter, so a segment "%2E" decodes to "." and is dropped as
		// well.
		var segments = normalized
			.Split('/', StringSplitOptions.RemoveEmptyEntries)
			.Select(segment => decode ? DecodePathSegment(segment) : segment)
			.Where(segment => !string.IsNullOrWhiteSpace(segment) && segment != ".")
			.ToArray();

		return segments.Length > 0 ? string.Join('/', segments) : null;
	}

	public static string NormalizeBasePath(string? basePath)
	{
		// As in GetRequestBasePath, a blank or unknown input becomes CanonicalBasePath and a
		// matched base keeps the input's casing.
		return TryExtractBasePath(basePath, out var normalizedBasePath)
			? normalizedBasePath!.TrimEnd('/')
			: CanonicalBasePath;
	}

	/// <summary>
	/// Example: base "/api/v1/WebDav/x", path "a b/c" and isCollection true give
	/// "/api/v1/WebDav/a%20b/c/"; a null path gives the base alone, with a slash only for
	/// collections. Segments are escaped here, so path is taken as plain names and an existing
	/// "%20" would become "%2520".
	/// </summary>
	public static string GetResourcePath(string basePath, string? path, bool isCollection = false)
	{
		var normalizedBasePath = NormalizeBasePath(basePath);
		var normalizedPath = NormalizeRelativePath(path);
		if (string.IsNullOrWhiteSpace(normalizedPath))
			return isCollection ? normalizedBasePath + "/" : normalizedBasePath;

		var encodedPath = EncodeRelativePath(normalizedPath);
		var resourcePath = normalizedBasePath + "/" + encodedPath;
		if (isCollection && !resourcePath.EndsWith("/", StringComparison.Ordinal))
			resourcePath += "/";

		return resourcePath;
	}

	/// <summary>
	/// Each part is normalized on its own and blank results are skipped, e.g. (null, "a/b", "c")
	/// gives "a/b/c"; when no part remains, the result is null.
	/// </summary>
	public static string? CombineRelativePath(params string?[] parts)
	{
		var segments = parts
			.Where(part => !string.IsNullOrWhiteSpace(part))
			.Select(part => NormalizeRelativePath(part))
			.Where(part => !string.IsNullOrWhiteSpace(part))
			.Select(part => part!.Trim('/'))
			.ToArray();

		return segments.Length > 0 ? string.Join('/', segments) : null;
	}

	/// <summary>
	/// Paths of different depth never share a parent, while two single-segment or two empty paths
	/// always do. Otherwise every segment but the last must match ordinally: "a/b/x" and "a/b/y"
	/// match, but "A/x" and "a/y" do not.
	/// </summary>
	public static bool HasSameParentDirectory(string? path1, string? path2)
	{
		var segments1 = SplitPath(path1);
		var segments2 = SplitPath(path2);
		if (segments1.Length != segments2.Length)
			return false;

		if (segments1.Length == 1)
			return true;

		if (segments1.Length == 0)
			return true;

		for (var i = 0; i < segments1.Length - 1; i++)
		{
			if (segments1[i] != segments2[i])
				return false;
		}

		return true;
	}

	public static string? GetCanonicalResourcePath(string? path, bool isCollection = false)
	{
		return GetResourcePath(CanonicalBasePath, path, isCollection);
	}

	public static DateTime NormalizeTimestamp(DateTime? timestamp)
	{
		// A missing timestamp becomes the Unix epoch, which is already UTC.
		if (!timestamp.HasValue)
			return DateTime.UnixEpoch.ToUniversalTime();

		return NormalizeTimestamp(timestamp.Value);
	}

	/// <summary>
	/// Non-UTC values are relabelled as UTC without shifting the clock time, so a Local 10:00 stays
	/// 10:00 but is marked UTC.
	/// </summary>
	public static DateTime NormalizeTimestamp(DateTime timestamp)
	{
		return timestamp.Kind == DateTimeKind.Utc
			? timestamp
			: DateTime.SpecifyKind(timestamp, DateTimeKind.Utc);
	}

	/// <summary>
	/// The ETag is the UTC-labelled tick count in double quotes, so the Unix epoch gives
	/// "621355968000000000" inside quotes; a null timestamp gives null.
	/// </summary>
	public static string GetEntityTag(DateTime? timestamp)
	{
		if (!timestamp.HasValue)
			return null;

		var utcTimestamp = NormalizeTimestamp(timestamp.Value).Ticks;
		return $"\"{utcTimestamp}\"";
	}

	/// <summary>
	/// An absolute http or https URL must contain a supported base. Since &amp;&amp; binds tighter
	/// than ||, any other value not starting with "/" or "\\" is accepted as relative, while a
	/// rooted one is accepted only under a supported base; absolute URIs of other schemes reach
	/// these textual checks too.
	/// </summary>
	public static bool IsSupportedDestinationPath(string? path)
	{
		if (string.IsNullOrWhiteSpace(path))
			return false;

		var normalized = path.Trim();

		if (Uri.TryCreate(normalized, UriKind.Absolute, out var absoluteUri))
		{
			if (absoluteUri.Scheme == Uri.UriSchemeHttp || absoluteUri.Scheme == Uri.UriSchemeHttps)
				return TryExtractBasePath(absoluteUri.AbsolutePath, out _);
		}

		return !normalized.StartsWith("/", StringComparison.Ordinal) &&
		       !normalized.StartsWith("\\", StringComparison.Ordinal) ||
		       TryExtractBasePath(normalized, out _);
	}

	/// <summary>
	/// Returns null for a root or base-only path; e.g. "/DavWWWRoot/a/b.txt" gives "b.txt".
	/// </summary>
	public static string GetLastPathSegment(string? path)
	{
		var normalizedPath = NormalizeRelativePath(path);
		if (string.IsNullOrWhiteSpace(normalizedPath))
			return null;

		var segments = normalizedPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
		return segments.Length > 0 ? segments[^1] : null;
	}

	/// <summary>
	/// On success basePath is the matched prefix cut from the input, so its casing follows the
	/// input rather than SupportedBasePaths.
	/// </summary>
	static bool TryExtractBasePath(string? path, out string basePath)
	{
		basePath = null;
		var normalized = ExtractPath(path);
		if (string.IsNullOrWhiteSpace(normalized))
			return false;

		foreach (var supportedBasePath in SupportedBasePaths)
		{
			if (normalized.Equals(supportedBasePath, StringComparison.OrdinalIgnoreCase))
			{
				basePath = normalized;
				return true;
			}

			if (normalized.StartsWith(supportedBasePath + "/", StringComparison.OrdinalIgnoreCase))
			{
				basePath = normalized[..supportedBasePath.Length];
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Trims the input, reduces an absolute http(s) URL to its still-escaped AbsolutePath, and
	/// turns backslashes into slashes; any other input keeps its text.
	/// </summary>
	static string? ExtractPath(string? path)
	{
		if (string.IsNullOrWhiteSpace(path))
			return null;

		var normalized = path.Trim();
		if (Uri.TryCreate(normalized, UriKind.Absolute, out var absoluteUri))
		{
			if (absoluteUri.Scheme == Uri.UriSchemeHttp || absoluteUri.Scheme == Uri.UriSchemeHttps)
				normalized = absoluteUri.AbsolutePath;
		}

		return normalized.Replace('\\', '/');
	}

	static string DecodePathSegment(string? pathSegment)
	{
		// Null or empty segments come back unchanged, and a segment that cannot be unescaped is
		// kept as-is instead of throwing.
		if (string.IsNullOrEmpty(pathSegment))
			return pathSegment;

		try
		{
			return Uri.UnescapeDataString(pathSegment);
		}
		catch
		{
			return pathSegment;
		}
	}

	/// <summary>
	/// Normalizes again, then escapes each segment with Uri.EscapeDataString, so a space becomes
	/// "%20" and "#" becomes "%23" while the "/" separators stay literal.
	/// </summary>
	static string EncodeRelativePath(string? path)
	{
		var normalizedPath = NormalizeRelativePath(path);
		if (string.IsNullOrWhiteSpace(normalizedPath))
			return string.Empty;

		return string.Join(
			"/",
			normalizedPath
				.Split('/', StringSplitOptions.RemoveEmptyEntries)
				.Select(Uri.EscapeDataString));
	}

	/// <summary>
	/// Returns an empty array rather than null for root paths, so HasSameParentDirectory can
	/// compare lengths directly.
	/// </summary>
	static string[] SplitPath(string? path)
	{
		var normalizedPath = NormalizeRelativePath(path);
		if (string.IsNullOrWhiteSpace(normalizedPath))
			return [];

		return normalizedPath.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
	}
}
