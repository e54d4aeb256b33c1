/*
 * Maps one row of the Prepayments table, keyed by prepayment id, linking it to an order and
 * holding its fiscal document number, operation date and e-invoice flag; every column is
 * non-nullable.
 */
using System;
using System.Data.Linq.Mapping;

namespace Brarovo.Front.Api.TelsaLin.Storage
{
    [Table(Name = "Prepayments")]
    public sealed class PrepaymentEntity
    {
        [Column(IsPrimaryKey = true, CanBeNull = false)]
        public Guid PrepaymentId { get; set; }

        [Column(CanBeNull = false)]
        public Guid OrderId { get; set; }

        [Column(CanBeNull = false)]
        public int FiscalDocumentNumber { get; set; }

        [Column(CanBeNull = false)]
        public bool HasEInvoice { get; set; }

        [Column(CanBeNull = false)]
        public DateTime OperationDate;
    }
}
