/*
 * Builds directory and file handles whose full paths have been normalized and checked to sit under
 * a chosen root, then does file I/O only through those handles. DirectoryUnderRoot validates each
 * segment, joins and normalizes the path, and passes it to EnsureContained. FileUnder does the
 * same for one filename inside an existing TrustedDirectory. The TrustedFile write helpers create
 * the directory before writing. ScryKnownPaths names the fixed roots under the user, local and
 * common application data folders and under temp. OneLineForLog turns free text into a single
 * redacted log line.
 */
using System.Security.Cryptography;
using Scry.Shared.Logging;

namespace Scry.Shared.IO;

/// <summary>
/// Known roots for DR-024 filesystem boundaries. Prefer these types at feature call sites
/// instead of raw <see cref="Path"/> strings: role assembly + filename (+ glob) stay together.
/// </summary>
public sealed class TrustedDirectory
{
	/// <summary>
	/// The path is normalized here, so FullPath is always absolute. A blank label falls back to
	/// "trusted-dir".
	/// </summary>
	internal TrustedDirectory(string fullPath, string label)
	{
		FullPath = Path.GetFullPath(fullPath);
		Label = string.IsNullOrWhiteSpace(label) ? "trusted-dir" : label;
	}

	public string FullPath { get; }

	public string Label { get; }

	public bool Exists() => Directory.Exists(FullPath);

	public void EnsureCreated() => Directory.CreateDirectory(FullPath);

	public TrustedFile File(string fileName) => TrustedPaths.FileUnder(this, fileName);

	/// <summary>
	/// The pattern is validated before the existence check, so a bad pattern throws even when the
	/// directory is missing; a missing directory gives an empty list. Each result is rebuilt
	/// through File(f.Name), so every name passes the same filename and containment checks. ToList
	/// runs the enumeration immediately.
	/// </summary>
	public IReadOnlyList<TrustedExistingFile> EnumerateFiles(string searchPattern)
	{
		TrustedPaths.ValidateSearchPattern(searchPattern);
		if (!Exists())
			return Array.Empty<TrustedExistingFile>();

		return new DirectoryInfo(FullPath).EnumerateFiles(searchPattern)
			.Select(f => new TrustedExistingFile(File(f.Name), f.Name, f.LastWriteTimeUtc))
			.ToList();
	}
}

public sealed class TrustedFile
{
	/// <summary>
	/// Takes values that FileUnder has already validated and resolved; no checks are repeated here.
	/// </summary>
	internal TrustedFile(TrustedDirectory directory, string fileName, string fullPath)
	{
		Directory = directory;
		FileName = fileName;
		FullPath = fullPath;
	}

	public TrustedDirectory Directory { get; }

	public string FileName { get; }

	public string FullPath { get; }

	/// <summary>
	/// Joins the directory label and the file name, e.g. "local-scry-logs/auth-failures.jsonl",
	/// without the full path.
	/// </summary>
	public string LogLabel => $"{Directory.Label}/{FileName}";

	public bool Exists() => System.IO.File.Exists(FullPath);

	public void DeleteIfExists()
	{
		if (Exists())
			System.IO.File.Delete(FullPath);
	}

	/// <summary>
	/// The directory is created first, so the first write into a fresh root succeeds; the same
	/// holds for the other two write helpers.
	/// </summary>
	public void AppendAllText(string text)
	{
		Directory.EnsureCreated();
		System.IO.File.AppendAllText(FullPath, text);
	}

	public void WriteAllText(string text)
	{
		Directory.EnsureCreated();
		System.IO.File.WriteAllText(FullPath, text);
	}

	public Task WriteAllBytesAsync(byte[] bytes, CancellationToken ct)
	{
		Directory.EnsureCreated();
		return System.IO.File.WriteAllBytesAsync(FullPath, bytes, ct);
	}

	public byte[] ReadAllBytes() => System.IO.File.ReadAllBytes(FullPath);

	/// <summary>
	/// Sharing ReadWrite and Delete lets other handles keep appending to or deleting the file while
	/// it is read. The buffer is 4096 bytes, and async selects asynchronous I/O.
	/// </summary>
	public FileStream OpenReadShared(bool async = false) =>
		new(FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, async);

	/// <summary>
	/// Append mode creates a missing file, but unlike the write helpers this does not create the
	/// directory; other handles may only read meanwhile.
	/// </summary>
	public FileStream OpenAppendSharedRead() =>
		new(FullPath, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, false);
}

public sealed record TrustedExistingFile(TrustedFile File, string Name, DateTime LastWriteTimeUtc);

/// <summary>
/// Roots used by shipping product (agent + shell). Paths still resolve through
/// <see cref="TrustedPaths.KnownFolder"/> / <see cref="TrustedPaths.DirectoryUnderRoot"/> so
/// DR-024 relative checks stay uniform.
/// </summary>
public static class ScryKnownPaths
{
	public static TrustedDirectory UserAppData() =>
		TrustedPaths.KnownFolder(Environment.SpecialFolder.ApplicationData, "roaming-scry", "Scry");

	public static TrustedDirectory UserLocalAppData() =>
		TrustedPaths.KnownFolder(Environment.SpecialFolder.LocalApplicationData, "local-scry", "Scry");

	public static TrustedDirectory UserLogs() =>
		TrustedPaths.KnownFolder(Environment.SpecialFolder.LocalApplicationData, "local-scry-logs", "Scry", "logs");

	public static TrustedDirectory AgentUserLogs() =>
		TrustedPaths.KnownFolder(Environment.SpecialFolder.LocalApplicationData, "local-merovant-scry", "Merovant", "Scry");

