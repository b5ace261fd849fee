/*
 * Looks up a license record through the record named by the plugin's Target reference, sends its
 * stored key and zone value with the calling user's time zone name to a remote license service
 * over WCF, and reports the outcome. Execute chains queries: the call record gives the data record
 * id, the data record gives key, product and temp data, and the user's settings give date format
 * and time zone code, which resolves to a standard name. The service's JSON reply is read into
 * GetTrialPluginResponse, and a successful reply with an expiry date overwrites the data record.
 * When both records are found, the result or the error is written as a comma-separated
 * DataResponse output parameter.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.IO;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace LicenseCustomerPortal
{
    public class AddLicense : IPlugin
    {
        /// <summary>
        /// Kept from the constructor and read only when building the endpoint address.
        /// </summary>
        private readonly string unsecureConfig;

        // CRM passes the step's configuration: a non-empty unsecure configuration is the service address.
        public AddLicense(string unsecureConfig, string secureConfig)
        {
            this.unsecureConfig = unsecureConfig;
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            // Declared outside the try blocks so both catch handlers can append it to
            // DataResponse; it stays empty if a failure happens before the data record's product
            // is read.
            string product = "";
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            IPluginExecutionContext context = (IPluginExecutionContext)
               serviceProvider.GetService(typeof(IPluginExecutionContext));
            // Only an EntityReference target is handled; any other request ends without setting
            // DataResponse.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is EntityReference)
            {
                EntityReference targetEntity = (EntityReference)context.InputParameters["Target"];
                try
                {
                    IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(
                        typeof(IOrganizationServiceFactory));

                    // The service acts as the calling user, so every query and the later update
                    // run under that user's privileges.
                    IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                    string response = "";
                    string timezone = "";

                    Guid datacallId = targetEntity.Id;
                    // Filters on the call record's own primary id and reads just the id of its
                    // linked data record.
                    QueryExpression jettyDataQuery = new QueryExpression
                    {
                        Distinct = false,
                        EntityName = "new_briritiadatacall",
                        ColumnSet = new ColumnSet(new string[] { "new_datatableid" }),
                        Criteria =
                        {
                            Conditions =
                            {
                                new ConditionExpression("new_briritiadatacallid", ConditionOperator.Equal, datacallId)
                            }
                        }
                    };


                    DataCollection<Entity> jettyDataCol = service.RetrieveMultiple(jettyDataQuery).Entities;

                    // If no call record matches, Execute returns without writing any output
                    // parameter; the same holds for the data record check below.
                    if (jettyDataCol.Count > 0)
                    {
                        // The first match's new_datatableid is turned into a Guid through its
                        // string form, so that form must be a valid Guid.
                        Guid jettyDataId = new Guid(jettyDataCol[0].Attributes["new_datatableid"].ToString());

                        QueryExpression queryDataExpn = new QueryExpression
                        {
                            Distinct = false,
                            EntityName = "new_briritiadata",
                            ColumnSet = new ColumnSet(new string[] { "new_product", "new_value", "new_tempdata" }),
                            Criteria =
                            {
                                Conditions =
                                {
                                    new ConditionExpression("new_briritiadataid", ConditionOperator.Equal, jettyDataId)
                                }
                            }
                        };


                        DataCollection<Entity> retrieveDataCol = service.RetrieveMultiple(queryDataExpn).Entities;

                        if (retrieveDataCol.Count > 0)
                        {
                            // Declared before the inner try so the catch can abort it and the
                            // finally can close it.
                            ChannelFactory<DCRMPluginLicenseIService> factory = null;
                            try
                            {
                                QueryExpression queryExp = null;
                                DataCollection<Entity> retrieveCol = null;
                                string userId = context.UserId.ToString();
                                // Strips surrounding braces, e.g. "{abc}" becomes "abc";
                                // Guid.ToString's default format has none, so this normally does
                                // nothing.
                                if (userId.Contains("{"))
                                {
                                    userId = userId.Substring(1, userId.Length - 2);
                                }
                                string standardname = "";
                                queryExp = new QueryExpression();
                                queryExp.EntityName = "usersettings";
                                queryExp.ColumnSet = new ColumnSet(new string[] { "dateformatstring", "localeid", "timezonecode" });
                                queryExp.Criteria.AddCondition(new ConditionExpression("systemuserid", ConditionOperator.Equal, userId));
                                retrieveCol = service.RetrieveMultiple(queryExp).Entities;
                                // All three settings must be present and non-null for the time
                                // zone lookup; otherwise standardname stays empty and is still
                                // sent to the service.
                                if (retrieveCol[0].Attributes.Contains("dateformatstring") && retrieveCol[0].Attributes["dateformatstring"] != null &&
                                   retrieveCol[0].Attributes.Contains("localeid") && retrieveCol[0].Attributes["localeid"] != null &&
                                   retrieveCol[0].Attributes.Contains("timezonecode") && retrieveCol[0].Attributes["timezonecode"] != null)
                                {
                                    string languaheId = Convert.ToString(retrieveCol[0].Attributes["localeid"]);
                                    Int32 timeZone = Convert.ToInt32(retrieveCol[0].Attributes["timezonecode"]);
                                    // Retrieve records from time zone
                                    QueryExpression qle = new QueryExpression("timezonedefinition");
                                    qle.ColumnSet = new ColumnSet(new string[] { "standardname" });
                                    qle.Criteria.AddCondition("timezonecode", ConditionOperator.Equal, timeZone);

                                    EntityCollection ecol = service.RetrieveMultiple(qle);

                                    // The name is taken only when exactly one definition matches;
                                    // zero or several matches leave it empty.
                                    if (ecol.Entities.Count == 1)
                                    {
                                        standardname = ecol.Entities[0]["standardname"].ToString();
                                    }
                                }
                                // new_value is the key sent to the service, and new_product is
                                // kept in product so error responses can report it.
                                string licensekey = retrieveDataCol[0].Attributes["new_value"].ToString();
                                string tempLicensekey = retrieveDataCol[0].Attributes["new_product"].ToString();
                                string crmzoneid = "";
                                // crmzoneid is sent as an empty string when new_tempdata is
                                // missing or null.
                                if (retrieveDataCol[0].Attributes.Contains("new_tempdata") && retrieveDataCol[0].Attributes["new_tempdata"] != null)
                                {
                                    crmzoneid = Convert.ToString(retrieveDataCol[0].Attributes["new_tempdata"]);
                                }
                                product = tempLicensekey;
                                EndpointAddress address = new EndpointAddress(string.IsNullOrEmpty(unsecureConfig) ? "https://license.example/DCRMPluginLicense.svc" : unsecureConfig);
                                // HTTPS-only custom binding with keep-alive off, so the endpoint
                                // must use https and each call opens its own connection.
                                HttpsTransportBindingElement elem = new HttpsTransportBindingElement();
                                elem.KeepAliveEnabled = false;
                                CustomBinding binding = new System.ServiceModel.Channels.CustomBinding(new BindingElement[] { elem });
                                factory = new ChannelFactory<DCRMPluginLicenseIService>(binding, address);
                                DCRMPluginLicenseIService proxy = factory.CreateChannel();
                                // One synchronous call whose return value is a JSON string rather
                                // than a typed object.
                                string licenseCustomStr = proxy.AddPluginLicenseKey(licensekey, crmzoneid, standardname);


                                // A reply that is not valid JSON for this type throws here and is
                                // reported by the catch below.
                                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(GetTrialPluginResponse));

                                MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(licenseCustomStr));

                                GetTrialPluginResponse licenseCustom = (GetTrialPluginResponse)serializer.ReadObject(stream);
                                // Stays empty unless an expiry date arrives; it then holds the raw
                                // value, or the user-formatted one when a date format is known.
                                string standardDateformatStr = "";
                                if (licenseCustom.IsSuccess)
                                {
                                    // Case-insensitive check; a reply carrying this message skips
                                    // the update but is still reported as returned.
                                    if (!licenseCustom.Message.ToLower().Contains("wrong license key"))
                                    {
                                        if (licenseCustom.ExpiryDate != null && licenseCustom.ExpiryDate != "")
                                        {
                                            // Re-reads the data record so the three fields can be
                                            // overwritten with the service's encrypted data, SKU
                                            // and license key.
                                            ColumnSet attributes = new ColumnSet(new string[] { "new_product", "new_value", "new_tempdata" });

                                            Entity licenseRetrieve = service.Retrieve("new_briritiadata", jettyDataId, attributes);
                                            licenseRetrieve["new_value"] = licenseCustom.EncryptedData;
                                            licenseRetrieve["new_product"] = licenseCustom.SKU;
                                            licenseRetrieve["new_tempdata"] = licenseCustom.LicenseKey;
                                            service.Update(licenseRetrieve);
                                            standardDateformatStr = licenseCustom.ExpiryDate;
                                            if (retrieveCol.Count() > 0)
                                            {
                                                if (retrieveCol[0].Attributes.Contains("dateformatstring") && retrieveCol[0].Attributes["dateformatstring"] != null)
                                                {
                                                    // Expects year-month-day separated by hyphens before
                                                    // the first space; the parts are parsed in that
                                                    // order and rendered with the user's
                                                    // dateformatstring, such as "M/d/yyyy".
                                                    string[] date = licenseCustom.ExpiryDate.Split(' ');
                                                    string[] dateArr = date[0].Split('-');
                                                    string format = Convert.ToString(retrieveCol[0].Attributes["dateformatstring"]);
                                                    int year = Convert.ToInt32(dateArr[0]);
                                                    int month = Convert.ToInt32(dateArr[1]);
                                                    int day = Convert.ToInt32(dateArr[2]);
                                                    DateTime completeDate = new DateTime(year, month, day);
                                                    standardDateformatStr = completeDate.ToString(format);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Chained assignment clears all three flags; the data
                                            // record is left unchanged in this branch.
                                            licenseCustom.IsSuccess = licenseCustom.IsTrial = licenseCustom.IsActive = false;
                                            licenseCustom.Message = "There is no valid upto date.";
                                            licenseCustom.ExpiryDate = "";
                                        }
                                    }
                                }

                                // Eight fields in fixed order: success, active, trial, license
                                // key, expiry date, status, message, SKU; booleans render as
                                // "True" or "False".
                                context.OutputParameters["DataResponse"] = licenseCustom.IsSuccess + "," + licenseCustom.IsActive + "," + licenseCustom.IsTrial
                                       + "," + licenseCustom.LicenseKey + "," + standardDateformatStr + "," + licenseCustom.LicenseStatus + "," + licenseCustom.Message + "," + licenseCustom.SKU;

                            }
                            catch (Exception exp)
                            {
                                // Abort drops the channel factory without a graceful close; the
                                // finally block still calls Close afterwards.
                                if (factory != null)
                                {
                                    factory.Abort();
                                }
                                // Keeps the eight-field layout: "False", five empty fields, then
                                // the error message in the message position and the product in the
                                // SKU position.
                                context.OutputParameters["DataResponse"] = false + ",,,,,," + exp.Message + "," + product;
                            }
                            finally
                            {
                                if (factory != null)
                                {
                                    factory.Close();
                                }
                            }

                        }
                    }
                }
                catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
                {
                    // Only organization service faults raised outside the inner try are caught
                    // here; other exceptions from those queries leave Execute unhandled.
                    context.OutputParameters["DataResponse"] = false + ",,,,,," + ex.Message + "," + product;
                }
            }

        }
    }
}
