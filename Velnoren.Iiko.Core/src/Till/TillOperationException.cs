/*
 * Reports a failed till operation. The message goes to the base Exception for display, while Code,
 * Kind and Retryable are set once in the constructor and are read-only after. Retryable defaults
 * to false, and inner keeps the original cause.
 */
using System;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>
    /// Операция iiko не прошла, и причина понятна человеку. Несёт готовый текст
    /// для окна кассира и код для лога.
    /// </summary>
    internal sealed class TillOperationException : Exception
    {
        public TillOperationException(string code, string kind, string message, bool retryable = false, Exception inner = null)
            : base(message, inner)
        {
            Code = code;
            Kind = kind;
            Retryable = retryable;
        }

        /// <summary>Стабильный код для лога и для разбора машиной.</summary>
        public string Code { get; }

        /// <summary>Вид отказа.</summary>
        public string Kind { get; }

        /// <summary>Можно попробовать ещё раз.</summary>
        public bool Retryable { get; }
    }
}
