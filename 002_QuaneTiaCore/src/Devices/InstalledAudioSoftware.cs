using System.Diagnostics;
using Microsoft.Win32;

namespace QuaneTia.Core.Devices;

/// <summary>
/// One third-party sound/audio piece of software found in the registry.
/// </summary>
/// <param name="Name">The DisplayName as shown in Add/Remove Programs.</param>
/// <param name="UninstallCommand">The raw UninstallString.</param>
/// <param name="Conflict">True when it actively rewrites the audio path;
/// false when it is benign about WASAPI but could still surprise the user.</param>
public sealed record InstalledProgram(string Name, string UninstallCommand, bool Conflict);

/// <summary>
/// Finds installed audio software by scanning the uninstall keys.
/// 
/// The uninstall registry key is where an installer reports itself to the OS,
/// so scanning it finds software regardless of how its drivers were installed.
/// </summary>
public static class InstalledAudioSoftware
{
	/// <summary>Substrings that mark software which genuinely fights the no-APO audio path.</summary>
	private static readonly string[] Conflicts =
	{
		"YouVPN", "YouSound", "Equalizer APO", "ArtIsWar", "Art Is War",
		"FxSound", "Nahimic", "Sonic Studio", "Sonic Radar", "Razer Surround", "Boom 3D",
	};

	/// <summary>
	/// Software that is normal and benign for WASAPI/Shared/Exclusive but can
	/// still look like a problem, so we name it and let the user decide.
	/// </summary>
	private static readonly string[] WarnOnly = { "Voicemeeter" };

	private const string OwnKey = "{B6E1B6C0-6E9E-4A2E-9C3E-9E7E3E9B7C41}_is1";

	/// <summary>
	/// Our own Inno uninstaller command, or null when we cannot find our own
	/// uninstall key.
	/// 
	/// Anchored on OwnKey ONLY. DisplayName alone would also match a copy of
	/// "QuaneTia" that WE did not install, whose uninstaller would then be
	/// run by the in-app uninstaller.
	/// </summary>
	public static string? OwnUninstallCommand()
	{
		// The first match in root order wins, with the 64-bit view searched first.
		return (
			from entry in Entries()
			where entry.KeyName.Equals(OwnKey, StringComparison.OrdinalIgnoreCase)
			select entry.UninstallString
		).FirstOrDefault();
	}

	/// <summary>
	/// VB-CABLE's uninstall command, or null when it is not installed.
	/// 
	/// A match is a prefix test on the display name.
	/// </summary>
	public static string? VBCableUninstallCommand()
	{
		// The first match in root order wins, with the 64-bit view searched first.
		return (
			from entry in Entries()
			where entry.DisplayName.StartsWith("VBCABLE", StringComparison.OrdinalIgnoreCase)
			select entry.UninstallString
		).FirstOrDefault();
	}

