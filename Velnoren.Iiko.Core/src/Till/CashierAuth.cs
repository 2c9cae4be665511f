/*
 * Decides which user a kiosk order runs under and keeps a personal session open for the cashier.
 * Use stores a trimmed pin and resets the failure and session memory. Get reads the pin and
 * authenticates it on every call, falling back to the plugin user on a missing pin or any sign-in
 * error; on success it calls EnsureSession before returning the credentials. EnsureSession opens a
 * session at most once per SessionEvery per shift and stops trying for good if the API is missing.
 * One lock guards the pin and the flags, while all callbacks run outside it.
 */
using System;
using Velnoren.Iiko.Hosting;

namespace Velnoren.Iiko.Core.Till;

/// <summary>
/// Who stands behind the orders the kiosk sends.
///
/// The cashier pin in the admin settings signs in through the authenticate
/// callback, and orders placed while it is signed in run under that
/// employee. A personal session is opened for the employee when one is due
/// (see EnsureSession).
///
/// With no pin, or after a failed sign-in, orders run as the plugin user.
/// </summary>
internal sealed class CashierAuth<T> where T : class
{
    /// <summary>How long an opened session is reused before another one is opened.</summary>
    public static readonly TimeSpan SessionEvery = TimeSpan.FromMinutes(3);

    private readonly Func<string, T> _authenticate;
    private readonly Func<T> _pluginUser;
    private readonly Func<T, string?> _openSession;
    // The open shift, or null: read each time rather than remembered, since
    // the iikoFront operator can close one.
    private readonly Func<object?> _shift;
    private readonly Func<DateTime> _now;
    private readonly Action<LogLevel, string, Exception?> _log;
    private readonly Action<string> _notify;

    private readonly object _gate = new object();
    /// <summary>
    /// Null when unset; otherwise trimmed and non-blank, as Use stores it.
    /// </summary>
    private string? _pin;
    /// <summary>
    /// Set by a failed sign-in and cleared by a successful one or by a pin change, so the warning
    /// and the notice go out once per run of failures.
    /// </summary>
    private bool _failed;

    // When a session was last opened for the employee, and the shift it was
    // opened under. Inside SessionEvery over the same shift no new session is
    // opened: this runs on every order the kiosk places.
    private DateTime _sessionAt = DateTime.MinValue;
    private object? _sessionShift;
    // Front's last word against the session being opened, remembered so the
    // operator hears the cause once rather than on every order.
    private string? _sessionNote;
    private bool _sessionApiMissing;

    public CashierAuth(
        Func<string, T> authenticate,
        Func<T> pluginUser,
        Func<T, string?> openSession,
        Func<object?> shift,
        Func<DateTime> now,
        Action<LogLevel, string, Exception?> log,
        Action<string> notify)
    {
        _authenticate = authenticate;
        _pluginUser = pluginUser;
        _openSession = openSession;
        _shift = shift;
        _now = now;
        _log = log;
        _notify = notify;
    }

    /// <summary>True when the admin settings hold a cashier pin.</summary>
    public bool PinSet { get { lock (_gate) return _pin != null; } }

    /// <summary>
    /// Takes the pin from the admin settings. Blank means no cashier at all,
    /// which puts the plugin user back in front. Changing the pin forgets the
    /// session opened under the old one so the next order opens a fresh one.
    /// </summary>
    public void Use(string? pin)
    {
        // For example, whitespace alone becomes null and " 1234 " becomes "1234", so padding by
        // itself never counts as a change.
        pin = string.IsNullOrWhiteSpace(pin) ? null : pin.Trim();

        lock (_gate)
        {
            if (pin == _pin)
            {
                // With the same pin, the failure and session memory are kept and nothing is
                // logged.
                return;
            }
            _pin = pin;
            _failed = false;
            // Different credentials: a session opened under the old pin must not
            // be reused for the new one, and the cause is worth saying again.
            _sessionAt = DateTime.MinValue;
            _sessionShift = null;
            _sessionNote = null;
        }

        _log(LogLevel.Information,
            pin == null
                ? "cashier PIN is not set: kiosk orders run as the plugin user"
                : "cashier PIN is set: kiosk orders run as that employee",
            null);
    }

    /// <summary>Signs the employee in up front, so the first customer does not wait for it.</summary>
    public void WarmUp()
    {
        if (PinSet) Get();
    }

    /// <summary>
    /// The user an order should run under: the cashier's while the pin signs
    /// in, the plugin's while it does not, and the plugin's after any failure.
    /// </summary>
    public T Get()
    {
        string? pin;
        // Only the pin is read under the lock. Authentication runs outside it, so a slow Front
        // call does not hold up Use or other orders.
        lock (_gate) pin = _pin;
        if (pin == null)
        {
            return _pluginUser();
        }

        T credentials;
        try
        {
            // Credentials are not cached, so every order signs in again.
            credentials = _authenticate(pin);
        }
        catch (Exception ex)
        {
            bool first;
            lock (_gate)
            {
                // Only the change from working to failing is reported. Later failures return the
                // plugin user without a message.
                first = !_failed;
                _failed = true;
            }

            if (first)
            {
                _log(LogLevel.Warning, "cashier PIN sign-in failed, kiosk orders run as the plugin user", ex);
                _notify("Пин-код сотрудника из настроек точки не подошёл. Заказы киоска идут от пользователя плагина");
            }
            return _pluginUser();
        }

        bool recovered;
        lock (_gate)
        {
            recovered = _failed;
            _failed = false;
        }
        if (recovered)
        {
            _log(LogLevel.Information, "cashier PIN sign-in works again", null);
        }

        EnsureSession(credentials);
        return credentials;
    }

    /// <summary>
    /// Opens a session for the employee whenever one is due. Every failure
    /// here is swallowed and logged: the order still rings up under the
    /// cashier.
    /// </summary>
    private void EnsureSession(T credentials)
    {
        object? shift;
        // A failing shift read counts as no shift, and a session can still be attempted.
        try { shift = _shift(); } catch (Exception) { shift = null; }

        lock (_gate)
        {
            if (_sessionApiMissing) return;
            // The first call always opens a session, since now minus MinValue is far above three
            // minutes. For example, after a session opened at 10:00 under shift A, an order at
            // 10:02 under A skips and one at 10:04 opens again. An order at 10:02 after A was
            // replaced also opens one. Equals treats two nulls as the same shift.
            if (_now() - _sessionAt < SessionEvery && Equals(shift, _sessionShift)) return;

            // Recorded before the call, so a refusal does not turn every order
            // into another round-trip to Front.
            _sessionAt = _now();
            _sessionShift = shift;
        }

        try
        {
            string employee = _openSession(credentials);
            // Clearing the note after a success means the next refusal is logged even if its
            // message repeats an earlier one.
            lock (_gate) _sessionNote = null;
            _log(LogLevel.Information, "personal session of " + (employee ?? "the kiosk employee") + " opened by the plugin", null);
        }
        catch (MissingMethodException ex)
        {
            // Not this version's API: the order goes in under the cashier without
            // a personal session, and no further attempt is made.
            lock (_gate) _sessionApiMissing = true;
            _log(LogLevel.Warning, "this iikoFront cannot open a personal session from a plugin: open it for the kiosk employee by hand", ex);
        }
        catch (Exception ex)
        {
            bool first;
            // A failure is logged only when its message differs from the last one seen, so the
            // same refusal on every order is logged once.
            lock (_gate) { first = _sessionNote != ex.Message; _sessionNote = ex.Message; }
            if (first)
            {
                _log(LogLevel.Information, "personal session not opened: " + ex.Message, null);
            }
        }
    }
}
