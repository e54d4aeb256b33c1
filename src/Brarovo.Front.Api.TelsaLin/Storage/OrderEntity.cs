/*
 * Maps one row of the Orders table, keyed by order id, holding its fiscal document number and
 * order date; all three columns are non-nullable.
 */
using System;
using System.Data.Linq.Mapping;

namespace Brarovo.Front.Api.TelsaLin.Storage
{
    [Table(Name = "Orders")]
    public sealed class OrderEntity
    {
        [Column(IsPrimaryKey = true, CanBeNull = false)]
        public Guid OrderId { get; set; }

        [Column(CanBeNull = false)]
        public int FiscalDocumentNumber { get; set; }

        [Column(CanBeNull = false)]
        public DateTime OrderDate;
    }
}
