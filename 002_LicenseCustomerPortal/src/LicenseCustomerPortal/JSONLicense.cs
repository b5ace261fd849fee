/*
 * Plain settable license fields with no logic, matching six GetTrialPluginResponse properties by
 * name and type.
 */
namespace LicenseCustomerPortal
{
    public class JSONLicense
    {
        public string LicenseKey { get; set; }
        public string SKU { get; set; }
        public string Domain { get; set; }
        public bool IsTrial { get; set; }
        public bool IsActive { get; set; }
        public string ExpiryDate { get; set; }
    }
}
