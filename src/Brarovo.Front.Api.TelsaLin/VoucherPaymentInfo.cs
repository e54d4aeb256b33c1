/*
 * Data contract carrying an EmitentCode, a value, a count and an optional guest id, serialized
 * under names that match the field names.
 */
using System;
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.TelsaLin
{
    [DataContract]
    public sealed class VoucherPaymentInfo
    {
        [DataMember(Name = "EmitentCode")]
        public string EmitentCode;

        [DataMember(Name = "Value")]
        public decimal Value;

        [DataMember(Name = "Count")]
        public int Count;

        [DataMember(Name = "GuestId")]
        public Guid? GuestId;
    }
}
