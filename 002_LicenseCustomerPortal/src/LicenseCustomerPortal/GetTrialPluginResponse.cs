/*
 * Plain settable property bag with no logic, pairing license details with success and status flags
 * and a message.
 */
namespace LicenseCustomerPortal
{
    public class GetTrialPluginResponse
    {
        public string LicenseKey { get; set; }
        public string EncryptedData { get; set; }
        public string SKU { get; set; }
        public string Domain { get; set; }
        public bool IsSuccess { get; set; }
        public bool IsTrial { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Expiry is held as plain text, so no date format is checked here.
        /// </summary>
        public string ExpiryDate { get; set; }
        public string LicenseStatus { get; set; }
        public string Message { get; set; }
    }
}
