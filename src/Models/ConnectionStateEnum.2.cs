namespace MideVik.Models
{
    /// <summary>
    /// Steps of the connection sequence, from connecting through discovery and bonding to connected
    /// or failed.
    /// </summary>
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
