using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using LicenseCustomerPortal;
using Microsoft.Xrm.Sdk;
using Stubs;
using Xunit;

namespace Plugins.Tests
{
    public class LicenseTests
    {
        /// <summary>
        /// xUnit builds a new LicenseTests for each test, so every test starts from an empty
        /// CrmHost of its own.
        /// </summary>
        private readonly CrmHost host = new CrmHost();

        /// <summary>
        /// Gives the step's user the dd.MM.yyyy date format and time zone code 85. That zone's
        /// standardname is expected as the last argument of each licence request. Tests that skip
        /// this helper show how the plug-ins behave without user settings.
        /// </summary>
        private void AddUserSettings()
        {
            host.Organization.Create(new Entity("usersettings")
            {
                ["systemuserid"] = Step.UserId.ToString(), ["dateformatstring"] = "dd.MM.yyyy", ["localeid"] = "1033", ["timezonecode"] = "85"
            });
            host.Organization.Create(new Entity("timezonedefinition") { ["timezonecode"] = "85", ["standardname"] = "GMT Standard Time" });
        }

        /// <summary>
        /// The section "portal-sku" is expected back as the SKU, both in the request and at the end
        /// of the response.
        /// </summary>
        private Guid AddUserData(string email)
        {
            return host.Organization.Create(new Entity("new_briritiauserdata")
            {
                ["new_firstname"] = "Maria", ["new_lastname"] = "Lind", ["new_email"] = email,
                ["new_domain"] = "contoso.example", ["new_section"] = "portal-sku"
            });
        }

        // A new_briritiadatacall pointing at a new_briritiadata that holds the value.
        private Guid AddDataCall(string value, string tempData)
        {
            Guid data = host.Organization.Create(new Entity("new_briritiadata") { ["new_value"] = value, ["new_product"] = "portal-sku", ["new_tempdata"] = tempData });
            // The call record names its data record by the id as a string in new_datatableid, not
            // by an EntityReference.
            return host.Organization.Create(new Entity("new_briritiadatacall") { ["new_datatableid"] = data.ToString() });
        }

        private static string[] Request(string value)
        {
            // Record takes the same lock. Contains matches a request if any of its arguments
            // equals the value, so that value must be unique.
            lock (LicenseService.Requests)
                return LicenseService.Requests.Single(request => request.Contains(value));
        }

        [Fact]
        public void GetLicenseKeyAsksForATrialAndPassesOnTheRefusal()
        {
            AddUserSettings();
            string email = Guid.NewGuid() + "@contoso.example";
            var target = new EntityReference("new_briritiauserdata", AddUserData(email));
            // Setup writes are cleared so that the later Assert.Empty sees only what the plug-in
            // writes. A refusal is expected to write nothing.
            host.Organization.Written.Clear();

            var context = Step.Context("new_GetLicenseKey", target);
            host.Execute(typeof(GetLicenseKey), Program.LicenseHttpsAddress, context);

            // The order mirrors GetLicenseKey's parameters, with the time zone's standard name in
            // the crmzoneid slot.
            Assert.Equal(new[] { "Maria", "Lind", email, "contoso.example", "portal-sku", "trial", "GMT Standard Time" }, Request(email));
            Assert.Equal("False,False,False,,,,This licence server stand-in issues no trial licence for portal-sku on contoso.example.,portal-sku", context.OutputParameters["UserResponse"]);
            Assert.Empty(host.Organization.Written);
        }

        [Fact]
        public void GetLicenseKeyWithoutUserSettingsAnswersTheErrorAndTheSection()
        {
            // No user settings are added here. The plug-in is expected to answer False and five
            // empty fields, then its error text, then the section. Only the two ends are checked
            // because the error text varies.
            var context = Step.Context("new_GetLicenseKey", new EntityReference("new_briritiauserdata", AddUserData("no.settings@contoso.example")));
            host.Execute(typeof(GetLicenseKey), Program.LicenseHttpsAddress, context);

            string response = (string)context.OutputParameters["UserResponse"];
            Assert.StartsWith("False,,,,,,", response);
            Assert.EndsWith(",portal-sku", response);
        }

