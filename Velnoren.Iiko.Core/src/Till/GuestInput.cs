namespace Velnoren.Iiko.Core.Till
{
    /// <summary>Поле, которое вернули диалоги воркера.</summary>
    internal sealed class GuestInput
    {
        /// <summary>Код пришёл со сканера, не рукой.</summary>
        public bool Scanned { get; set; }

        /// <summary>Само значение.</summary>
        public string Value { get; set; } = "";
    }
}
