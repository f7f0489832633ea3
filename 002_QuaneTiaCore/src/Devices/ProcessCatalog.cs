using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace QuaneTia.Core.Devices;

/// <summary>
/// Pure logic for enumerating candidate processes and diffing two snapshots.
/// </summary>
public static class ProcessCatalog
{
    /// <summary>
    /// Every running process that has a visible main window.
    /// Titles are taken as-is; processes without a title are skipped.
    /// Results are sorted by window title, ignoring case.
    /// </summary>
    public static IReadOnlyList<CandidateProcess> GetCandidateProcesses()
    {
        var list = new List<CandidateProcess>();
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                if (string.IsNullOrWhiteSpace(p.MainWindowTitle)) continue;
                list.Add(new CandidateProcess(p.Id, p.ProcessName, p.MainWindowTitle));
            }
            catch
            {
                // Process ended between enumeration and title read — skip.
            }
            finally
            {
                // Dispose runs for every process, including skipped and failed ones, so no process
                // handle outlives the loop.
                p.Dispose();
            }
        }
        // Sorting gives a stable order, so AreSame can compare two snapshots element by element.
        return list.OrderBy(p => p.WindowTitle, System.StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Order-sensitive; the Count check only short-circuits lists of different length.
    /// </summary>
    public static bool AreSame(IReadOnlyList<CandidateProcess> a, IReadOnlyList<CandidateProcess> b)
        => a.Count == b.Count && a.SequenceEqual(b);
}
