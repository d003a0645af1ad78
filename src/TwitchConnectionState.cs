namespace PeakTwitchIntegration;

/// <summary>Connection state shown while the streamer authorizes and links Twitch.</summary>
internal enum TwitchConnectionState
{
    /// <summary>
    /// Order matters only where the code compares states; the values follow the linking flow from
    /// setup to connection.
    /// </summary>
    NotConfigured,
    Disconnected,
    RequestingAuthorization,
    WaitingForAuthorization,
    Connecting,
    Connected,
    Reconnecting,
    Error
}