	public static TrustedDirectory ProgramDataLogs() =>
		TrustedPaths.KnownFolder(Environment.SpecialFolder.CommonApplicationData, "programdata-merovant-scry", "Merovant", "Scry");

	/// <summary>
	/// With no segments, the handle is the temp path itself, labelled "temp".
	/// </summary>
	public static TrustedDirectory TempRoot() => TrustedPaths.DirectoryUnderRoot(Path.GetTempPath(), "temp");

	/// <summary>
	/// For appSlug "notes" this resolves to ApplicationData\Merovant\notes\secrets. The slug is
	/// validated as a directory segment before KnownFolder runs.
	/// </summary>
	public static TrustedDirectory UserSecrets(string appSlug) =>
		TrustedPaths.KnownFolder(
			Environment.SpecialFolder.ApplicationData,
			$"roaming-merovant-{appSlug}-secrets",
			"Merovant",
			TrustedPaths.ValidateDirectorySegment(appSlug, nameof(appSlug)),
			"secrets");

	public static TrustedFile InstallLog() => ProgramDataLogs().File("install.log");

	public static TrustedFile ServiceDeclineMarker() => UserLocalAppData().File("service-install-declined.marker");

	public static TrustedFile AuthFailuresLog() => UserLogs().File("auth-failures.jsonl");
}

/// <summary>DR-024.1-D — build <see cref="TrustedDirectory"/> handles from known roots.</summary>
public static class TrustedPaths
{
	/// <summary>
	/// DoNotVerify returns the path even if the folder does not exist yet; an empty result is
	/// rejected by DirectoryUnderRoot.
	/// </summary>
	public static TrustedDirectory KnownFolder(Environment.SpecialFolder folder, string label, params string[] segments) =>
		DirectoryUnderRoot(Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify), label, segments);

	public static TrustedDirectory DirectoryUnderRoot(string root, string label, params string[] segments)
	{
		if (string.IsNullOrWhiteSpace(root))
			throw new InvalidOperationException("Known folder path is unavailable.");

		var rawRoot = Path.GetFullPath(root);
		var parts = segments.Select(s => ValidateDirectorySegment(s, nameof(segments))).ToArray();
		// The root and the validated parts are joined and normalized again, so the containment
		// check compares two absolute paths.
		var candidate = Path.GetFullPath(Path.Combine(new[] { rawRoot }.Concat(parts).ToArray()));
		EnsureContained(rawRoot, candidate);
		return new TrustedDirectory(candidate, label);
	}

	internal static TrustedFile FileUnder(TrustedDirectory directory, string fileName)
	{
		// A name of ".." passes ValidateFileNameComponent, but here it resolves to the parent of
		// the directory, and EnsureContained rejects it.
		var name = ValidateFileNameComponent(fileName, nameof(fileName));
		var full = Path.GetFullPath(Path.Combine(directory.FullPath, name));
		EnsureContained(directory.FullPath, full);
		return new TrustedFile(directory, name, full);
	}

	/// <summary>
	/// Comparing the value with Path.GetFileName rejects separators: "logs/a.txt" yields "a.txt",
	/// which differs, so it throws.
	/// </summary>
	public static string ValidateFileNameComponent(string value, string paramName)
	{
		if (string.IsNullOrWhiteSpace(value))
			throw new ArgumentException("Empty filename.", paramName);
		if (value != Path.GetFileName(value))
			throw new ArgumentException("Filename must be one component.", paramName);
		if (value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
			throw new ArgumentException("Invalid filename.", paramName);
		return value;
	}

	/// <summary>
	/// Adds rules for directory names: "." and ".." and the wildcards * and ? are refused.
	/// </summary>
	public static string ValidateDirectorySegment(string value, string paramName)
	{
		var name = ValidateFileNameComponent(value, paramName);
		if (name is "." or ".." || name.Contains('*') || name.Contains('?'))
			throw new ArgumentException("Invalid directory segment.", paramName);
		return name;
	}

	/// <summary>
	/// Wildcards are allowed, e.g. "*.jsonl"; any separator or ".." is refused, so matching stays
	/// inside one directory.
	/// </summary>
	public static void ValidateSearchPattern(string pattern)
	{
		if (string.IsNullOrWhiteSpace(pattern) || pattern.Contains('/') || pattern.Contains('\\') || pattern.Contains(".."))
			throw new ArgumentException("Search pattern must stay within one trusted directory.", nameof(pattern));
	}

	/// <summary>
	/// Blank input returns an empty string. Line endings become " / ", so "a\nb" becomes "a / b".
	/// The text is trimmed and redacted, then cut to maxLength with "..." appended, so the result
	/// can run to maxLength + 3 characters.
	/// </summary>
	public static string OneLineForLog(string? value, int maxLength = 1000)
	{
		if (string.IsNullOrWhiteSpace(value))
			return string.Empty;
		var collapsed = LogRedaction.Redact(value.ReplaceLineEndings(" / ").Trim());
		return collapsed.Length <= maxLength ? collapsed : collapsed[..maxLength] + "...";
	}

	/// <summary>
	/// The trailing separator stops sibling names from matching: for root C:\Scry, the path
	/// C:\ScryOther fails while C:\Scry\x passes. The root itself is accepted, and the comparison
	/// ignores case.
	/// </summary>
	private static void EnsureContained(string root, string candidate)
	{
		var prefix = root.EndsWith(Path.DirectorySeparatorChar)
			? root
			: root + Path.DirectorySeparatorChar;
		if (!candidate.Equals(root, StringComparison.OrdinalIgnoreCase) &&
			!candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidOperationException("Refusing path outside trusted root.");
		}
	}
}
