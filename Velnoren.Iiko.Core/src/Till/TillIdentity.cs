using System;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>
    /// Что за касса и какая версия фронта.
    /// </summary>
    internal sealed class TillIdentity
    {
        /// <summary>Кассовая группа, к которой привязана эта касса.</summary>
        public Guid TerminalGroupId { get; set; }

        /// <summary>Id этой кассы.</summary>
        public Guid TerminalId { get; set; }

        /// <summary>Главная ли касса группы.</summary>
        public bool IsMainTerminal { get; set; }

        /// <summary>Версия фронта — iiko шлёт её как есть, с суффиксом.</summary>
        public string FrontVersion { get; set; } = "";
    }
}
