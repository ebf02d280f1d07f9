/*
 * Basic category fields shared by Category and CategoryEntityPageRow, which both derive from this
 * non-sealed class.
 */
using System;

namespace Storage.Server.Contracts.Categories
{
    public class CategoryShort
    {
        public Int64 Id { get; set; }

        public string Name { get; set; }

        public string Color { get; set; }

        public CategoryType Type { get; set; }

        public string Description { get; set; }
    }
}
