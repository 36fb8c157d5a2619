/*
 * Holds a default gateway address and enums naming a transfer's direction and status.
 */
namespace QuickSupportV3
{
    internal static class BuildConfig
    {
        public const string DefaultGatewayUrl = "https://support-gateway.example";
    }

    public enum TransferDirection
    {
        Upload,
        Download
    }

    /// <summary>
    /// Implicit values start at zero, so an unset TransferStatus reads as Queued.
    /// </summary>
    public enum TransferStatus
    {
        Queued,
        Running,
        Reconnecting,
        Paused,
        Completed,
        Failed
    }
}
