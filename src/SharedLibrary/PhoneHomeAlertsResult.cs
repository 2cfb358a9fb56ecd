namespace Torritix.Services.PHome.SharedLibrary
{
    /// <summary>
    /// An alert sent home by a device.
    /// </summary>
    public class PhoneHomeAlertsResult
    {
        /// <summary>
        /// Service tag of the device the alert comes from.
        /// </summary>
        public string ServiceTag { get; set; }
    }
}
