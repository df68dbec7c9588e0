/*
 * Manages one preset slot on a device, chosen by PresetIndex 18, 19 or 20, and exposes its left
 * and right pressures, name and image for binding. Update queries the slot in normal mode and
 * loads its saved name from AppPreferences. SetFromDisplayValue converts the entered strings to
 * psi and passes them to SetFromPressureModel, which packs a five-byte message for SetValue.
 * SetValue writes that message over BLE, or keeps it only in memory while disconnected. Setters
 * raise change notices for the properties that depend on them.
 */
using System;
using System.Threading.Tasks;
using MideVik.Helpers;
using MideVik.Interfaces;
using MideVik.Models;
using MideVik.Services;
using MideVik.Utils;

namespace MideVik.Controllers
{
    public class MideVikPresetController : BaseController
    {
        /// <summary>
        /// These constants serve as the query key, as the first byte of messages built by
        /// SetFromPressureModel, and as the key that picks which AppPreferences name belongs to the
        /// slot.
        /// </summary>
        public const byte PresetOneIndex = 18;
        public const byte PresetTwoIndex = 19;
        public const byte PresetThreeIndex = 20;

        /// <summary>
        /// Used only for the connected write in SetValue; reads in Update go through
        /// BleManager.sharedInstance instead.
        /// </summary>
        readonly IBleService appBleService;

        MideVikDevice BaseDevice { get; set; }

        public string ValueUuid { get; set; }
        public byte PresetIndex { get; set; }

        private string activeImage;
        public string ActiveImage
        {
            get => activeImage;
            set
            {
                activeImage = value;
                OnPropertyChanged(nameof(ActiveImage));
            }
        }

        private string inactiveImage;
        public string InactiveImage
        {
            get => inactiveImage;
            set
            {
                inactiveImage = value;
                OnPropertyChanged(nameof(InactiveImage));
            }
        }


        PressureModel pressure;
        public PressureModel Pressure
        {
            get => pressure;
            set
            {
                pressure = value;
                OnPropertyChanged(nameof(Pressure));
            }
        }

        /// <summary>
        /// This depends on IsActivePreset, which is why the IsActivePreset setter also raises a
        /// change for Image.
        /// </summary>
        public string Image => IsActivePreset ? ActiveImage : InactiveImage;


        bool isPreviewing;
        public bool IsPreviewing
        {
            get => isPreviewing;
            set
            {
                isPreviewing = value;
                OnPropertyChanged(nameof(IsPreviewing));
                // Name's getter depends on IsPreviewing, so bound labels must refresh whenever
                // this value flips.
                OnPropertyChanged(nameof(Name));
            }
        }

        bool isActivePreset;
        public bool IsActivePreset
        {
            get => isActivePreset;
            set
            {
                isActivePreset = value;
                OnPropertyChanged(nameof(IsActivePreset));
                OnPropertyChanged(nameof(Image));
            }
        }

        string name;
        public string Name
        {
            // Previewing takes priority over everything else; otherwise a null or empty stored
            // name shows the edit prompt, which is what a slot with no saved name displays.
            get => IsPreviewing ? "Tap again to apply" : string.IsNullOrEmpty(name) ? "Click gear to edit" : name;
            set
            {
                name = value;
                OnPropertyChanged(nameof(Name));
            }
        }


        public MideVikPresetController(MideVikDevice mideVikDevice, string valueUuid, byte presetIndex, string activeImage, string inactiveImage)
        {
            appBleService = ServiceHelper.GetService<IBleService>();

            BaseDevice = mideVikDevice;
            ValueUuid = valueUuid;
            PresetIndex = presetIndex;
            ActiveImage = activeImage;
            InactiveImage = inactiveImage;
            // The pressure model starts empty; its values arrive only after Update or a successful
            // SetValue.
            Pressure = new PressureModel(BaseDevice);
        }

        /// <summary>
        /// Zeroes only the in-memory values; nothing is sent to the device.
        /// </summary>
        public void Reset()
        {
            Pressure.LeftValue = 0d;
            Pressure.RightValue = 0d;
        }
        public async Task<bool> Update()
        {

            Logger.Debug("Update Preset");
            try
            {
                // Outside normal mode nothing is read, and the method still returns true.
                if (BaseDevice.CurrentApplicationMode == ApplicationModes.APPLICATION_MODE_NORMAL)
                {

                    byte[] val = await BleManager.sharedInstance.PerformQuery(PresetIndex);

                    // The query reply is parsed from offset 0, unlike the written message in
                    // SetValue, whose byte 0 is the preset index.
                    Pressure.ProcessManifoldPressure(val, 0);

                    // An index other than the three constants leaves Name unchanged.
                    if (PresetIndex == PresetOneIndex)
                    {
                        Name = AppPreferences.PresetOneName;
                    }
                    else if (PresetIndex == PresetTwoIndex)
                    {
                        Name = AppPreferences.PresetTwoName;
                    }
                    else if (PresetIndex == PresetThreeIndex)
                    {
                        Name = AppPreferences.PresetThreeName;
                    }



                }
            }
            catch (Exception ex)
            {
                Logger.Event("Update ps ex:" + ex);
                // Failures are logged rather than rethrown, so callers only see false.
                return false;
            }

            return true;
        }




