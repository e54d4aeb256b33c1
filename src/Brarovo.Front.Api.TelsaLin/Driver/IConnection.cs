/*
 * Contract for a device connection: open with settings, send byte packets for ResponseData, report
 * state and serial number, close.
 */
using System;

namespace Brarovo.Front.Api.TelsaLin.Driver
{
    public interface IConnection : IDisposable
    {
        void Open(IConnectionSettings settings);
        void Close();
        ResponseData ExecuteCommand(byte[] packet);
        bool Connected { get; }
        string SerialNumber { get; }
    }
}
