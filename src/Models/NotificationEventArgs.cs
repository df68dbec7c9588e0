/*
 * Event data that carries a notification title and message string.
 */
using System;

namespace MideVik.Models
{
    public class NotificationEventArgs : EventArgs
    {
        public string Title { get; set; }
        public string Message { get; set; }
    }
}
