/*
 * Platform hook that requests Bluetooth, notification and QR permissions, each returning a bool
 * asynchronously.
 */
using System.Threading.Tasks;

namespace MideVik.Interfaces
{
    public interface IPermission
    {
        Task<bool> RequestBLEPermission();
        Task<bool> RequestNotificationPermission();
        Task<bool> RequestQRPermission();
    }
}
