/*
 * Drives a register built by EcrFixture through its public calls and checks two sides of each
 * result. On the host side it checks state, comments, returned results and exceptions. On the
 * device side it checks the exact command strings the EcrStandIn device recorded in
 * Device.Received. Every test calls Start itself, and the two tests that change the setup do so
 * before that call. Host-side reports land in PluginContext.Operations.Printed, while device-side
 * work shows up in Device.Received, Device.Printouts, Device.Display and Device.DrawerOpenings.
 */
using System;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;
using Microsoft.Win32;
using Xunit;

namespace Brarovo.Front.Api.TelsaLin.Tests
{
    public class DeviceTests : EcrFixture
    {
        [Fact]
        public void Start_GetDeviceInfo_Setup_Stop_RemoveDevice()
        {
            // Before Start the register already reports Starting, not Stopped.
            Assert.Equal(State.Starting, Ecr.GetDeviceInfo().State);
            Ecr.Start();
            var info = Ecr.GetDeviceInfo();
            Assert.Equal((State.Running, "Stampante fiscale avviata"), (info.State, info.Comment));
            // Assert.Same shows the register keeps the very settings object the fixture holds, so
            // changes made through Setting<T> before Start reach it.
            Assert.Same(Settings, info.Settings);
            // The serial number does not come from the SerialNumber setting, which the fixture
            // leaves empty.
            Assert.Equal("99MEX000001", Ecr.GetCashRegisterData().SerialNumber);

            Settings.Autorun = true;
            // Calling Setup on a running register with Autorun on leaves it Running.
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
            // The printed list may fill only after the calls return, so the test polls for up to
            // 5000 ms until both entries appear.
            SpinWait.SpinUntil(() => PluginContext.Operations.Printed.Count == 2, 5000);
            // Each printout is named by the first space-separated word of its markup text, and
            // OrderBy makes the check independent of which report lands first.
            Assert.Equal(new[] { "X_REPORT", "Z_REPORT" }, PluginContext.Operations.Printed.Select(p => p.document.Markup.Value.Split(' ')[0]).OrderBy(v => v));

            // The ECR-side reports go through DirectIo, using the command names that GetQueryInfo
            // lists.
            var x = Ecr.DirectIo(new DirectIoTask { Command = new SupportedCommand("PrintXReportOnCashRegister", "") }, null);
            var z = Ecr.DirectIo(new DirectIoTask { Command = new SupportedCommand("PrintZReportOnCashRegister", "") }, null);
            Assert.Equal(("Rapporto X stampato", "Chiusura Z stampata"), (x.Message, z.Message));
            // Each ECR report sends two commands in turn, and these four are all the device
            // received, so the host-side reports above sent nothing to it.
            Assert.Equal(new[] { "XKEY;", "FUNC,N3;", "ZKEY;", "FUNC,N1;" }, Device.Received);
            Assert.Contains("LETTURA GIORNALIERA", Device.Printouts[0]);
            Assert.Contains("CHIUSURA GIORNALIERA", Device.Printouts[1]);
        }
    

        [Fact]
        public void PrintText_PrintsMarkupIntoNonFiscalDocuments_SplitAtEachCut()
        {
            Ecr.Start();
            // One markup document with a pagecut in the middle and a logo element that yields no
            // command.
            var markup = XElement.Parse(
                "<doc><f0>Tavolo 5, grazie;</f0><f1>Doppia</f1><barcode>4006381333931</barcode><barcode>0012345678905</barcode><barcode>96385074</barcode><barcode>12345</barcode>" +
                "<pagecut/><qrcode size=\"small\" correction=\"high\">https://example.invalid/r</qrcode><qrcode>x</qrcode><logo>ignored</logo></doc>");

            Ecr.PrintText(new PrintTextTask { Document = new Document { Markup = markup } }, null);

            // The expected commands follow the markup. f0 text gets H0 and f1 text gets H1, with
            // commas and the semicolon turned into periods, the characters the commands use as
            // field separator and terminator. Barcodes of 13 and 12 digits give T1, 8 digits give
            // T2 and 5 digits give T3. The pagecut closes the first non-fiscal document and opens
            // a second. A qrcode with size small and correction high gives W8,E2, and one without
            // attributes gives W10,E0.
            Assert.Equal(new[]
            {
                "OPNF;", "PRNT,:Tavolo 5. grazie.,H0;", "PRNT,:Doppia,H1;", "BARC,T1,:4006381333931,H0;", "BARC,T1,:0012345678905,H0;", "BARC,T2,:96385074,H0;", "BARC,T3,:12345,H0;", "CLNF;",
                "OPNF;", "QRCO,:https://example.invalid/r,W8,E2;", "QRCO,:x,W10,E0;", "CLNF;"
            }, Device.Received);
            // The device records a single printout here, and the text given as Doppia appears in
            // it in capitals.
            Assert.Contains("DOPPIA", Device.Printouts.Single());
        }

