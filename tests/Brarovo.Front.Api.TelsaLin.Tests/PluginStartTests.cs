/*
 * Starts the plug-in against a fresh host with an Italian terminal culture and checks its
 * constructor without a licence: it takes over the culture, logs a warning and subscribes to
 * nothing. Dispose then logs that it stopped.
 */
using System.Globalization;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api;
using Xunit;

namespace Brarovo.Front.Api.TelsaLin.Tests
{
    public class PluginStartTests : HostFixture
    {
        [Fact]
        public void Start_TakesHostCulture_IsRefusedByLicenceCheck_SubscribesNothing_AndStops()
        {
            // Set before the plug-in is created, because the constructor reads it.
            PluginContext.Operations.TerminalSettings.Culture = new CultureInfo("it-IT");

            var plugin = new TelsavelFiscalPlugin();

            Assert.Equal("it-IT", Thread.CurrentThread.CurrentUICulture.Name);
            Assert.Equal("it-IT", CultureInfo.DefaultThreadCurrentCulture.Name);
            // Without a licence, no notification has observers and no payment-screen button is
            // added.
            Assert.Contains(PluginContext.Log.Entries, e => e.StartsWith("WARN No licence for the cash register 'TELSAVEL'"));
            Assert.False(PluginContext.Notifications.ScreenChanged.HasObservers);
            Assert.False(PluginContext.Notifications.BeforeDoCheque.HasObservers);
            Assert.Empty(PluginContext.Operations.PaymentScreenButtons);

            plugin.Dispose();
            // The stop message must be the last log entry.
            Assert.Equal("INFO TelsavelFiscalPlugin stopped", PluginContext.Log.Entries.Last());
        }
    }
}
