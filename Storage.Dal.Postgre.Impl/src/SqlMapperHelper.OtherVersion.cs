/*
 * Registers with Dapper a DateTime handler that labels each DateTime it writes or reads as UTC,
 * plus a DbType.DateTime2 mapping. ApplyCustomMappers must run before queries depend on this
 * behaviour.
 */
using Dapper;
using Storage.Server.Dal.Entities;
using System;
using System.Data;

namespace Storage.Dal.Postgre.Impl
{
    public static class SqlMapperHelper
    {
        public static void ApplyCustomMappers()
        {
            // Устанавливаем хендлер для DateTime
           SqlMapper.AddTypeHandler(new DateTimeHandler());

            // Регистрируем DateTime как DbType.DateTime2
            SqlMapper.AddTypeMap(typeof(DateTime), DbType.DateTime2);

           
        }
    }

    // Хэндлер для DateTime
    class DateTimeHandler : SqlMapper.TypeHandler<DateTime>
    {
        public override void SetValue(IDbDataParameter parameter, DateTime value)
        {
            // SpecifyKind only relabels the kind; the clock value itself is not converted.
            parameter.Value = DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }

        public override DateTime Parse(object value)
        {
            return DateTime.SpecifyKind((DateTime)value, DateTimeKind.Utc);
        }
    }

   
}
