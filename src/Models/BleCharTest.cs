/*
 * Bindable holder for a UUID string and two value strings, SetValue and DeviceValue. Each is
 * stored as given and announced on set.
 */
namespace MideVik.Models
{
    public class BleCharTest : BaseModel
    {
        public BleCharTest() { }

        private string uuid;
        public string Uuid
        {
            get => uuid;
            set
            {
                uuid = value;
                // These literal names must match the property names exactly, or bound views will
                // not refresh.
                OnPropertyChanged("Uuid");
            }
        }

        private string setValue;
        public string SetValue
        {
            get => setValue;
            set
            {
                setValue = value;
                OnPropertyChanged("SetValue");
            }
        }

        private string deviceValue;
        public string DeviceValue
        {
            get => deviceValue;
            set
            {
                deviceValue = value;
                OnPropertyChanged("DeviceValue");
            }
        }
    }
}
