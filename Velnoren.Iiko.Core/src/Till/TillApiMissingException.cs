/*
 * Marks a front API absent in this version; handlers that catch NotSupportedException also catch
 * it.
 */
using System;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>Нужного API у этой версии фронта нет.</summary>
    internal sealed class TillApiMissingException : NotSupportedException
    {
        public TillApiMissingException(string message, Exception inner) : base(message, inner) { }
    }
}
