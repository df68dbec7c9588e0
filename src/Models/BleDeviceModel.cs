/*
 * Bindable description of one BLE device. Only Status and BleName raise PropertyChanged. The
 * addresses, Rssi, LastUpdate, ServiceData and both flags are plain properties, so a bound view is
 * not told when they change.
 */
using Microsoft.Maui.Graphics;
using static MideVik.Utils.Enums;

namespace MideVik.Models
{
    public class BleDeviceModel : BaseModel
    {
        public string BleAddress { get; set; }
        public string MacAddress { get; set; }
        public int Rssi { get; set; }

        private string status;
        public string Status
        {
            get => status;
            set
            {
                status = value;
                OnPropertyChanged("Status");
            }
        }

        /// <summary>
        /// BleName is kept apart from the inherited Name, so setting one leaves the other
        /// unchanged.
        /// </summary>
        private string bleName;
        public string BleName
        {
            get => bleName;
            set
            {
                bleName = value;
                OnPropertyChanged("BleName");
            }
        }

        public DateTime LastUpdate { get; set; }

        /// <summary>
        /// Specifies if packet was manufacturer or service
        /// </summary>
        public bool IsAdvertising { get; set; }

        /// <summary>
        /// Device data as sent by device
        /// </summary>
        public byte[] ServiceData { get; set; }

        public bool IsRemote { get; set; }
    }
}
