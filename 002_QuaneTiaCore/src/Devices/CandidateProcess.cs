namespace QuaneTia.Core.Devices;

/// <summary>
/// A running process that has a window and can be picked as the game. A value type, so two
/// snapshots compare by value (ProcessCatalog.AreSame) and the list offers a default.
/// </summary>
public readonly record struct CandidateProcess(int ProcessId, string ProcessName, string WindowTitle);
