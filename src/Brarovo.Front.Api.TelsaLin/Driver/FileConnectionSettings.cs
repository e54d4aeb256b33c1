/*
 * Holds what FileConnection needs: the port number appended to every exchange file name, the reply
 * timeout, the device code written to the start file, and the encoding used to write it.
 */
using System;
using System.Text;
namespace Brarovo.Front.Api.TelsaLin.Driver
{
    internal class FileConnectionSettings : IConnectionSettings
    {
        public TimeSpan Timeout { get; set; }

        public string DeviceCode { get; }

        public Encoding ExchangeEncoding { get; }

        public FileConnectionSettings(String portNum, TimeSpan timeout, String deviceCode, Encoding encoding)
        {
            Timeout = timeout;
            DeviceCode = deviceCode;
            PortNum = portNum;
            ExchangeEncoding = encoding;
        }

        internal String PortNum { get; }
    }
}
