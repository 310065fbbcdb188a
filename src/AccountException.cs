namespace Konigsturm.Launcher;

/// <summary>An account-server failure carrying a message fit to show the player.</summary>
public sealed class AccountException : Exception
{
    /// <summary>
    /// The message is shown to the player as is, so it must stay readable.
    /// </summary>
    public AccountException(string message) : base(message) { }
}
