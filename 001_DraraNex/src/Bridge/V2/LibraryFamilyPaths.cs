/*
 * Validates, resolves and lists '.rfa' family files under a set of library root folders, and picks
 * which loader delegates to expose. CheckArgument judges a relative name by spelling alone.
 * Resolve applies it, then walks the name segment by segment under each usable root, refusing
 * reparse points and confirming the result lies inside its root. Find walks the roots depth-first
 * within depth, entry and result bounds, and keeps only names that pass CheckArgument. Both go
 * through UsableRoots, and their filesystem readers can be replaced through optional delegates.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DraraNex.Bridge.V2;

// The path step of the Revit.LibraryFamilies adapter. It is kept apart from the adapter so it can be run
// against a folder without Revit. 'System.IO' reads the roots, and the hooks hand the host's loaders on.
public sealed record LibraryPath(bool Ok, string? FullPath, string? Code, string? Error);

public static class LibraryFamilyPaths
{
	/// <summary>
	/// Compared ordinally, so a consent must match this text exactly, case included.
	/// </summary>
	public const string Capability = "revit.library-families";

	public const string InvalidPath = "INVALID_PATH";

	public const string NotFound = "NOT_FOUND";

	public const string ReparsePoint = "REPARSE_POINT";

	/// <summary>
	/// The 501st distinct name found stops the walk; only 500 are returned.
	/// </summary>
	public const int MaxResults = 500;

	/// <summary>
	/// Directories 8 levels below a root are still listed for files; a subdirectory there is not
	/// entered and marks the result truncated.
	/// </summary>
	public const int MaxDepth = 8;

	/// <summary>
	/// Applies to the whole relative name, separators included, so Find also drops longer listed
	/// names.
	/// </summary>
	public const int MaxLength = 240;

	public const int MaxVisited = 50000;

	/// The one line that follows the names when the walk ran out of room; 'Ok' stays true.
	public const string TruncatedNotice = "[more families than this list holds: narrow nameContains]";

	private const string Extension = ".rfa";

	private static readonly IReadOnlySet<string> Devices = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"CON", "PRN", "AUX", "NUL", "CONIN$", "CONOUT$",
	};

	// One level at a time. Hidden, System and ReparsePoint entries are skipped, and so are inaccessible ones.
	private static readonly EnumerationOptions Walking = new()
	{
		AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint,
		IgnoreInaccessible = true,
		MatchType = MatchType.Simple,
		RecurseSubdirectories = false,
		ReturnSpecialDirectories = false,
	};

	/// <summary>
	/// The three hook ids of the adapter and the delegate each takes. 'Find' is always offered. The two
	/// loaders are offered only when the consents hold the capability.
	/// </summary>
	public static IReadOnlyDictionary<string, Delegate> Hooks<TFamily, TSymbol>(
		IEnumerable<string>? consents,
		Func<string, IReadOnlyList<string>> find,
		Func<string, TFamily> loadFamily,
		Func<string, string, TSymbol> loadSymbol)
	{
		// Find is always present; a null or empty consent list leaves it as the only hook.
		var hooks = new Dictionary<string, Delegate> { ["Find"] = find };
		if (consents != null && consents.Contains(Capability, StringComparer.Ordinal))
		{
			hooks["LoadFamily"] = loadFamily;
			hooks["LoadSymbol"] = loadSymbol;
		}
		return hooks;
	}

	/// <summary>
	/// Maps a relative name ('/' or '\' separated) to one full path. 'roots' are tried in order, and the
	/// first one that holds a file of that name wins. A root that is not fully qualified is skipped. A
	/// segment that is a link or junction is refused. 'attributes' reports the file attributes of a path,
	/// or null when there is no such entry. It defaults to 'File.GetAttributes' with the failures caught.
	/// </summary>
	public static LibraryPath Resolve(
		string relative,
		IEnumerable<string> roots,
		Func<string, FileAttributes?>? attributes = null)
	{
		var argumentError = CheckArgument(relative);
		if (argumentError != null)
		{
			return new LibraryPath(false, null, InvalidPath, argumentError);
		}
		var read = attributes ?? Attributes;
		var segments = relative.Split('/', '\\');
		foreach (var root in UsableRoots(roots))
		{
			// Attributes are read for every prefix, so a link part way along is caught, not only
			// one at the end.
			var candidate = root;
			FileAttributes? last = null;
			foreach (var segment in segments)
			{
				candidate = Path.Combine(candidate, segment);
				last = read(candidate);
				if (last == null)
				{
					// A missing segment ends this root's walk; last stays null and the next root
					// is tried.
					break;
				}
				if ((last.Value & FileAttributes.ReparsePoint) != 0)
				{
					// Returned at once: a link found under one root stops the search without
					// trying later roots.
					return new LibraryPath(false, null, ReparsePoint, "the path crosses a link or junction inside the library");
				}
			}
			// A name that ends at a directory falls through to the next root, e.g. when
			// 'Doors.rfa' is a folder.
			if (last != null && (last.Value & FileAttributes.Directory) == 0)
			{
				var full = Path.GetFullPath(candidate);
				// Checked on the normalised full path as well as by spelling; failing it returns
				// INVALID_PATH rather than trying later roots.
				if (!IsInside(root, full))
				{
					return new LibraryPath(false, null, InvalidPath, "the path is not inside a library root");
				}
				return new LibraryPath(true, full, null, null);
			}
		}
		// Reached when no root had the whole name as a file, or when no usable root was given.
		return new LibraryPath(false, null, NotFound, "no library family has that name; FindLibraryFamilies lists the names");
	}

	/// <summary>
	/// The refusal for a spelling that is not a name inside the root, or null when it is one. Only the
	/// spelling is judged here: length, a character no name has, a rooted path, an empty segment, '.' or
	/// '..', a trailing dot or space, a device name, an 8.3 alias, and the '.rfa' ending.
	/// </summary>
	public static string? CheckArgument(string relative)
	{
		if (string.IsNullOrWhiteSpace(relative))
		{
			return "the path is empty";
		}
		if (relative.Length > MaxLength)
		{
			return $"the path is longer than {MaxLength} characters";
		}
		foreach (var c in relative)
		{
			// Control characters and these seven are refused anywhere; ':' is among them, so 'C:x'
			// never reaches the rooted check.
			if (char.IsControl(c) || "<>:\"|?*".IndexOf(c) is >= 0)
			{
				return "the path has a character a library name cannot have (a drive, a stream, a wildcard)";
			}
		}
		if (relative[0] is '/' or '\\' || Path.IsPathRooted(relative))
		{
			return "the path must be relative to a library root";
		}
		var segments = relative.Split('/', '\\');
		foreach (var segment in segments)
		{
			if (segment.Length == 0)
			{
				return "the path has an empty segment";
			}
			if (segment.All(c => c == '.'))
			{
				return "the path may not use . or ..";
			}
			if (segment[^1] is ' ' or '.')
			{
					return "a name may not end in a dot or a space";
				}
			if (IsDeviceName(segment))
			{
				return "the path names a device";
			}
			if (HasShortNameAlias(segment))
			{
				return "the path uses a short (8.3) name";
			}
		}
		// Split always returns at least one element, and empty segments were refused above, so
		// last is a real name.
		var last = segments[^1];
		// The length test refuses a bare '.rfa' with no stem.
		if (!last.EndsWith(Extension, StringComparison.OrdinalIgnoreCase) || last.Length == Extension.Length)
		{
			return "the path must name a .rfa family";
		}
		return null;
	}

	/// <summary>
	/// True when 'candidate' is a proper child of 'root', both compared as full paths, ignoring case.
	/// </summary>
	public static bool IsInside(string root, string candidate)
	{
		try
		{
			var trimmed = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			var prefix = trimmed + Path.DirectorySeparatorChar;
			var full = Path.GetFullPath(candidate);
			// Strictly longer than the prefix: root 'C:\Lib' gives prefix 'C:\Lib\', so
			// 'C:\Lib\a.rfa' is inside, while 'C:\Library\a.rfa' and the root itself are not.
			return full.Length > prefix.Length && full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
		}
		catch (Exception cause) when (cause is ArgumentException or NotSupportedException or PathTooLongException)
		{
			return false;
		}
	}

	/// <summary>
	/// The relative '.rfa' names ('/' separated) that contain 'nameContains', across all roots. An empty
	/// filter matches every family. The walk goes down to MaxDepth, and at most MaxResults names are
	/// returned, in sorted order. A directory that cannot be listed is skipped, not reported.
	/// 'maxVisited' bounds the walk. When the results, the budget or the depth run out, the last entry
	/// is 'TruncatedNotice'.
	/// </summary>
	public static IReadOnlyList<string> Find(
		string? nameContains,
		IEnumerable<string> roots,
		int maxVisited = MaxVisited,
		Func<string, bool, IEnumerable<string>>? list = null)
	{
		var visited = 0;
		var truncated = false;
		// Sorted case-insensitively, so 'Door.rfa' and 'DOOR.rfa' from different roots count as
		// one name.
		var found = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
		var filter = nameContains ?? string.Empty;
		// The flag selects folders (true) or files (false); the default lists one level using
		// Walking.
		var read = list ?? ((directory, folders) => folders ? Directory.EnumerateDirectories(directory, "*", Walking) : Directory.EnumerateFiles(directory, "*", Walking));
		bool Walk(string directory, string prefix, int depth)
		{
			foreach (var path in Entries(() => read(directory, false)))
			{
				if (++visited > maxVisited)
				{
					truncated = true;
					return false;
				}
				var name = prefix + Path.GetFileName(path);
				// Only a newly added name can trip the result cap; a duplicate makes found.Add
				// return false.
				if (name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)
					&& (filter.Length == 0 || name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
					&& CheckArgument(name) == null
					&& found.Add(name)
					&& found.Count > MaxResults)
				{
					truncated = true;
					return false;
				}
			}
			foreach (var path in Entries(() => read(directory, true)))
			{
				// Tested only when the directory has a subdirectory; returning true keeps the walk
				// going in siblings and later roots, unlike the budget and result stops, which
				// return false.
				if (depth >= MaxDepth)
				{
					truncated = true;
					return true;
				}
				if (++visited > maxVisited)
				{
					truncated = true;
					return false;
				}
				if (!Walk(path, prefix + Path.GetFileName(path) + "/", depth + 1))
				{
					return false;
				}
			}
			return true;
		}
		foreach (var root in UsableRoots(roots))
		{
			if (!Directory.Exists(root))
			{
				continue;
			}
			if (!Walk(root, string.Empty, 0))
			{
				break;
			}
		}
		// Take trims the 501st name, which is the last in sort order, not necessarily the newest.
		var names = found.Take(MaxResults).ToList();
		if (truncated)
		{
			names.Add(TruncatedNotice);
		}
		return names;
	}

	// The paths of one listing. An unreadable listing counts as none. The loop runs outside the guard
	// because 'yield' is not allowed inside a try with a catch.
	private static IEnumerable<string> Entries(Func<IEnumerable<string>> list)
	{
		IEnumerator<string> entries;
		try
		{
			// Both calling list and each MoveNext are guarded; a failure mid-listing keeps the
			// paths already yielded and ends the rest.
			entries = list().GetEnumerator();
		}
		catch (Exception cause) when (cause is IOException or UnauthorizedAccessException)
		{
			yield break;
		}
		using (entries)
		{
			while (true)
			{
				string path;
				try
				{
					if (!entries.MoveNext())
					{
						break;
					}
					path = entries.Current;
				}
				catch (Exception cause) when (cause is IOException or UnauthorizedAccessException)
				{
					break;
				}
				yield return path;
			}
		}
	}

	// The roots that can hold names: fully qualified ones, expanded to a full path. A root that cannot be
	// expanded is skipped, not turned into an error.
	private static IEnumerable<string> UsableRoots(IEnumerable<string> roots)
	{
		foreach (var root in roots)
		{
			string full;
			try
			{
				// Only fully qualified roots such as 'C:\Lib' are kept, not 'C:Lib' or '\Lib'; the
				// given order is kept too, which sets Resolve's priority.
				if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root))
				{
					continue;
				}
				full = Path.GetFullPath(root);
			}
			catch (Exception cause) when (cause is ArgumentException or NotSupportedException or PathTooLongException)
			{
				continue;
			}
			yield return full;
		}
	}

	private static FileAttributes? Attributes(string path)
	{
		try
		{
			return File.GetAttributes(path);
		}
		catch (Exception cause) when (cause is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
		{
			return null;
		}
	}

	// A device name, with or without an extension after it (NUL, NUL.txt; an extension does not make
	// "CON.txt" a text file), and with the trailing spaces Windows tolerates ("NUL ").
	private static bool IsDeviceName(string segment)
	{
		var dot = segment.IndexOf('.');
		// The stem is the text before the first dot with trailing spaces removed: 'NUL .txt' gives
		// 'NUL', 'COM1.rfa' gives 'COM1'.
		var stem = (dot < 0 ? segment : segment.Substring(0, dot)).TrimEnd(' ');
		if (Devices.Contains(stem))
		{
			return true;
		}
		return stem.Length == 4
			&& (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
			&& (char.IsAsciiDigit(stem[3]) || stem[3] is '¹' or '²' or '³');
	}

	// A '~' followed by a digit, the marker of an 8.3 alias.
	private static bool HasShortNameAlias(string segment)
	{
		for (var i = 0; i + 1 < segment.Length; i++)
		{
			// 'PROGRA~1' matches; a '~' followed by a letter or at the end, as in 'a~b', does not.
			if (segment[i] == '~' && char.IsAsciiDigit(segment[i + 1]))
			{
				return true;
			}
		}
		return false;
	}
}
