namespace MelneLix.Mediator.Diagnostics.Visualizer.Models;

/// <summary>
/// Represents a notification type and its associated handlers, along with dispatch mode.
/// </summary>
internal readonly struct NotificationDispatchInfo : IEquatable<NotificationDispatchInfo>
{
    public NotificationDispatchInfo(
        string notificationType,
        string shortName,
        DispatchMode dispatchMode,
        ImmutableSequence<HandlerInfo> handlers,
        ImmutableSequence<CallSiteInfo> callSites,
        string? notificationTypeFilePath,
        int? notificationTypeLine)
    {
        NotificationType          = notificationType;
        ShortName                 = shortName;
        DispatchMode              = dispatchMode;
        Handlers                  = handlers;
        CallSites                 = callSites;
        NotificationTypeFilePath  = notificationTypeFilePath;
        NotificationTypeLine      = notificationTypeLine;
    }

    /// <summary>Source file where the notification type is declared.</summary>
    public string? NotificationTypeFilePath { get; }

    /// <summary>1-based line number where the notification type is declared.</summary>
    public int? NotificationTypeLine { get; }

    /// <summary>Fully-qualified notification type name.</summary>
    public string NotificationType { get; }

    /// <summary>Short name for display.</summary>
    public string ShortName { get; }

    /// <summary>Dispatch mode for handlers.</summary>
    public DispatchMode DispatchMode { get; }

    /// <summary>Handlers registered for this notification.</summary>
    public ImmutableSequence<HandlerInfo> Handlers { get; }

    /// <summary>
    /// Call sites that dispatch this notification type via <c>IMediator.Publish</c>
    /// or <c>IMediator.CreateStream</c>.
    /// </summary>
    public ImmutableSequence<CallSiteInfo> CallSites { get; }

    /// <summary>
    /// Identity is the notification type name only. Entries with different dispatch modes, handlers
    /// or call sites are still equal when the type names match.
    /// </summary>
    public bool Equals(NotificationDispatchInfo other) =>
        NotificationType == other.NotificationType;

    public override bool Equals(object? obj) =>
        obj is NotificationDispatchInfo other && Equals(other);

    /// <summary>
    /// Mirrors Equals. A default instance has a null type name and hashes to 0.
    /// </summary>
    public override int GetHashCode() =>
        NotificationType?.GetHashCode() ?? 0;
}
