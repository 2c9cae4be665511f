// Stand-in for the till front program's plug-in API: only the members this project calls.
// The till's exceptions that plug-ins catch or recognise by name.
using System;

namespace Resto.Front.Api.Exceptions
{
    /// <summary>Thrown by a payment processor to refuse a payment or return; the till shows the message.</summary>
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool retryable) : base(message) { Retryable = retryable; }
        public bool Retryable { get; }
    }

    /// <summary>The user an operation runs as has no open personal session.</summary>
    public class UserPersonalSessionNotOpenedException : Exception
    {
        public UserPersonalSessionNotOpenedException(string message) : base(message) { }
    }

    /// <summary>A PIN or credentials that match no user.</summary>
    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message) { }
    }

    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(string message) : base(message) { }
    }

    /// <summary>The order changed after it was read; read it again and repeat.</summary>
    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message) : base(message) { }
    }

    /// <summary>The order is open on a till's screen; Data["lockedTerminalName"] names the till.</summary>
    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message, string lockedTerminalName) : base(message) { Data["lockedTerminalName"] = lockedTerminalName; }
    }

    /// <summary>No cash shift is open, or one is open where none may be.</summary>
    public class CafeSessionException : Exception
    {
        public CafeSessionException(string message) : base(message) { }
    }

    /// <summary>The change breaks a rule of the till: a closed order, a stop-listed product, a short payment.</summary>
    public class ConstraintViolationException : Exception
    {
        public ConstraintViolationException(string message) : base(message) { }
    }

    public class DuplicatedIdException : Exception
    {
        public DuplicatedIdException(string message) : base(message) { }
    }
}
