using System;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.UI;
using Xunit;

namespace Brarovo.Front.Api.TelsaLin.Tests
{
    public class DeviceTests : EcrFixture
    {
        [Fact]
        public void Start_GetDeviceInfo_Setup_Stop_RemoveDevice()
        {
            Assert.Equal(State.Starting, Ecr.GetDeviceInfo().State);
            Ecr.Start();
            var info = Ecr.GetDeviceInfo();
            Assert.Equal((State.Running, "Stampante fiscale avviata"), (info.State, info.Comment));
            Assert.Same(Settings, info.Settings);
            Assert.Equal("99MEX000001", Ecr.GetCashRegisterData().SerialNumber);

            Setting<Api.Data.Device.Settings.DeviceStringSetting>("SerialNumber").Value = "";
            Settings.Autorun = true;
            Ecr.Setup(Settings);
            Assert.Equal(State.Running, Ecr.GetDeviceInfo().State);

            Ecr.Stop();
            Assert.Equal((State.Stopped, "Stampante fiscale ferma"), (Ecr.GetDeviceInfo().State, Ecr.GetDeviceInfo().Comment));
            Ecr.RemoveDevice();
        }

        [Fact]
        public void Reports_HostReportOnReportPrinter_AndEcrReportsThroughDirectIo()
        {
            Ecr.Start();
            Ecr.DoXReport(new XReportTask(), null, new ViewManager());
            Ecr.DoZReport(null, new ZReportTask(), null, new ViewManager());
            SpinWait.SpinUntil(() => PluginContext.Operations.Printed.Count == 2, 5000);
            Assert.Equal(new[] { "X_REPORT", "Z_REPORT" }, PluginContext.Operations.Printed.Select(p => p.document.Markup.Value.Split(' ')[0]).OrderBy(v => v));

            var x = Ecr.DirectIo(new DirectIoTask { Command = new SupportedCommand("PrintXReportOnCashRegister", "") }, null);
            var z = Ecr.DirectIo(new DirectIoTask { Command = new SupportedCommand("PrintZReportOnCashRegister", "") }, null);
            Assert.Equal(("Rapporto X stampato", "Chiusura Z stampata"), (x.Message, z.Message));
            Assert.Equal(new[] { "XKEY;", "FUNC,N3;", "ZKEY;", "FUNC,N1;" }, Device.Received);
            Assert.Contains("LETTURA GIORNALIERA", Device.Printouts[0]);
            Assert.Contains("CHIUSURA GIORNALIERA", Device.Printouts[1]);
        }
    }
}
