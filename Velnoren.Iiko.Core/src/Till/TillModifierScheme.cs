/*
 * Describes how modifiers attach to a product, and what a position costs. A scheme holds grouped
 * modifiers, each group with its own Min, Max and Free counts, plus ungrouped modifiers in Simple.
 * Every modifier carries its own Min, Max, Default and Free as well. TillPrice pairs a product and
 * an optional size with a whole-number price. The limits are only stored, and nothing here checks
 * that Min stays at or under Max, or that Default falls between them.
 */
using System;
using System.Collections.Generic;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>Модификаторы лежат деревом, как их набирает экран заказа: товар, группа, модификатор внутри неё.</summary>
    internal sealed class TillModifierScheme
    {
        /// <summary>Товар, к которому идёт набор.</summary>
        public Guid ProductId { get; set; }

        /// <summary>Группы модификаторов.</summary>
        public List<TillModifierGroup> Groups { get; set; } = new List<TillModifierGroup>();

        /// <summary>Модификаторы без группы.</summary>
        public List<TillModifierChild> Simple { get; set; } = new List<TillModifierChild>();
    }

    /// <summary>Группа модификаторов: сколько выбрать можно и обязательно.</summary>
    internal sealed class TillModifierGroup
    {
        /// <summary>Группа в iiko.</summary>
        public Guid GroupId { get; set; }

        /// <summary>Сколько выбрать обязательно.</summary>
        public int Min { get; set; }

        /// <summary>Сколько можно выбрать всего.</summary>
        public int Max { get; set; }

        /// <summary>Сколько позиций идут бесплатно.</summary>
        public int Free { get; set; }

        /// <summary>Модификаторы этой группы.</summary>
        public List<TillModifierChild> Items { get; set; } = new List<TillModifierChild>();
    }

    /// <summary>Модификатор с его лимитами и тем, считается ли он позицией сам по себе.</summary>
    internal sealed class TillModifierChild
    {
        /// <summary>Товар-модификатор в iiko.</summary>
        public Guid ProductId { get; set; }

        /// <summary>Сколько поставить обязательно.</summary>
        public int Min { get; set; }

        /// <summary>Сколько можно поставить.</summary>
        public int Max { get; set; }

        /// <summary>Сколько ставится по умолчанию.</summary>
        public int Default { get; set; }

        /// <summary>Бесплатное число.</summary>
        public int Free { get; set; }

        /// <summary>Модификатор идёт отдельной позицией.</summary>
        public bool Independent { get; set; }
    }

    /// <summary>Цена позиции по товару и размеру.</summary>
    internal sealed class TillPrice
    {
        /// <summary>Товар.</summary>
        public Guid ProductId { get; set; }

        /// <summary>Размер позиции.</summary>
        public Guid? SizeId { get; set; }

        /// <summary>
        /// Price as a long, in the same whole-number money form as the Sum and Total fields
        /// elsewhere. It belongs to the product and size pair above, and SizeId may be null.
        /// </summary>
        public long Price { get; set; }
    }
}
