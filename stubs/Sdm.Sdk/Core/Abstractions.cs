// Stand-in for the SDM host's core services: storage paths, the log and the critical-operation registry.
namespace SDM.Core.Abstractions;

public interface IStoragePathService
{
    string GetCfgRootPath();
    string GetDataPath();
    string GetStatePath(params string[] parts);
    string GetApplicationStatePath(params string[] parts);
    string GetBackupPath(params string[] parts);
}

/// <summary>Every storage folder under one root: Config, Data, State and Backup.</summary>
public sealed class StoragePathService : IStoragePathService
{
    private readonly string _root;

    public StoragePathService(string root) => _root = Path.GetFullPath(root);

    public string GetCfgRootPath() => Path.Combine(_root, "Config");
    public string GetDataPath() => Path.Combine(_root, "Data");
    public string GetStatePath(params string[] parts) => Path.Combine([_root, "State", .. parts]);
    public string GetApplicationStatePath(params string[] parts) => GetStatePath(parts);
    public string GetBackupPath(params string[] parts) => Path.Combine([_root, "Backup", .. parts]);
}

public interface ILogService
{
    void Info(string message);
    void Warn(string message);
    void Debug(string message);
    void Error(string message, Exception? exception);
}

/// <summary>Appends one line per entry, with its time and level, to a log file.</summary>
public sealed class FileLogService : ILogService
{
    private readonly string _path;
    private readonly Lock _lock = new();

    public FileLogService(string path)
    {
        _path = path;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
    }

    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    public void Debug(string message) => Write("DEBUG", message);
    public void Error(string message, Exception? exception) => Write("ERROR", $"{message} {exception}");

    private void Write(string level, string message)
    {
        lock (_lock)
            File.AppendAllText(_path, $"{DateTimeOffset.Now:O} [{level}] {message}{Environment.NewLine}");
    }
}

public sealed record CriticalOperationSnapshot(string OperationName);

public interface ICriticalOperationRegistry
{
    IReadOnlyList<CriticalOperationSnapshot> GetActiveOperations();

    bool TryBeginQuiescence(
        string reason,
        out IDisposable? lease,
        out IReadOnlyList<CriticalOperationSnapshot> blockers);
}

/// <summary>
/// Critical writes are active until their handle is disposed. Quiescence is refused while any is
/// active, and while its lease is held no new operation may begin.
/// </summary>
public sealed class CriticalOperationRegistry : ICriticalOperationRegistry
{
    private readonly List<CriticalOperationSnapshot> _active = [];
    private readonly Lock _lock = new();
    private string? _quiescenceReason;

    public IDisposable BeginOperation(string operationName)
    {
        var operation = new CriticalOperationSnapshot(operationName);
        lock (_lock)
        {
            if (_quiescenceReason != null)
                throw new InvalidOperationException($"关键写入静默中（{_quiescenceReason}），不能开始 {operationName}。");
            _active.Add(operation);
        }

        return new Handle(() => { lock (_lock) _active.Remove(operation); });
    }

    public IReadOnlyList<CriticalOperationSnapshot> GetActiveOperations()
    {
        lock (_lock) return [.. _active];
    }

    public bool TryBeginQuiescence(
        string reason,
        out IDisposable? lease,
        out IReadOnlyList<CriticalOperationSnapshot> blockers)
    {
        lease = null;
        lock (_lock)
        {
            blockers = [.. _active];
            if (blockers.Count > 0 || _quiescenceReason != null)
                return false;
            _quiescenceReason = reason;
        }

        lease = new Handle(() => { lock (_lock) _quiescenceReason = null; });
        return true;
    }

    /// <summary>Runs its release once, however often it is disposed.</summary>
    private sealed class Handle(Action release) : IDisposable
    {
        private Action? _release = release;

        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}
