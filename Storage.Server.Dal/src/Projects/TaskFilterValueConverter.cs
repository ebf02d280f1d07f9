/*
 * Normalises a raw task-filter value, possibly a JsonElement from deserialised JSON, into the CLR
 * type needed for the requested kind. TryConvert first unwraps JSON into a string, long, decimal,
 * bool, null or raw JSON text. It returns false for null, then hands off to a per-kind converter.
 * Text wrapped in single quotes, as in a SQL literal, is unquoted and doubled quotes are collapsed
 * before parsing, so "'42'" converts as the number 42. Failure to parse is reported through the
 * bool result, with result left null.
 */
using System;
using System.Globalization;
using System.Text.Json;

namespace Storage.Dal.Postgre.Impl.Projects
{
    /// <summary>
    /// Преобразует raw-значение из условия фильтра задач к типам, которые ожидает PostgreSQL-провайдер Npgsql.
    /// </summary>
    public static class TaskFilterValueConverter
    {
        /// <summary>
        /// The quote that UnquoteSqlString strips from both ends and un-doubles inside.
        /// </summary>
        private const char SqlQuote = '\'';

        /// <summary>
        /// Пробует подготовить значение к передаче в SQL-параметр. 
        /// Возвращает <c>false</c>, если raw-значение некорректно для указанного типа.
        /// </summary>
        public static bool TryConvert(object value, TaskFilterValueKind kind, out object result)
        {
            result = null;
            value = Unwrap(value);

            // Both C# null and JSON null or undefined end here, and the method returns false.
            if (value == null)
            {
                return false;
            }

            switch (kind)
            {
                case TaskFilterValueKind.Number:
                    return TryConvertNumber(value, out result);
                case TaskFilterValueKind.Text:
                    // Text never fails for a non-null value. Strings are unquoted, and other
                    // values are formatted invariantly, so 1.5m gives "1.5" and true gives "True".
                    result = value is string text ? UnquoteSqlString(text) : Convert.ToString(value, CultureInfo.InvariantCulture);
                    return true;
                case TaskFilterValueKind.Date:
                    return TryConvertDate(value, out result);
                case TaskFilterValueKind.Bool:
                    return TryConvertBool(value, out result);
                default:
                    // An unknown kind is reported as a failed conversion.
                    return false;
            }
        }

        /// <summary>
        /// Распаковывает <see cref="JsonElement"/> в простой CLR-тип. Если тип не JsonElement — возвращается без изменений.
        /// </summary>
        private static object Unwrap(object value)
        {
            if (!(value is JsonElement element))
            {
                return value;
            }

            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    // Integers that fit in a long become long, and other numbers become decimal.
                    // For example, 3 gives 3L and 2.5 gives 2.5m.
                    return element.TryGetInt64(out var intValue) ? (object)intValue : element.GetDecimal();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    return null;
                default:
                    // Objects and arrays come back as their raw JSON text. Text passes that
                    // through unchanged, and the number, date and bool parsers accept it only if
                    // it parses.
                    return element.GetRawText();
            }
        }

        /// <summary>
        /// Приводит значение к <see cref="long"/> для целых чисел, к <see cref="decimal"/> для нецелых и чисел,
        /// которые не помещаются в <see cref="long"/>. 
        /// </summary>
        private static bool TryConvertNumber(object value, out object result)
        {
            result = null;

            // Booleans are refused outright rather than treated as 0 or 1.
            if (value is bool)
            {
                return false;
            }

            switch (value)
            {
                case long:
                case int:
                case short:
                case byte:
                case sbyte:
                case uint:
                case ushort:
                    result = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                    return true;
                // A ulong may exceed long.MaxValue, so it is kept as a decimal.
                case ulong uintValue:
                    result = (decimal)uintValue;
                    return true;
                case double:
                case float:
                case decimal:
                    {
                        var decimalValue = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                        // Whole values within long range become long, and all others stay decimal.
                        // For example, 5.0 gives 5L, 5.5 gives 5.5m, and 1e19 gives a decimal.
                        result = decimal.Truncate(decimalValue) == decimalValue
                            && decimalValue >= long.MinValue
                            && decimalValue <= long.MaxValue
                                ? decimal.ToInt64(decimalValue)
                                : decimalValue;
                        return true;
                    }
                default:
                    // Other values are unquoted, trimmed, and parsed first as an integer, then as
                    // a decimal. For example, "'12'" gives 12L. "1,000" fails the integer parse
                    // but gives 1000m, because NumberStyles.Number allows thousands separators.
                    var text = UnquoteSqlString(Convert.ToString(value, CultureInfo.InvariantCulture))?.Trim();
                    if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intValue))
                    {
                        result = intValue;
                        return true;
                    }

                    if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var decValue))
                    {
                        result = decValue;
                        return true;
                    }

                    return false;
            }
        }

        /// <summary>
        /// Приводит значение к UTC-<see cref="DateTime"/> с типом <see cref="DateTimeKind.Unspecified"/>,
        /// чтобы Npgsql записал его в колонку <c>timestamp</c> без пересчёта смещения.
        /// </summary>
        private static bool TryConvertDate(object value, out object result)
        {
            result = null;
            DateTime date;

            if (value is DateTime dateTimeValue)
            {
                // Local times are shifted to UTC, while Utc and Unspecified values are kept as
                // they are, so an unspecified value is taken to already be UTC.
                date = dateTimeValue.Kind == DateTimeKind.Local
                    ? dateTimeValue.ToUniversalTime()
                    : dateTimeValue;
            }
            else if (value is DateTimeOffset dateTimeOffsetValue)
            {
                // The offset is applied, so 12:00 at +03:00 becomes 09:00.
                date = dateTimeOffsetValue.UtcDateTime;
            }
            else
            {
                var text = UnquoteSqlString(Convert.ToString(value, CultureInfo.InvariantCulture))?.Trim();
                // Text without an offset is assumed to be UTC. Text with an offset is converted,
                // so "12:00+03:00" yields 09:00.
                if (!DateTime.TryParse(
                    text,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out date))
                {
                    return false;
                }
            }

            result = DateTime.SpecifyKind(date, DateTimeKind.Unspecified);
            return true;
        }

        private static bool TryConvertBool(object value, out object result)
        {
            result = null;

            if (value is bool boolValue)
            {
                result = boolValue;
                return true;
            }

            // Only 0 and 1 are accepted from these integer types, so 2 fails. JSON integers arrive
            // here as long after Unwrap.
            if (value is long || value is int || value is short || value is byte)
            {
                var intValue = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                if (intValue == 0 || intValue == 1)
                {
                    result = intValue == 1;
                    return true;
                }

                return false;
            }

            var text = UnquoteSqlString(Convert.ToString(value, CultureInfo.InvariantCulture))?.Trim();
            // bool.TryParse accepts "true" and "false" in any letter case. The text "1" and "0"
            // are accepted next.
            if (bool.TryParse(text, out var boolResult))
            {
                result = boolResult;
                return true;
            }

            if (text == "1" || text == "0")
            {
                result = text == "1";
                return true;
            }

            return false;
        }

        private static string UnquoteSqlString(string value)
        {
            // Only a value of two or more characters that starts and ends with a quote is changed.
            // A lone "'" is returned as is.
            if (value == null || value.Length < 2 || value[0] != SqlQuote || value[^1] != SqlQuote)
            {
                return value;
            }

            // The outer quotes are removed and doubled quotes are collapsed, so "'it''s'" becomes
            // "it's".
            return value[1..^1].Replace("''", "'", StringComparison.Ordinal);
        }
    }
}
