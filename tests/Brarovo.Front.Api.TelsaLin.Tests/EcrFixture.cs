/*
 * Builds, for each test, a cash register through TelsavelFactory together with an EcrStandIn
 * device running in a folder under TempFolder. It also registers that register in the host data so
 * handlers can find it. The constructor order matters: the registry value naming the device folder
 * is written and the device started before the register is created. The settings are changed on
 * the factory's default object before Create receives it. Derived tests adjust that same settings
 * object through Setting<T> and add host payment types with PaymentType, which go into the shared
 * Mappings list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Devices;
using Microsoft.Win32;
using Telsavel.EcrStandIn;

namespace Brarovo.Front.Api.TelsaLin.Tests
{
    /// <summary>
    /// A cash register made by TelsavelFactory as the host makes it, against the device stand-in started
    /// in its own folder, which the registry value that FileConnection reads points at.
    /// </summary>
    public abstract class EcrFixture : HostFixture
    {
        /// <summary>
        /// Registry key under the current user whose TELSAVELWpos1 value holds the device's working
        /// folder.
        /// </summary>
        protected const string RegistryKey = @"Software\TELSAVEL Engineering\TELSAVELWpos1";
        protected readonly Guid DeviceId = Guid.NewGuid();
        protected readonly string DeviceFolder;
        protected readonly EcrStandIn Device;
        protected readonly CashRegisterSettings Settings;
        protected readonly ICashRegister Ecr;
        /// <summary>
        /// This same list object is handed to the host's CashRegisterInfo, so mappings added later
        /// by PaymentType show up there without registering again.
        /// </summary>
        protected readonly List<IPaymentTypeToFiscalRegisterPaymentTypeId> Mappings = new List<IPaymentTypeToFiscalRegisterPaymentTypeId>();

        protected EcrFixture()
        {
            DeviceFolder = Path.Combine(TempFolder, "ecr");
            Directory.CreateDirectory(DeviceFolder);
            SetWorkingFolder(DeviceFolder);
            // Port number 1 here and in the ComPortNumber setting below are the same value.
            Device = new EcrStandIn(DeviceFolder, 1);
            Device.Start();

            ICashRegisterFactory factory = new TelsavelFactory();
            // The cast assumes the factory's defaults are a CashRegisterSettings, and this object
            // is the one the register keeps.
            Settings = (CashRegisterSettings)factory.DefaultDeviceSettings;
            Setting<DeviceNumberSetting>("ComPortNumber").Value = 1;
            // A timeout of 2 for all tests; the timeout test lowers it to 1.
            Setting<DeviceNumberSetting>("CommandTimeout").Value = 2;
            Setting<DeviceStringSetting>("SerialNumber").Value = "";
            Setting<DeviceBooleanSetting>("PrintZeroPricePositions").Value = true;
            Ecr = factory.Create(DeviceId, Settings);
            PluginContext.Operations.CashRegisters.Add(new CashRegisterInfo { Id = DeviceId, PaymentTypeToFiscalRegisterPaymentTypeIds = Mappings });
        }

        /// <summary>A payment type of the host, mapped to a register of the ECR.</summary>
        protected PaymentType PaymentType(string name, string fiscalRegisterPaymentTypeId)
        {
            var type = new PaymentType { Name = name };
            PluginContext.Operations.PaymentTypes.Add(type);
            Mappings.Add(new PaymentTypeToFiscalRegisterPaymentTypeId { PaymentType = type, FiscalRegisterPaymentTypeId = fiscalRegisterPaymentTypeId });
            return type;
        }

        /// <summary>
        /// Single throws when no setting, or more than one, has that name, and the cast throws when
        /// the setting's type is not T.
        /// </summary>
        protected T Setting<T>(string name) where T : DeviceSetting => (T)Settings.Settings.Single(s => s.Name == name);

        protected static void SetWorkingFolder(string folder)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryKey))
            {
                key.SetValue("TELSAVELWpos1", folder);
            }
        }

        public override void Dispose()
        {
            // The register and device are stopped before base.Dispose deletes TempFolder, which
            // holds DeviceFolder.
            Ecr.Stop();
            Device.Dispose();
            base.Dispose();
        }
    }
}
