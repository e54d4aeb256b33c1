/*
 * Gives each test a clean static PluginContext and its own temporary folder, and on Dispose resets
 * the thread cultures and deletes that folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Brarovo.Front.Api;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Front.Api.TelsaLin.Tests
{
    /// <summary>A fresh host stand-in for each test, its data storage folder in a new temporary folder.</summary>
    public abstract class HostFixture : IDisposable
    {
        protected readonly string TempFolder = Path.Combine(Path.GetTempPath(), "telsavel-tests-" + Guid.NewGuid().ToString("N"));

        protected HostFixture()
        {
            // Clears host data left by the previous test before any plug-in code runs.
            PluginContext.Reset();
            Directory.CreateDirectory(TempFolder);
            PluginContext.Integration.DataStorageDirectoryPath = Path.Combine(TempFolder, "data");
        }

        public virtual void Dispose()
        {
            // The plug-in sets the thread and default cultures from the host, as PluginStartTests
            // checks, so they are reset here for the next test.
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = null;
            // Deletes the whole tree, including the data storage and device folders.
            Directory.Delete(TempFolder, true);
        }
    }
}
