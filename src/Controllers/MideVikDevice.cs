using MideVik.Helpers;
using MideVik.Interfaces;
using MideVik.Models;
using MideVik.Services;
using MideVik.Utils;

namespace MideVik.Controllers
{
    /// <summary>
    /// Whether the device runs its application or its bootloader.
    /// </summary>
    public enum ApplicationModes
    {
        APPLICATION_MODE_NORMAL,
        APPLICATION_MODE_BOOTLOADER
    }

    /// <summary>
    /// The manifold (or remote) the app is connected to: what it reported last, and the reads and
    /// writes that keep it current.
    /// </summary>
    public class MideVikDevice : BaseController
    {
        /// <summary>
        /// Lowest set point the app asks for, in psi.
        /// </summary>
        public const double PressureMinPsi = 5;

        /// <summary>
        /// Query index whose reply is [tank enabled, maximum pressure high byte, low byte].
        /// </summary>
        public const byte SettingsIndex = 1;

        readonly IBleService appBleService;

        public MideVikDevice()
        {
            appBleService = ServiceHelper.GetService<IBleService>();
            SetPoint = new PressureModel(this);
            PresetOne = new MideVikPresetController(this, BleManager.PresetAndUsageDataUuid, MideVikPresetController.PresetOneIndex, "preset_active", "preset_inactive");
            PresetTwo = new MideVikPresetController(this, BleManager.PresetAndUsageDataUuid, MideVikPresetController.PresetTwoIndex, "preset_active", "preset_inactive");
            PresetThree = new MideVikPresetController(this, BleManager.PresetAndUsageDataUuid, MideVikPresetController.PresetThreeIndex, "preset_active", "preset_inactive");
        }

        string bleAddress;
        public string BleAddress
        {
            get => bleAddress;
            set { bleAddress = value; OnPropertyChanged(); }
        }

        string bleName;
        public string BleName
        {
            get => bleName;
            set { bleName = value; OnPropertyChanged(); }
        }

        public bool IsRemote { get; set; }

        string firmwareVersion = "";
        public string FirmwareVersion
        {
            get => firmwareVersion;
            set { firmwareVersion = value; OnPropertyChanged(); }
        }

        string bootloaderVersion = "";
        public string BootloaderVersion
        {
            get => bootloaderVersion;
            set { bootloaderVersion = value; OnPropertyChanged(); }
        }

        public PressureModel SetPoint { get; }
        public MideVikPresetController PresetOne { get; }
        public MideVikPresetController PresetTwo { get; }
        public MideVikPresetController PresetThree { get; }

        public bool TankEnabled { get; set; }

        /// <summary>
        /// Highest set point the device takes, in psi, as it reported it.
        /// </summary>
        public double PressureMaxPsi { get; set; } = 150;

        public ApplicationModes CurrentApplicationMode { get; set; } = ApplicationModes.APPLICATION_MODE_NORMAL;

        public bool IsConnected() => appBleService.CommStatsModel().ConnectionState == ConnectionStateEnum.BLE_STATE_CONNECTED;

        /// <summary>
        /// True while a connection is being set up: bonding, connecting or discovering.
        /// </summary>
        public bool IsConnecting() => appBleService.CommStatsModel().IsConnected() && !IsConnected();

        public Task<BleConnectResponseEnum> Connect(string address, string name, CancellationTokenSource cancellationTokenSource)
        {
            return BleManager.sharedInstance.ConnectToDevice(address, name, cancellationTokenSource);
        }

        /// <summary>
        /// Drops the link and the reconnect target, so the scan does not connect again by itself.
        /// </summary>
        public Task<bool> Disconnect()
        {
            BleManager.sharedInstance.SetReconnectInfo(null, null);
            return appBleService.Disconnect(true, 0);
        }

        /// <summary>
        /// Reads what the device holds: its versions, and in normal mode its set point, settings
        /// and presets. Returns false when a read fails.
        /// </summary>
        public async Task<bool> UpdateDevice()
        {
            try
            {
                if (BleManager.sharedInstance.IsBootloader())
                {
                    CurrentApplicationMode = ApplicationModes.APPLICATION_MODE_BOOTLOADER;
                    return true;
                }
                CurrentApplicationMode = ApplicationModes.APPLICATION_MODE_NORMAL;

                // Versions: application major, minor, then bootloader major, minor.
                byte[] version = await BleManager.sharedInstance.ReadCharacteristic(BleManager.ManifoldDataServiceUuid, BleManager.FirmwareVersionUuid);
                if (version == null || version.Length < 4)
                    return false;
                FirmwareVersion = $"{version[0]}.{version[1]}";
                BootloaderVersion = $"{version[2]}.{version[3]}";

                if (IsRemote)
                    return true;

                byte[] setPoint = await BleManager.sharedInstance.ReadCharacteristic(BleManager.TargetPressureServiceUuid, BleManager.TargetPressureUuid);
                if (setPoint == null)
                    return false;
                SetPoint.ProcessManifoldPressure(setPoint, 0);

                byte[] settings = await BleManager.sharedInstance.PerformQuery(SettingsIndex);
                if (settings == null || settings.Length < 3)
                    return false;
                TankEnabled = settings[0] != 0;
                PressureMaxPsi = Util.ConvertManifoldFormatToPsi((ushort)(settings[1] << 8 | settings[2]));

                return await PresetOne.Update() && await PresetTwo.Update() && await PresetThree.Update();
            }
            catch (Exception ex)
            {
                Logger.Error("UpdateDevice", ex);
            }
            return false;
        }

        /// <summary>
        /// Writes a new set point, left then right in manifold format, and keeps it once the device
        /// took it.
        /// </summary>
        public async Task<bool> WriteSetPoint(PressureModel pressure)
        {
            ushort left = Util.ConvertPsiToManifoldFormat(pressure.LeftValue);
            ushort right = Util.ConvertPsiToManifoldFormat(pressure.RightValue);
            byte[] bytes = { (byte)(left >> 8), (byte)left, (byte)(right >> 8), (byte)right };
            if (!await appBleService.WriteCharacteristic(BleManager.TargetPressureServiceUuid, BleManager.TargetPressureUuid, bytes))
                return false;
            SetPoint.ProcessManifoldPressure(bytes, 0);
            return true;
        }
    }
}
