/*
 * Values a connection is opened with: timeout, device code and encoding for the exchanged text.
 */
using System;
using System.Text;

namespace Brarovo.Front.Api.TelsaLin.Driver
{
    public interface IConnectionSettings
    {
        TimeSpan Timeout { get; }

        string DeviceCode { get; }

        Encoding ExchangeEncoding { get; }
    }
}
