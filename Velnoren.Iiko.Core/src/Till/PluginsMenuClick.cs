namespace Velnoren.Iiko.Core.Till
{
    /// <summary>
    /// Нажатие на пункт «Velnoren» в плагинном меню кассы.
    /// </summary>
    internal sealed class PluginsMenuClick
    {
        /// <summary>Имя кассира, с чьей кассы нажато.</summary>
        public string UserName { get; set; } = "";

        /// <summary>Диалоги воркера.</summary>
        public ITillUi Ui { get; set; }
    }
}
