/*
 * Read-only value bundling a Twitch connection state with status text and optional details:
 * account name, user code, verification address, last redemption and cannon reward status.
 * IsConnected and IsBusy are derived from State alone.
 */
namespace PeakTwitchIntegration;

/// <summary>Immutable snapshot of the Twitch account connection status.</summary>
internal readonly struct TwitchConnectionSnapshot
{
    internal TwitchConnectionSnapshot(
        TwitchConnectionState state,
        string status,
        string? accountName,
        string? userCode,
        string? verificationUri,
        string? lastRedemption,
        string? cannonRewardStatus)
    {
        State = state;
        Status = status;
        AccountName = accountName;
        UserCode = userCode;
        VerificationUri = verificationUri;
        LastRedemption = lastRedemption;
        CannonRewardStatus = cannonRewardStatus;
    }

    internal TwitchConnectionState State { get; }

    internal string Status { get; }

    internal string? AccountName { get; }

    internal string? UserCode { get; }

    internal string? VerificationUri { get; }

    internal string? LastRedemption { get; }

    internal string? CannonRewardStatus { get; }

    internal bool IsConnected => State == TwitchConnectionState.Connected;

    /// <summary>
    /// Only these four in-progress states count as busy; Connected and every other state do not.
    /// </summary>
    internal bool IsBusy =>
        State == TwitchConnectionState.RequestingAuthorization
        || State == TwitchConnectionState.WaitingForAuthorization
        || State == TwitchConnectionState.Connecting
        || State == TwitchConnectionState.Reconnecting;
}