        [Fact]
        public void AddLicenseSendsTheStoredKeyOverHttpsAndLeavesTheRecordOnRefusal()
        {
            AddUserSettings();
            // A unique temporary key lets Request find this call among those of other tests.
            string tempData = "TRIAL-" + Guid.NewGuid();
            var target = new EntityReference("new_briritiadatacall", AddDataCall("encrypted-data", tempData));
            host.Organization.Written.Clear();

            var context = Step.Context("new_AddLicense", target);
            host.Execute(typeof(AddLicense), Program.LicenseHttpsAddress, context);

            // The arguments are new_value as encryptedData, new_tempdata as templicensekey, and
            // the time zone name.
            Assert.Equal(new[] { "encrypted-data", tempData, "GMT Standard Time" }, Request(tempData));
            Assert.Equal("False,False,False,,,,This licence server stand-in accepts no licence key: " + tempData + " is refused.,", context.OutputParameters["DataResponse"]);
            Assert.Empty(host.Organization.Written);
        }

        [Fact]
        public void CheckLicenseOnLoadRefusesAValueThatDoesNotDecrypt()
        {
            var context = Step.Context("new_CheckLicenseOnLoad", new EntityReference("new_briritiadatacall", AddDataCall("not-a-licence", null)));
            // CheckLicenseOnLoad gets no service address. It is expected to judge the stored value
            // on its own.
            host.Execute(typeof(CheckLicenseOnLoad), null, context);

            string response = (string)context.OutputParameters["LoadResponse"];
            Assert.StartsWith("False,,,,,,", response);
            // The trailing comma means the SKU field is empty when the value cannot be read.
            Assert.EndsWith(",", response);
        }

        [Theory]
        [InlineData(false, "License-Expired,Your license is expired.")]
        [InlineData(true, "Trial-Expired,Your trial is expired.")]
        public void CheckLicenseOnLoadRefusesAnExpiredLicence(bool isTrial, string status)
        {
            AddUserSettings();
            // Encrypts with the plug-in's own EncryptString so the stored value can be read back,
            // with an expiry long past. The JSON needs lowercase true or false, which is why
            // ToLower is applied.
            string licence = new CheckLicenseOnLoad().EncryptString("{\"LicenseKey\":\"KEY-1\",\"SKU\":\"portal-sku\",\"Domain\":\"contoso.example\",\"IsTrial\":"
                + isTrial.ToString().ToLower() + ",\"IsActive\":true,\"ExpiryDate\":\"2020-01-31 00:00:00\"}");

            var context = Step.Context("new_CheckLicenseOnLoad", new EntityReference("new_briritiadatacall", AddDataCall(licence, null)));
            host.Execute(typeof(CheckLicenseOnLoad), null, context);

            // Here isTrial prints as True or False. The status takes two fields, a code and a
            // message, such as "Trial-Expired,Your trial is expired." The expiry appears in the
            // dd.MM.yyyy format from the user settings.
            Assert.Equal("True,False," + isTrial + ",KEY-1,31.01.2020," + status + ",portal-sku", context.OutputParameters["LoadResponse"]);
        }

        [Fact]
        public void TheClientReachesTheLicenceService()
        {
            Program.Start();
            // Uses the same CustomBinding over HttpsTransportBindingElement that Program.Host uses
            // for the licence service.
            var client = new DCRMPluginLicenseIServiceClient(new CustomBinding(new HttpsTransportBindingElement()), new EndpointAddress(Program.LicenseHttpsAddress));

            string trial = client.GetLicenseKey("Maria", "Lind", "client@contoso.example", "contoso.example", "client-sku", "trial", "GMT Standard Time");
            string added = client.AddPluginLicenseKey("encrypted-data", "CLIENT-KEY", "GMT Standard Time");
            client.Close();

            // Both calls return JSON text in a string. Deserialising it checks IsSuccess false and
            // the echoed SKU, and that the add refusal's message names the key.
            var serializer = new DataContractJsonSerializer(typeof(GetTrialPluginResponse));
            var trialResponse = (GetTrialPluginResponse)serializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(trial)));
            Assert.False(trialResponse.IsSuccess);
            Assert.Equal("client-sku", trialResponse.SKU);
            Assert.Contains("CLIENT-KEY", ((GetTrialPluginResponse)serializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(added)))).Message);
        }
    }
}
