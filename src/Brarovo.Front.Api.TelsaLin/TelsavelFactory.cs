/*
 * Supplies the cash register factory that the plugin registers with the host. It exposes a fixed
 * code and description and a default settings object built once in the constructor. It also
 * creates a device for a given id and settings.
 */
using System;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Devices;

namespace Brarovo.Front.Api.TelsaLin
{
    internal class TelsavelFactory : ICashRegisterFactory
    {
        public TelsavelFactory()
        {
            DefaultDeviceSettings = InitDefaultDeviceSettings();
        }

        public string FactoryCode => "{4DD28717-F684-4575-8820-5BC08F12A1F0}";

        public string Description => "TELSAVEL";

        public DeviceSettings DefaultDeviceSettings { get; }

        private DeviceSettings InitDefaultDeviceSettings()
        {
            const int DefaultSymbolsWidth = 40;
            const int MaxSymbolsWidth = 100;
            const int MinSymbolsWidth = 10;

            return new CashRegisterSettings
            {
                FactoryCode = FactoryCode,
                Description = Description,
                Settings = typeof (TelsavelSettings).GetFields(BindingFlags.Static | BindingFlags.NonPublic).Select(info => (DeviceSetting) info.GetValue(null)).ToList(),
                Font0Width = new DeviceNumberSetting { Name = nameof(CashRegisterSettings.Font0Width), Value = DefaultSymbolsWidth, Label = Resources.TelsavelResources.SymbolsCountInReceiptLine, MaxValue = MaxSymbolsWidth, MinValue = MinSymbolsWidth, SettingKind = DeviceNumberSettingKind.Int32 },
                FiscalRegisterPaymentTypes = TelsavelEcr.FiscalRegisterPaymentTypes,
                FiscalRegisterTaxItems = TelsavelEcr.Taxes
            };
        }

        public ICashRegister Create(Guid deviceId, CashRegisterSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            return new TelsavelEcr(deviceId, settings);
        }
    }
}