        public async Task<bool> SetFromDisplayValue(string leftDisplayValue, string rightDisplayValue, string newName)
        {
            try
            {
                PressureModel newPressure = new PressureModel(BaseDevice)
                {
                    LeftValue = Util.DisplayValueToPressurePsi(leftDisplayValue, AppPreferences.PressureUnits),
                    RightValue = Util.DisplayValueToPressurePsi(rightDisplayValue, AppPreferences.PressureUnits)
                };

                // The name is saved only after the pressure write succeeds, so a failed write
                // keeps the old name.
                if (await SetFromPressureModel(newPressure))
                {
                    return SetName(newName);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("SetFromDisplayValue ex: " + ex.ToString());
            }
            return false;
        }

        public async Task<bool> SetFromPressureModel(PressureModel newPressure)
        {
            Logger.Debug("SetFromPressureModel Function");

            try
            {
                // ConfirmMinMax runs on the caller's model, so the object passed in may change
                // even if the write later fails.
                newPressure.ConfirmMinMax();
                var leftIntPsiToMan = Util.ConvertPsiToManifoldFormat(newPressure.LeftValue);
                var rightIntPsiToMan = Util.ConvertPsiToManifoldFormat(newPressure.RightValue);
                // The layout is the index byte, then left and then right, each as high byte
                // followed by low byte. For example, a converted value of 300 (0x012C) becomes
                // 0x01, 0x2C, because the byte cast keeps only the low eight bits.
                byte[] presetBytes = new byte[] { PresetIndex, (byte)(leftIntPsiToMan >> 8), (byte)(leftIntPsiToMan), (byte)(rightIntPsiToMan >> 8), (byte)rightIntPsiToMan };
                return await SetValue(presetBytes);
            }
            catch (Exception ex)
            {
                Logger.Debug("SetFromDisplayValue ex: " + ex.ToString());
            }

            return false;
        }

        public async Task<bool> CheckMinMax()
        {
            // The values are captured before ConfirmMinMax so that any adjustment it makes can be
            // detected.
            var leftValue = Pressure.LeftValue;
            var rightValue = Pressure.RightValue;
            pressure.ConfirmMinMax();

            // Unchanged values mean there is nothing to write, so true is returned without any BLE
            // traffic.
            if (leftValue == pressure.LeftValue && rightValue == pressure.RightValue)
            {
                return true;
            }

            // Pressure already holds the adjusted values at this point, even if this write fails.
            return await SetFromPressureModel(pressure);

        }

        public async Task<bool> SetValue(byte[] presetBytes)
        {
            try
            {
                // This is checked before IsConnected, so a link that is still connecting is
                // refused rather than treated as disconnected.
                if (BaseDevice.IsConnecting())
                {
                    Logger.Event("Attempted update SetFromPressureModel while not connected");
                    return false;
                }
                else if (!BaseDevice.IsConnected())
                {
                    //save updated value
                    Pressure.ProcessManifoldPressure(presetBytes, 1);
                    // Edits made while disconnected count as success, even though the device has
                    // not received them.
                    return true;
                }
                else
                {
                    // The local model is updated only when the write reports success, and it is
                    // passed 1 because byte 0 of presetBytes is the preset index.
                    var success = await appBleService.WriteCharacteristic(BleManager.ManifoldDataServiceUuid, ValueUuid, presetBytes);
                    if (success)
                    {
                        Pressure.ProcessManifoldPressure(presetBytes, 1);
                    }

                    return success;
                }
            }
            catch (Exception ex)
            {
                Logger.Event("SetValue ex: " + ex);
            }

            return false;
        }

        public bool SetName(string name)
        {
            try
            {
                // The name goes through Util.CleanString with 20, and that result is both saved
                // and displayed.
                string editName = Util.CleanString(name, 20);

                // An index outside the three constants is not persisted, but Name is still set.
                switch (PresetIndex)
                {
                    case PresetOneIndex:
                        AppPreferences.PresetOneName = editName;
                        break;
                    case PresetTwoIndex:
                        AppPreferences.PresetTwoName = editName;
                        break;
                    case PresetThreeIndex:
                        AppPreferences.PresetThreeName = editName;
                        break;
                }

                Name = editName;
                return true;


            }
            catch (Exception ex)
            {
                Logger.Event("SetName ex: " + ex);
            }

            return false;
        }


    }
}
