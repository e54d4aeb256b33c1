/*
 * Wraps a CashRegisterSettings object and exposes its values as typed properties. Payment types,
 * tax items, the OFD protocol version and Font0Width come straight from dedicated members of the
 * wrapped object. The port, activation code, timeout, serial number and zero-price flag are looked
 * up by name in its generic Settings list through GetSetting. A static constructor builds default
 * setting objects whose names match those lookups.
 */
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.TelsaLin.Resources;

namespace Brarovo.Front.Api.TelsaLin
{
    public sealed class TelsavelSettings
    {
        /// <summary>
        /// Stores the object as given, and every property reads it again on each access.
        /// </summary>
        public TelsavelSettings(CashRegisterSettings cashRegisterSettings)
        {
            this.cashRegisterSettings = cashRegisterSettings;
        }

        public CashRegisterSettings CashRegisterSettings
        {
            get { return cashRegisterSettings; }
        }

        public List<FiscalRegisterPaymentType> FiscalRegisterPaymentItems
        {
            get { return cashRegisterSettings.FiscalRegisterPaymentTypes; }
        }

        public List<FiscalRegisterTaxItem> FiscalRegisterTaxItems
        {
            get { return cashRegisterSettings.FiscalRegisterTaxItems; }
        }

        public DeviceCustomEnumSetting OfdProtocolVersion
        {
            get { return cashRegisterSettings.OfdProtocolVersion; }
        }

        public DeviceNumberSetting Font0Width
        {
            get { return cashRegisterSettings.Font0Width; }
        }

        /// <summary>
        /// The name strings in these lookup properties must match the Name values used in the
        /// static defaults, or the lookup finds nothing.
        /// </summary>
        public DeviceNumberSetting ComPortNumber
        {
            get { return GetSetting<DeviceNumberSetting>("ComPortNumber"); }
        }

        public DeviceStringSetting ActivationCode
        {
            get { return GetSetting<DeviceStringSetting>("ActivationCode"); }
        }

        public DeviceNumberSetting CommandTimeout
        {
            get { return GetSetting<DeviceNumberSetting>("CommandTimeout"); }
        }

        public DeviceStringSetting SerialNumber
        {
            get { return GetSetting<DeviceStringSetting>("SerialNumber"); }
        }

        public DeviceBooleanSetting PrintZeroPricePositions
        {
            get { return GetSetting<DeviceBooleanSetting>("PrintZeroPricePositions"); }
        }

        /// <summary>
        /// Takes the first setting whose Name matches exactly. When none matches, FirstOrDefault
        /// yields null and the cast passes null through. A match of a different setting type makes
        /// the cast throw InvalidCastException.
        /// </summary>
        private T GetSetting<T>(string name) where T : DeviceSetting
        {
            return (T) cashRegisterSettings.Settings.FirstOrDefault(setting => setting.Name == name);
        }

        /// <summary>
        /// The constants give the port range 1–999 and a timeout of 6, and they are shared by the
        /// default objects below.
        /// </summary>
        static TelsavelSettings()
        {
            const int minPort = 1;
            const int maxPort = 999;
            const int defaultCommandTimeoutSeconds = 6;

            // Starts at the lowest allowed port, so the default of 1 sits inside the 1–999 bounds.
            DefaultComPortNumber = new DeviceNumberSetting
            {
                Name = "ComPortNumber",
                Value = minPort,
                Label = TelsavelResources.SettingDevicePortNumber,
                MaxValue = maxPort,
                MinValue = minPort,
                SettingKind = DeviceNumberSettingKind.Any
            };
            
            DefaultActivationCode = new DeviceStringSetting
            {
                Name = "ActivationCode",
                Value = "",
                Label = TelsavelResources.SettingActivationCode
            };

            // Unlike the port default, no MinValue or MaxValue is set here, so only the starting
            // value of 6 is fixed.
            DefaultCommandTimeout = new DeviceNumberSetting
            {
                Name = "CommandTimeout",
                SettingKind = DeviceNumberSettingKind.Any,
                Value = defaultCommandTimeoutSeconds,
                Label = TelsavelResources.SettingCommandTimeout
            };
            
            DefaultSerialNumber = new DeviceStringSetting
            {
                Name = "SerialNumber",
                Value = "",
                Label = TelsavelResources.SettingSerialNumber
            };

            // Defaults to true, so zero-price positions are printed unless the setting is changed.
            DefaultPrintZeroPricePositions = new DeviceBooleanSetting
            {
                Name = "PrintZeroPricePositions",
                Value = true,
                Label = TelsavelResources.PrintZeroPricePositions
            };
        }

        private static readonly DeviceNumberSetting DefaultComPortNumber;
        private static readonly DeviceStringSetting DefaultActivationCode;
        private static readonly DeviceNumberSetting DefaultCommandTimeout;
        private static readonly DeviceStringSetting DefaultSerialNumber;
        private static readonly DeviceBooleanSetting DefaultPrintZeroPricePositions;

        private readonly CashRegisterSettings cashRegisterSettings;
    }
}