	/// <summary>
	/// Flag file proving QuaneTia installed VB-CABLE itself, so the option to
	/// remove it only appears where it is saying something true. A string
	/// match on the uninstall key cannot tell our install from one the user
	/// ran themselves.
	/// </summary>
	private static readonly string VBCableFlag = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
		"QuaneTia",
		"vbcable-installed-by-us");

	/// <summary>
	/// Only the file's existence counts; the timestamp inside is never read here.
	/// </summary>
	public static bool VBCableInstalledByUs => File.Exists(VBCableFlag);

	/// <summary>Record that QuaneTia installed VB-CABLE, for the uninstaller.</summary>
	public static void MarkVBCableInstalledByUs()
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(VBCableFlag)!);
			// The round-trip "O" format records the install time in UTC.
			File.WriteAllText(VBCableFlag, DateTime.UtcNow.ToString("O"));
		}
		catch
		{
			// Not fatal: without the flag the user simply is not offered removal.
		}
	}

	/// <summary>
	/// Other audio software that is present, deduplicated by display name
	/// (the 32-bit and 64-bit Uninstall views may both list the same package),
	/// conflicting entries first.
	/// </summary>
	public static IReadOnlyList<InstalledProgram> OtherSoundTools()
	{
		// A name that matches both lists is marked as a conflict. When names repeat, the first
		// entry seen is kept, so the 64-bit view's UninstallString wins over the 32-bit and
		// per-user ones. Sorting by the bool in descending order puts true, the conflicts, first.
		return (
			from entry in Entries()
			let mark = Conflicts.Any(c => entry.DisplayName.Contains(c, StringComparison.OrdinalIgnoreCase))
			let soft = WarnOnly.Any(c => entry.DisplayName.Contains(c, StringComparison.OrdinalIgnoreCase))
			where mark || soft
			select new InstalledProgram(entry.DisplayName, entry.UninstallString, mark)
		)
		.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
		.Select(g => g.First())
		.OrderByDescending(p => p.Conflict)
		.ThenBy(p => p.Name)
		.ToList();
	}

	/// <summary>
	/// Launch an uninstall command. The uninstaller provides its own UAC
	/// prompt and the user may cancel, so the result is informational.
	/// </summary>
	public static bool Launch(string command)
	{
		try
		{
			(string FileName, string Args) parts = Split(command);

			// Shell execute lets Windows show the uninstaller's own elevation prompt. True means
			// only that the process was started, not that anything was removed.
			Process.Start(new ProcessStartInfo(parts.FileName, parts.Args) { UseShellExecute = true });
			return true;
		}
		catch
		{
			// A malformed command, a missing file or a cancelled elevation prompt all end up here
			// rather than reaching the caller.
			return false;
		}
	}

	/// <summary>Split an uninstall command into executable and arguments.</summary>
	internal static (string FileName, string Args) Split(string command)
	{
		string text = command.Trim();

		if (text.StartsWith('"'))
		{
			int close = text.IndexOf('"', 1);

			if (close > 0)
			{
				return (text.Substring(1, close - 1), text.Substring(close + 1).Trim());
			}
		}

		// Unquoted commands often hold spaces inside the executable's path,
		// so the executable is cut at ".exe" rather than at the first space.
		int marker = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);

		return marker > 0
			? (text.Substring(0, marker + 4), text.Substring(marker + 4).Trim())
			: (text, string.Empty);
	}

	/// <summary>
	/// Walk the three Uninstall roots: 64-bit view, WOW64 32-bit view, and
	/// per-user. Each view is enumerated separately (the view flag on
	/// OpenBaseKey selects WOW6432Node).
	/// </summary>
	private static IEnumerable<(string KeyName, string DisplayName, string UninstallString)> Entries()
	{
		(RegistryKey Base, RegistryView View)[] roots =
		{
			(Registry.LocalMachine, RegistryView.Registry64),
			(Registry.LocalMachine, RegistryView.Registry32),
			(Registry.CurrentUser, RegistryView.Default),
		};

		foreach ((RegistryKey baseKey, RegistryView view) in roots)
		{
			RegistryKey? list;

			try
			{
				list = RegistryKey.OpenBaseKey(
					baseKey == Registry.LocalMachine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
					view).OpenSubKey(UninstallPath);
			}
			catch
			{
				// A view that cannot be opened is skipped, so the scan returns what the other
				// roots hold instead of failing.
				continue;
			}

			if (list == null)
			{
				continue;
			}

			using (list)
			{
				foreach (string sub in list.GetSubKeyNames())
				{
					using (RegistryKey? key = list.OpenSubKey(sub))
					{
						string? display = key?.GetValue("DisplayName") as string;
						string? command = key?.GetValue("UninstallString") as string;

						// Entries without both a DisplayName and an UninstallString are skipped,
						// because they cannot be shown or launched.
						if (display != null && command != null && display.Length > 0 && command.Length > 0)
						{
							yield return (sub, display, command);
						}
					}
				}
			}
		}
	}

	private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
}
