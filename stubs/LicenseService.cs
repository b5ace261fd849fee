// Stand-in for the licence web service (WCF, DCRMPluginLicenseIService) that GetLicenseKey and AddLicense call.
// It records and prints what it is asked. It stands in for a licence server, so it always refuses:
// it never answers a licence key, encrypted data or an expiry date.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using LicenseCustomerPortal;

namespace Stubs
{
    public class LicenseService : DCRMPluginLicenseIService
    {
        public static readonly List<string[]> Requests = new List<string[]>();

        public string GetLicenseKey(string firstname, string lastname, string email, string domain, string sku, string licencetype, string crmzoneid)
        {
            Record(firstname, lastname, email, domain, sku, licencetype, crmzoneid);
            return Refuse(new GetTrialPluginResponse
            {
                SKU = sku,
                Domain = domain,
                Message = "This licence server stand-in issues no " + licencetype + " licence for " + sku + " on " + domain + "."
            });
        }

        public string AddPluginLicenseKey(string encryptedData, string templicensekey, string crmzoneid)
        {
            Record(encryptedData, templicensekey, crmzoneid);
            return Refuse(new GetTrialPluginResponse { Message = "This licence server stand-in accepts no licence key: " + templicensekey + " is refused." });
        }

        public Task<string> GetLicenseKeyAsync(string firstname, string lastname, string email, string domain, string sku, string licencetype, string crmzoneid)
        {
            return Task.FromResult(GetLicenseKey(firstname, lastname, email, domain, sku, licencetype, crmzoneid));
        }

        public Task<string> AddPluginLicenseKeyAsync(string encryptedData, string templicensekey, string crmzoneid)
        {
            return Task.FromResult(AddPluginLicenseKey(encryptedData, templicensekey, crmzoneid));
        }

        private static void Record(params string[] request)
        {
            lock (Requests)
                Requests.Add(request);
            Console.WriteLine("licence service asked: " + string.Join(" | ", request));
        }

        private static string Refuse(GetTrialPluginResponse response)
        {
            response.IsSuccess = false;
            var stream = new MemoryStream();
            new DataContractJsonSerializer(typeof(GetTrialPluginResponse)).WriteObject(stream, response);
            return Encoding.UTF8.GetString(stream.ToArray());
        }
    }
}
