using SyncRescue.Core.Models;

namespace SyncRescue.Core.Storage;

/// <summary>Every recorded run, kept in one file. Safe to use from several threads.</summary>
public sealed class HistoryStore
{
    private readonly string _path;
    private readonly List<RunRecord> _runs;
    private readonly object _gate = new();

    public HistoryStore(string path)
    {
        _path = path;
        _runs = JsonStore.Load<List<RunRecord>>(path);
    }

    public void Add(RunRecord run)
    {
        lock (_gate)
        {
            _runs.Add(run);
            JsonStore.Save(_path, _runs);
        }
    }

    /// <summary>At most max runs, newest first.</summary>
    public IReadOnlyList<RunRecord> List(int max)
    {
        lock (_gate)
        {
            // Reversed first, so runs that started at the same moment list the last added first.
            return Enumerable.Reverse(_runs).OrderByDescending(run => run.StartedAt).Take(max).ToList();
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _runs.Clear();
            JsonStore.Save(_path, _runs);
        }
    }
}
