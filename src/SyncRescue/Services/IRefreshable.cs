namespace SyncRescue.Services;

/// <summary>A page that redraws itself from AppServices when the shell asks.</summary>
public interface IRefreshable
{
    void Refresh();
}
