/*
 * Keeps waiter sign-ins in memory under random URL-safe keys, with one lock guarding the
 * dictionary. Open prunes expired entries, evicts the one expiring soonest once the cap is
 * reached, and stores a session lasting Ttl from the injected clock. Find removes an expired entry
 * when it meets one, while Close and Clear remove entries without checking expiry.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace Velnoren.Iiko.Core.Waiter;

/// <summary>
/// The plugin's own sign-in store: a KeyID per waiter, kept in memory and
/// expiring after sixteen hours.
///
/// This store is thread-safe: every member takes the same lock.
/// </summary>
internal sealed class WaiterSessions
{
    private readonly object _gate = new object();
    private readonly System.Func<DateTime> _now;
    /// <summary>
    /// Ordinal, so keys match case-sensitively, which matters because the key alphabet mixes upper
    /// and lower case.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, WaiterSession> _sessions
        = new System.Collections.Generic.Dictionary<string, WaiterSession>(System.StringComparer.Ordinal);
    public static readonly TimeSpan Ttl = TimeSpan.FromHours(16);
    // Bounds memory against an unauthenticated caller hammering /waiter/login:
    // past the cap the session closest to expiry is dropped.
    internal const int MaxSessions = 500;

    public WaiterSessions(System.Func<DateTime>? now = null) => _now = now ?? (() => DateTime.UtcNow);

    public int Count { get { lock (_gate) { return _sessions.Count; } } }

    /// <summary>
    /// Returns the live session under <paramref name="key"/> or, expired or
    /// unknown, null.
    /// </summary>
    public WaiterSession? Find(string? key)
    {
        if (string.IsNullOrEmpty(key)) return null;

        lock (_gate)
        {
            if (!_sessions.TryGetValue(key, out var session)) return null;
            // Expiry is inclusive: a session whose ExpiresAt equals now is removed and reported as
            // unknown.
            if (session.ExpiresAt <= _now()) { _sessions.Remove(key); return null; }
            return session;
        }
    }
    public WaiterSession Open(WaiterLogin login)
    {
        lock (_gate)
        {
            Sweep();
            // After Sweep only live sessions count, and dropping one before adding caps the total
            // at 500. For example, 500 live sessions become 499, then 500 again.
            if (_sessions.Count >= MaxSessions)
            {
                var oldest = System.Linq.Enumerable.First(System.Linq.Enumerable.OrderBy(_sessions.Values, s => s.ExpiresAt));
                _sessions.Remove(oldest.Key);
            }

            var session = new WaiterSession(NewKey(), login, _now() + Ttl);
            _sessions[session.Key] = session;
            return session;
        }
    }
    public bool Close(string? key)
    {
        if (string.IsNullOrEmpty(key)) return false;
        lock (_gate) return _sessions.Remove(key);
    }
    public void Clear() { lock (_gate) _sessions.Clear(); }

    private void Sweep()
    {
        var now = _now();
        // The matching keys are copied into a list first, because removing from a Dictionary while
        // enumerating it throws.
        foreach (var key in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(_sessions, kv => kv.Value.ExpiresAt <= now), kv => kv.Key)))
        {
            _sessions.Remove(key);
        }
    }
    internal static string NewKey()
    {
        byte[] bytes = new byte[32];
        using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create())
        {
            rng.GetBytes(bytes);
        }
        // 32 bytes make 44 Base64 characters with one trailing '='. Trimming that and swapping '+'
        // and '/' gives a 43-character key that needs no escaping in a header or URL.
        return System.Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
