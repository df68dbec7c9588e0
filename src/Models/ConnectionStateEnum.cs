/*
 * Connection stages, numbered 0 to 9 in declaration order. BLE_STATE_DISCONNECTED is 0, so an
 * unset field of this type reads as disconnected.
 */
namespace MideVik.Models
{
    public enum ConnectionStateEnum
    {
        BLE_STATE_DISCONNECTED,
        BLE_STATE_CONNECTING,
        BLE_STATE_DISCOVERING_SERVICES,
        BLE_STATE_DISCOVERING_SERVICES_DONE,
        BLE_STATE_DISCOVERING_CHARS,
        BLE_STATE_DISCOVERING_CHARS_DONE,
        BLE_STATE_BONDING,
        BLE_STATE_BONDED,
        BLE_STATE_CONNECTED,
        BLE_STATE_CONNECTION_FAILED
    }
}
