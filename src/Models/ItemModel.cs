/*
 * Bindable list-item model that carries display text, BLE address and UUID strings, icon settings,
 * a numeric value and drag-and-drop flags. Each property stores its value as given and raises
 * PropertyChanged on every set, even when the value is unchanged. The notification names are
 * string literals, so renaming a property means updating its literal, or bound views stop
 * refreshing. GroupedItemModel collects these items under one heading for grouped lists.
 */
namespace MideVik.Models
{
    public class ItemModel : BaseModel
    {
        public ItemModel()
        {
        }

        private string detail;
        public string Detail
        {
            get => detail;
            set
            {
                detail = value;
                OnPropertyChanged("Detail");
            }
        }

        private string address;
        public string Address
        {
            get => address;
            set
            {
                address = value;
                OnPropertyChanged("Address");
            }
        }

        /// <summary>
        /// Uuid, CharUuid and ServiceUuid are independent strings with no format check. Setting one
        /// never changes the others.
        /// </summary>
        private string uuid;
        public string Uuid
        {
            get => uuid;
            set
            {
                uuid = value;
                OnPropertyChanged("Uuid");
            }
        }

        private string charUuid;
        public string CharUuid
        {
            get => charUuid;
            set
            {
                charUuid = value;
                OnPropertyChanged("CharUuid");
            }
        }

        private string serviceUuid;
        public string ServiceUuid
        {
            get => serviceUuid;
            set
            {
                serviceUuid = value;
                OnPropertyChanged("ServiceUuid");
            }
        }

        private bool canEdit;
        public bool CanEdit
        {
            get => canEdit;
            set
            {
                canEdit = value;
                OnPropertyChanged("CanEdit");
            }
        }

        private bool isExpanded;
        public bool IsExpanded
        {
            get => isExpanded;
            set
            {
                isExpanded = value;
                OnPropertyChanged("IsExpanded");
            }
        }

        /// <summary>
        /// IconText, ImageSource, IconColor and IconVisible are separate values. Nothing here keeps
        /// them consistent, for example by hiding the icon when no image is set.
        /// </summary>
        private string iconText;
        public string IconText
        {
            get => iconText;
            set
            {
                iconText = value;
                OnPropertyChanged("IconText");
            }
        }

        private string imageSource;
        public string ImageSource
        {
            get => imageSource;
            set
            {
                imageSource = value;
                OnPropertyChanged("ImageSource");
            }
        }

        private Color iconColor;
        public Color IconColor
        {
            get => iconColor;
            set
            {
                iconColor = value;
                OnPropertyChanged("IconColor");
            }
        }

        private bool iconVisible;
        public bool IconVisible
        {
            get => iconVisible;
            set
            {
                iconVisible = value;
                OnPropertyChanged("IconVisible");
            }
        }

        private bool deleteVisible;
        public bool DeleteVisible
        {
            get => deleteVisible;
            set
            {
                deleteVisible = value;
                OnPropertyChanged("DeleteVisible");
            }
        }

        /// <summary>
        /// CharValue and CharValueUint have separate storage. Writing the 16-bit value leaves the
        /// 32-bit one unchanged, and the reverse also holds, so callers must set whichever one the
        /// view reads.
        /// </summary>
        private ushort charValue;
        public ushort CharValue
        {
            get => charValue;
            set
            {
                charValue = value;
                OnPropertyChanged("CharValue");
            }
        }

        private uint charValueUint;
        public uint CharValueUint
        {
            get => charValueUint;
            set
            {
                charValueUint = value;
                OnPropertyChanged("CharValueUint");
            }
        }

        /// <summary>
        /// Together with IsBeingDraggedOver, these flags describe a drag in progress. Only the code
        /// that sets them clears them again.
        /// </summary>
        private bool isBeingDragged;
        public bool IsBeingDragged
        {
            get => isBeingDragged;
            set
            {
                isBeingDragged = value;
                OnPropertyChanged("IsBeingDragged");
            }
        }

        private bool isBeingDraggedOver;
        public bool IsBeingDraggedOver
        {
            get => isBeingDraggedOver;
            set
            {
                isBeingDraggedOver = value;
                OnPropertyChanged("IsBeingDraggedOver");
            }
        }
    }

    /// <summary>
    /// An observable collection of items that raises CollectionChanged when items are added,
    /// removed or moved, so a grouped list view updates as its members change.
    /// </summary>
    public class GroupedItemModel : System.Collections.ObjectModel.ObservableCollection<ItemModel>
    {
        /// <summary>
        /// A plain auto-property that raises no PropertyChanged, so set the heading before the
        /// group is shown.
        /// </summary>
        public string Heading { get; set; }
    }
}
