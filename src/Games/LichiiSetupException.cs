using System;

namespace HubDesktop.Games;

/// <summary>
/// A problem with the player's own setup rather than a failure. The message is meant for the
/// player as it stands.
/// </summary>
internal sealed class LichiiSetupException(string message) : Exception(message);
