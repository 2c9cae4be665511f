/*
 * Holds one waiter's sign-in: the key, the login it came from and its expiry, plus a shift flag
 * that can be changed after sign-in.
 */
using System;

namespace Velnoren.Iiko.Core.Waiter;

/// <summary>
/// One signed-in waiter: the KeyID handed back to the app (sent on every
/// request as X-Waiter), the cashier it stands for, and when the key expires.
/// </summary>
internal sealed class WaiterSession
{
    public WaiterSession(string key, WaiterLogin login, DateTime expiresAt)
    {
        Key = key;
        Login = login;
        ExpiresAt = expiresAt;
        // Starts from the login's ShiftOpen; later writes to it leave Login itself unchanged.
        ShiftWasOpen = login.ShiftOpen;
    }

    public string Key { get; }

    public WaiterLogin Login { get; }

    public DateTime ExpiresAt { get; }

    /// <summary>
    /// Whether the shift was open when the waiter signed in.
    /// </summary>
    public bool ShiftWasOpen { get; set; }
}
