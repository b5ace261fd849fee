/*
 * Reads an encrypted license stored on a record linked to the request's target, decrypts and
 * parses it, and reports whether the license or trial is still active. Execute follows a pointer
 * from the target record to a data record, passes its stored value through DecryptString, and
 * turns the JSON into a JSONLicense. It then compares the expiry date with today and formats the
 * date with the caller's own date format. Every outcome that gets past the lookups is written as
 * one comma-joined string to the LoadResponse output parameter. EncryptString and DecryptString
 * derive the same key and IV, so text from one is accepted by the other.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Client;
using System.ServiceModel;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Security.Cryptography;

namespace LicenseCustomerPortal
{
    /// <summary>
    /// Plugin that answers a request whose Target is an EntityReference to a new_briritiadatacall
    /// record, returning the license state in the LoadResponse output.
    /// </summary>
    public class CheckLicenseOnLoad : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            string res = "";
            ITracingService tracing = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            // Any other kind of Target skips all work, and LoadResponse is left unset.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is EntityReference)
            {
                EntityReference entity = (EntityReference)context.InputParameters["Target"];
                try
                {
                    IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    // All queries below run under the calling user's identity, not a system
                    // account.
                    IOrganizationService service = factory.CreateOrganizationService(context.UserId);

                    string response = "";
                    string text = "";
                    Guid newValue = entity.Id;
                    // First hop: from the target's id to that record's new_datatableid, which
                    // points at the record holding the encrypted license.
                    QueryExpression queryExpression = new QueryExpression
                    {
                        Distinct = false,
                        EntityName = "new_briritiadatacall",
                        ColumnSet = new ColumnSet(new string[] { "new_datatableid" }),
                        Criteria =
                {
                    Conditions =
                    {
                        new ConditionExpression("new_briritiadatacallid", ConditionOperator.Equal, newValue)
                    }
                }
                    };
                    DataCollection<Entity> entities = service.RetrieveMultiple(queryExpression).Entities;
                    // If either lookup finds nothing, Execute returns without writing
                    // LoadResponse.
                    if (entities.Count > 0)
                    {
                        // The attribute's string form must parse as a Guid. This line sits outside
                        // the inner try, and the outer catch only handles FaultException, so a
                        // parse error escapes the plugin.
                        Guid id = new Guid(entities[0].Attributes["new_datatableid"].ToString());
                        queryExpression = new QueryExpression();
                        queryExpression.Distinct = false;
                        queryExpression.EntityName = "new_briritiadata";
                        queryExpression.ColumnSet = new ColumnSet("new_product", "new_value");
                        queryExpression.Criteria.Conditions.Add(new ConditionExpression("new_briritiadataid", ConditionOperator.Equal, id));

                        DataCollection<Entity> entityProduct = service.RetrieveMultiple(queryExpression).Entities;
                        if (entityProduct.Count > 0)
                        {
                            try
                            {
                                // new_value holds Base64 ciphertext in the format EncryptString
                                // produces. A missing attribute throws here and is reported by the
                                // inner catch.
                                text = entityProduct[0].Attributes["new_value"].ToString();
                                string json = DecryptString(text);

                                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(JSONLicense));
                                var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
                                // The fields below are copied from the parsed license. IsActive is
                                // then recomputed from the expiry date, so the stored flag is
                                // overridden.
                                JSONLicense lic = (JSONLicense)serializer.ReadObject(stream);

                                GetTrialPluginResponse gtp = new GetTrialPluginResponse();
                                gtp.SKU = lic.SKU;
                                gtp.Domain = lic.Domain;
                                gtp.IsTrial = lic.IsTrial;
                                gtp.IsActive = lic.IsActive;
                                gtp.ExpiryDate = lic.ExpiryDate;
                                gtp.LicenseKey = lic.LicenseKey;
                                gtp.IsSuccess = true;
                                gtp.EncryptedData = "";

                                string lField = "";

                                // ExpiryDate is expected to start with year-month-day separated by
                                // dashes, optionally followed by a space and a time, which is
                                // dropped. Any other shape throws and ends in the inner catch.
                                if (gtp.ExpiryDate != null && gtp.ExpiryDate != "")
                                {
                                    string[] splitExpDate = gtp.ExpiryDate.Split(' ');
                                    string[] getDate = splitExpDate[0].Split('-');
                                    int expYear = Convert.ToInt32(getDate[0]);
                                    int expMonth = Convert.ToInt32(getDate[1]);
                                    int expDate = Convert.ToInt32(getDate[2]);

                                    DateTime dtExpDate = new DateTime(expYear, expMonth, expDate);

                                    // Today is taken at midnight, so the comparison below is by
                                    // whole days.
                                    DateTime curDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day);

                                    string sAccountId = context.UserId.ToString();
                                    // Removes the surrounding braces if the Guid text has them.
                                    if (sAccountId.Contains("{"))
                                        sAccountId = sAccountId.Substring(1, sAccountId.Length - 2);



                                    // Looks up the caller's usersettings so the expiry date can be
                                    // shown in the user's preferred format.
                                    queryExpression = new QueryExpression();
                                    queryExpression.EntityName = "usersettings";
                                    queryExpression.ColumnSet = new ColumnSet("dateformatstring");
                                    queryExpression.Criteria.Conditions.Add(new ConditionExpression("systemuserid", ConditionOperator.Equal, sAccountId));

                                    DataCollection<Entity> usersEntites = service.RetrieveMultiple(queryExpression).Entities;

                                    // If no setting is found, the raw ExpiryDate text, time part
                                    // included, is what the response shows.
                                    lField = gtp.ExpiryDate;
                                    if (usersEntites.Count() > 0)
                                    {
                                        if (usersEntites[0].Attributes.Contains("dateformatstring") && usersEntites[0].Attributes["dateformatstring"] != null)
                                        {
                                            string[] dtDate = splitExpDate[0].Split('-');
                                            string dateFormat = Convert.ToString(usersEntites[0].Attributes["dateformatstring"]);
                                            
                                            int iexpYear = Convert.ToInt32(dtDate[0]);
                                            int iexpMonth = Convert.ToInt32(dtDate[1]);
                                            int iexpDate = Convert.ToInt32(dtDate[2]);

                                            DateTime dtexpDate = new DateTime(iexpYear, iexpMonth, iexpDate);
                                            // The stored dateformatstring is used as a .NET custom
                                            // format string. For example, "dd/MM/yyyy" produces
                                            // day/month/year with slashes.
                                            lField = dtexpDate.ToString(dateFormat);
                                        }
                                    }

                                    // Strictly greater, so the license stays active through the
                                    // whole expiry day itself.
                                    if (curDate > dtExpDate)
                                    {

                                        gtp.IsActive = lic.IsActive = false;
                                        if (gtp.IsTrial)
                                        {
                                            gtp.Message = "Your trial is expired.";
                                            gtp.LicenseStatus = "Trial-Expired";
                                        }
                                        else
                                        {
                                            gtp.LicenseStatus = "License-Expired";
                                            gtp.Message = "Your license is expired.";
                                        }
                                    }
                                    else
                                    {
                                        gtp.IsActive = lic.IsActive = true;
                                        if (gtp.IsTrial)
                                        {
                                            // Both dates are at midnight, so this is an exact day
                                            // count. Expiry ten days after today gives 10, and
                                            // expiry today gives 0.
                                            int daysRmining = (dtExpDate - curDate).Days;
                                            gtp.Message = "Your free trial will expire in " + daysRmining + " day(s)";
                                            gtp.LicenseStatus = "Trial";
                                        }
                                        else
                                        {
                                            gtp.LicenseStatus = "License";
                                            gtp.Message = "The plugin has been activated and your next payment cycle will be initatied on " + lField;
                                        }
                                    }
                                }
                                else
                                {
                                    // With no expiry date, the result is reported as unsuccessful
                                    // and inactive. lField stays empty, so the date field in the
                                    // response is blank.
                                    gtp.IsActive = gtp.IsTrial = gtp.IsSuccess = false;
                                    gtp.Message = "There is no valid upto date.";
                                    gtp.ExpiryDate = "";
                                }
                                // Eight fields in a fixed order: IsSuccess, IsActive, IsTrial,
                                // LicenseKey, displayed expiry, LicenseStatus, Message, SKU. The
                                // booleans render as True or False.
                                context.OutputParameters["LoadResponse"] = gtp.IsSuccess + "," + gtp.IsActive + "," + gtp.IsTrial + "," + gtp.LicenseKey + "," + lField + "," + gtp.LicenseStatus + "," + gtp.Message + "," + gtp.SKU;
                            }
                            catch (Exception ex)
                            {
                                // The error reply keeps the same eight-field layout. It has False,
                                // then five empty fields, then the exception message in the
                                // Message slot, then res (always empty) in the SKU slot.
                                context.OutputParameters["LoadResponse"] = false + ",,,,,,"+ ex.Message+","+res;
                            }
                            finally
                            {

                            }
                        }
                    }
                }
                catch (FaultException<OrganizationServiceFault> ex)
                {
                    // Only faults raised by the organization service land here. Other exceptions
                    // outside the inner try are not caught.
                    context.OutputParameters["LoadResponse"] = false + ",,,,,,"+ ex.Message+","+res;
                }
            }
        }
        /// <summary>
        /// Produces Base64 AES-CBC ciphertext that DecryptString reverses. The key string is hashed
        /// with SHA-256 into 32 bytes, giving a 256-bit key, and the IV is 16 zero bytes, matching
        /// DecryptString.
        /// </summary>
        public string EncryptString(string plainText)
        {
            string key = "<encryption-key>";
            SHA256 sha = SHA256.Create();
            byte[] keyData = sha.ComputeHash(Encoding.ASCII.GetBytes(key));

            byte[] iv = new byte[16];
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Key = keyData;
            aes.IV = iv;
            MemoryStream memoryStream = new MemoryStream();
            ICryptoTransform aesEncryptor = aes.CreateEncryptor();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, aesEncryptor, CryptoStreamMode.Write);
            // Input is encoded as ASCII, so any non-ASCII character becomes '?' before encryption.
            byte[] plainBytes = Encoding.ASCII.GetBytes(plainText);
            cryptoStream.Write(plainBytes, 0, plainBytes.Length);
            // Writes the final padded block. Without this call, ToArray would miss the last block
            // of ciphertext.
            cryptoStream.FlushFinalBlock();
            byte[] cipherBytes = memoryStream.ToArray();
            memoryStream.Close();
            cryptoStream.Close();
            string cipherText = Convert.ToBase64String(cipherBytes, 0, cipherBytes.Length);
            return cipherText;
        }

        /// <summary>
        /// Inverse of EncryptString, using the same key derivation, zero IV and CBC mode. Invalid
        /// Base64, or ciphertext made with a different key, throws here. In Execute that exception
        /// is reported through the inner catch.
        /// </summary>
        public string DecryptString(string cipherText)
        {
            string key = "<encryption-key>";
            SHA256 sha = SHA256.Create();
            byte[] keyData = sha.ComputeHash(Encoding.ASCII.GetBytes(key));
            byte[] iv = new byte[16];
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Key = keyData;
            aes.IV = iv;
            MemoryStream memoryStream = new MemoryStream();
            ICryptoTransform aesDecryptor = aes.CreateDecryptor();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, aesDecryptor, CryptoStreamMode.Write);
            string plainText = String.Empty;
            try
            {
                byte[] cipherBytes = Convert.FromBase64String(cipherText);
                cryptoStream.Write(cipherBytes, 0, cipherBytes.Length);
                // Completes decryption and strips the padding. A padding mismatch is where a wrong
                // key or corrupted data usually surfaces as an exception.
                cryptoStream.FlushFinalBlock();
                byte[] plainBytes = memoryStream.ToArray();
                // Decoded as ASCII to mirror EncryptString, so the JSON license is expected to be
                // plain ASCII.
                plainText = Encoding.ASCII.GetString(plainBytes, 0, plainBytes.Length);
            }
            finally
            {
                // Runs even when decryption throws, so the streams are closed before the exception
                // reaches the caller.
                memoryStream.Close();
                cryptoStream.Close();
            }
            return plainText;
        }
    }
}
