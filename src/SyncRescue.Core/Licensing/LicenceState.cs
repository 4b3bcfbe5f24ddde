namespace SyncRescue.Core.Licensing;

public enum LicenceStateKind
{
    None,
    Active,
    GracePeriod,
    Expired,
    Revoked,
    Invalid,
}

/// <summary>What the licence allows, with a line to show.</summary>
public sealed record LicenceState(LicenceStateKind Kind, string Label)
{
    /// <summary>How long a licence past its expiry keeps working.</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromDays(14);

    /// <summary>Backups run only with an active licence or one in its grace period.</summary>
    public bool PermitsWork => Kind is LicenceStateKind.Active or LicenceStateKind.GracePeriod;

    /// <summary>The state that the licence server's last answer gives at a moment.</summary>
    public static LicenceState From(LicenceRecord? record, DateTimeOffset now)
    {
        if (record is null || string.IsNullOrWhiteSpace(record.Key))
        {
            return new(LicenceStateKind.None, "No licence");
        }

        return record.Status switch
        {
            "revoked" => new(LicenceStateKind.Revoked, "This licence was revoked"),
            "active" when record.ExpiresAt is not { } expires || now <= expires =>
                new(LicenceStateKind.Active, record.ExpiresAt is { } until ? $"Active until {until.ToLocalTime():d MMM yyyy}" : "Active"),
            "active" when now <= record.ExpiresAt!.Value + Grace =>
                new(LicenceStateKind.GracePeriod, $"Expired {record.ExpiresAt.Value.ToLocalTime():d MMM yyyy}; renew within {Grace.Days} days"),
            "active" => new(LicenceStateKind.Expired, $"Expired {record.ExpiresAt!.Value.ToLocalTime():d MMM yyyy}"),
            _ => new(LicenceStateKind.Invalid, "The licence server does not know this key"),
        };
    }
}

/// <summary>The licence server's last answer, as kept on this PC.</summary>
public sealed class LicenceRecord
{
    public string Key { get; set; } = string.Empty;

    /// <summary>active, revoked, or unknown for a key the server does not know.</summary>
    public string Status { get; set; } = string.Empty;

    public DateTimeOffset? ExpiresAt { get; set; }
}

/// <summary>A licence call that failed or was refused.</summary>
public sealed class LicenceException(string message) : Exception(message);