        [Fact]
        public void Drawer_And_CustomerDisplay()
        {
            Ecr.Start();
            Ecr.OpenDrawer(null, new ViewManager());
            Ecr.CustomerDisplayText(new CustomerDisplayTextTask { TopLeft = "Pizza", BottomLeft = "Totale 12.50" });
            Assert.Equal((1, "Pizza", "Totale 12.50"), (Device.DrawerOpenings, Device.Display[0], Device.Display[1]));

            // Empty texts are not skipped. Together with the idle call they add only the two DISP
            // commands below, with each empty line sent as a single space.
            Ecr.CustomerDisplayText(new CustomerDisplayTextTask { TopLeft = "", BottomLeft = "" });
            Ecr.CustomerDisplayIdle(TimeSpan.Zero);
            Assert.Equal(new[] { "OPEN,N1;", "DISP,N1,C2,:Pizza;", "DISP,N2,C2,:Totale 12.50;", "DISP,N1,C2,: ;", "DISP,N2,C2,: ;" }, Device.Received);
        }

        [Fact]
        public void StatusDataQueryInfoAndDriverParameters()
        {
            Ecr.Start();
            Assert.NotNull(Ecr.GetCashRegisterStatus(new GetCashRegisterStatusTask()));
            // DocumentNumber is still null right after Start.
            Assert.Equal(("99MEX000001", null), (Ecr.GetCashRegisterData().SerialNumber, Ecr.GetCashRegisterData().DocumentNumber));
            // The order of the supported commands is part of the check: Z first, then X.
            Assert.Equal(new[] { "PrintZReportOnCashRegister", "PrintXReportOnCashRegister" }, Ecr.GetQueryInfo().SupportedCommands.Select(c => c.Name));
            var parameters = Ecr.GetCashRegisterDriverParameters();
            Assert.Equal((40, 40, 40, true, true), (parameters.Font0Width, parameters.Font1Width, parameters.Font2Width, parameters.CanPrintQRCode, parameters.CanPrintBarcode));
        }

        [Fact]
        public void OpenSession_PayIn_PayOut_AreTheHostsOwn_AndSendNothing()
        {
            Ecr.Start();
            // DoOpenSession, DoPayIn and DoPayOut are reached through the concrete TelsavelEcr
            // type.
            var ecr = (TelsavelEcr)Ecr;
            Assert.Equal("99MEX000001", ecr.DoOpenSession(new OpenSessionTask(), null, new ViewManager()).SerialNumber);
            Assert.Equal("99MEX000001", ecr.DoPayIn(new PayInTask { Sum = 50 }, null, new ViewManager()).SerialNumber);
            Assert.Equal("99MEX000001", ecr.DoPayOut(new PayOutTask { Sum = 20 }, null, new ViewManager()).SerialNumber);
            // None of the three calls sends a command to the device; each only returns a result
            // carrying the serial number.
            Assert.Empty(Device.Received);
        }

        [Fact]
        public void RefusedCommand_GivesDeviceExceptionWithDevicesCodeAndMessage()
        {
            Ecr.Start();
            // A cheque with sum 10, one sale and a card payment of 4; after it the device refuses
            // the Z report below.
            var task = new ChequeTask { OrderId = Guid.NewGuid(), ResultSum = 10, CardPayments = { new ChequePayment { PaymentRegisterId = "CARD", Sum = 4 } } };
            task.Sales.Add(new ChequeSale { Code = "1", Name = "Pizza", Price = 10, Amount = 1, Sum = 10, TaxId = "1" });
            Ecr.DoCheque(task, new ViewManager(), null);

            var e = Assert.Throws<DeviceException>(() => Ecr.DirectIo(new DirectIoTask { Command = new SupportedCommand("PrintZReportOnCashRegister", "") }, null));
            // The device's refusal reaches the caller as a DeviceException whose InternalErrorCode
            // and Message are the device's own code 4 and text.
            Assert.Equal((4L, "DOCUMENTO GIA APERTO"), (e.InternalErrorCode, e.Message));
        }

        [Fact]
        public void NoAnswerBeforeTimeout_GivesTimeoutError()
        {
            // The timeout is lowered to 1 before Start, which takes effect because the register
            // shares the fixture's settings object.
            Setting<Api.Data.Device.Settings.DeviceNumberSetting>("CommandTimeout").Value = 1;
            Ecr.Start();
            // With the device disposed no answer comes, so the next command waits out the timeout
            // and fails with code -1.
            Device.Dispose();

            var e = Assert.Throws<DeviceException>(() => Ecr.OpenDrawer(null, new ViewManager()));
            Assert.Equal((-1L, "La stampante fiscale non ha risposto in tempo"), (e.InternalErrorCode, e.Message));
        }

        [Fact]
        public void MissingRegistrySetting_GivesConnectionSettingsError()
        {
            // Deleting the whole key the fixture wrote makes Start fail with code -3, and the
            // register ends up Stopped rather than Starting.
            Registry.CurrentUser.DeleteSubKeyTree(RegistryKey);

            var e = Assert.Throws<DeviceException>(() => Ecr.Start());
            Assert.Equal((-3L, "Impostazioni di connessione alla stampante fiscale mancanti"), (e.InternalErrorCode, e.Message));
            Assert.Equal(State.Stopped, Ecr.GetDeviceInfo().State);
        }
    }
}
