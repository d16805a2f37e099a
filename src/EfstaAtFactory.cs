/*
 * Supplies the host with EFSTA [AT] cash registers: the host reads the code and description
 * through the interface and calls Create, which builds a register and keeps it in the static
 * Register property.
 */
using System;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.EfstaAt.CashRegister;
using Brarovo.Front.Api.EfstaAt.Helpers;

namespace Brarovo.Front.Api.EfstaAt
{
    internal sealed class EfstaAtFactory : ICashRegisterFactory
    {
        #region Constants

        internal const string CodeName = "EFSTA [AT]";

        #endregion
        #region Fields

        public DeviceSettings DefaultDeviceSettings { get; } = 
            SettingsHelpers.CreateDefault();

        /// <summary>
        /// Shared by all factory instances and overwritten by each Create call, so it holds only
        /// the most recently created register.
        /// </summary>
        internal static CashRegister.EfstaAtCashRegister Register { private set; get; }
        
        #endregion
        #region Properties

        internal string FactoryCode => CodeName;

        internal string Description => CodeName;

        #endregion
        #region Explicit Interface Properties

        string IDeviceFactory.FactoryCode => CodeName;

        string IDeviceFactory.Description => CodeName;

        #endregion
        #region Methods

        public ICashRegister Create(Guid deviceId, CashRegisterSettings settings)
        {
            // Null settings fail here, before anything is logged or Register is replaced.
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            Log.Info("EfstaAtFactory.Create");
            Register = new CashRegister.EfstaAtCashRegister(deviceId, settings);
            return Register;
        }

        #endregion
    }
}
