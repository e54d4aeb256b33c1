/*
 * Maps CLR types to SQL Server column types, which Storage uses when adding missing columns. The
 * table is filled once in the static constructor and only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Brarovo.Front.Api.TelsaLin.Storage
{
    internal static class SqlHelper
    {
        private static readonly Dictionary<Type, SqlDbType> TypeMap;

        static SqlHelper()
        {
            TypeMap = new Dictionary<Type, SqlDbType>
            {
                [typeof(String)] = SqlDbType.NText,
                [typeof(Char[])] = SqlDbType.NText,
                [typeof(Byte)] = SqlDbType.TinyInt,
                [typeof(Int16)] = SqlDbType.SmallInt,
                [typeof(Int32)] = SqlDbType.Int,
                [typeof(Int64)] = SqlDbType.BigInt,
                [typeof(Byte[])] = SqlDbType.Image,
                [typeof(Boolean)] = SqlDbType.Bit,
                [typeof(DateTime)] = SqlDbType.DateTime2,
                [typeof(DateTimeOffset)] = SqlDbType.DateTimeOffset,
                [typeof(Decimal)] = SqlDbType.Money,
                [typeof(Single)] = SqlDbType.Real,
                [typeof(Double)] = SqlDbType.Float,
                [typeof(TimeSpan)] = SqlDbType.Time
            };
        }

        public static SqlDbType GetDbType(Type clrType)
        {
            // Nullable types map like their underlying type: int? becomes Int32 and maps to Int.
            clrType = Nullable.GetUnderlyingType(clrType) ?? clrType;
            if (TypeMap.ContainsKey(clrType)) return TypeMap[clrType];
            // Any type outside the table, such as Guid or an enum, throws ArgumentException.
            throw new ArgumentException(clrType.FullName + " is not a supported .NET class");
        }
    }
}
