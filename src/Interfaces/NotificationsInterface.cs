/*
 * Platform notification contract that initializes, sends and receives title-and-message
 * notifications, raises NotificationReceived, and reports the permission state.
 */
using System;
namespace MideVik.Interfaces
{
    public interface NotificationsInterface
    {
        event EventHandler NotificationReceived;

        void Initialize();

        void SendNotification(string title, string message);

        void ReceiveNotification(string title, string message);

        public void HasPermission(bool permission);
    }
}
