/*
 * Base class for the app's bindable models, holding shared record fields and change notification.
 * Name, Description, ServerID and SendToServer raise PropertyChanged on every set, even when the
 * new value equals the old one. ID and the three timestamps are plain auto-properties, so a bound
 * view is not told when they change.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MideVik.Models
{
    public class BaseModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Database table key
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// Created date
        /// </summary>
        public DateTime Created { get; set; }

        /// <summary>
        /// Updated date
        /// </summary>
        public DateTime Updated { get; set; }

        /// <summary>
        /// Date when this record was imported
        /// </summary>
        public DateTime Imported { get; set; }

        private string name;
        public string Name
        {
            get => name;
            set
            {
                name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        private string description;
        public string Description
        {
            get => description;
            set
            {
                description = value;
                OnPropertyChanged(nameof(Description));
            }
        }

        private string serverID;
        public string ServerID
        {
            get => serverID;
            set
            {
                serverID = value;
                OnPropertyChanged(nameof(ServerID));
            }
        }

        /// <summary>
        /// Whether this record needs to be synced to server
        /// </summary>
        private bool sendToServer;
        public bool SendToServer
        {
            get => sendToServer;
            set
            {
                sendToServer = value;
                OnPropertyChanged(nameof(SendToServer));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// When propertyName is omitted, CallerMemberName fills it with the calling member's name.
        /// The setters above pass nameof instead, which still matches the property after a rename.
        /// The null-conditional call skips raising the event when nothing has subscribed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
