/*
 * Issues a trial license key for the user-data record that a CRM request targets, and returns the
 * outcome as one comma-separated string. Execute reads the user's name, email, domain and section
 * from that record, looks up the calling user's locale settings to resolve a time-zone name, and
 * calls the remote licensing service over HTTPS through a WCF channel. The JSON reply is stored in
 * a new_briritiadata row, which is updated if one exists for the section and created otherwise,
 * and the expiry date is reformatted with the user's date format. Failures are also reported
 * through the same output parameter rather than thrown.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;


namespace LicenseCustomerPortal
{
    /// <summary>
    /// Reads a Target input parameter holding an EntityReference and writes its result to the
    /// UserResponse output parameter.
    /// </summary>
    public class GetLicenseKey : IPlugin
    {
        /// <summary>
        /// Service address override; null or empty falls back to the built-in licensing address.
        /// </summary>
        private readonly string unsecureConfig;

        // CRM passes the step's configuration: a non-empty unsecure configuration is the service address.
        public GetLicenseKey(string unsecureConfig, string secureConfig)
        {
            this.unsecureConfig = unsecureConfig;
        }


        public void Execute(IServiceProvider serviceProvider)
        {

            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));


            // Any other kind of Target leaves the request untouched and sets no output.
            if (context.InputParameters.Contains("Target") &&
            context.InputParameters["Target"] is EntityReference)
            {
                EntityReference refID = (EntityReference)context.InputParameters["Target"];

                // Declared outside the try so both catch blocks can echo whatever section had been
                // read before the failure.
                string section = "";

                try
                {
                    IOrganizationServiceFactory service = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    // Runs as the calling user, so every query and write below is bounded by that
                    // user's privileges.
                    IOrganizationService orgservice = service.CreateOrganizationService(context.UserId);
                    Guid entityId = refID.Id;


                    string firstName = "";
                    string lastName = "";
                    string email = "";
                    string domain = "";

                    QueryExpression query2 = new QueryExpression();
                    query2.Distinct = false;
                    query2.EntityName = "new_briritiauserdata";
                    query2.ColumnSet = new ColumnSet(new string[] { "new_firstname", "new_lastname", "new_email", "new_domain", "new_section" });
                    // Filters on the primary key, so the result holds at most one row.
                    query2.Criteria.Conditions.Add(new ConditionExpression(
                        "new_briritiauserdataid",
                        ConditionOperator.Equal,
                        entityId));
                    QueryExpression musicQuery1 = query2;
                    DataCollection<Entity> result = orgservice.RetrieveMultiple(musicQuery1).Entities;

                    // With no matching row nothing is written to UserResponse.
                    if (result.Count > 0)
                    {

                        // New trial request from portal, generate new key

                        DCRMPluginLicenseIService proxy = null;
                        // Declared before the try so the catch and finally blocks can abort or
                        // close the factory.
                        ChannelFactory<DCRMPluginLicenseIService> myChannelFactory = null;
                        try
                        {

                            // Each missing attribute leaves its variable as an empty string, which
                            // is then sent to the service as is.
                            if (result[0].Attributes.Contains("new_firstname"))
                                firstName = result[0].Attributes["new_firstname"].ToString();

                            if (result[0].Attributes.Contains("new_lastname"))
                                lastName = result[0].Attributes["new_lastname"].ToString();

                            if (result[0].Attributes.Contains("new_email"))
                                email = result[0].Attributes["new_email"].ToString();

                            if (result[0].Attributes.Contains("new_domain"))
                                domain = result[0].Attributes["new_domain"].ToString();

                            if (result[0].Attributes.Contains("new_section"))
                                section = result[0].Attributes["new_section"].ToString();


                            string UserGuid = context.UserId.ToString();
                            // Starts as the user id string; this is the value sent as the zone
                            // argument unless exactly one time-zone definition is found below.
                            string timezonename = context.UserId.ToString();



                            // Strips the first and last characters only when the id text carries
                            // braces.
                            if (UserGuid.Contains("{"))
                                UserGuid = UserGuid.Substring(1, UserGuid.Length - 2);


                            query2 = new QueryExpression();
                            query2.EntityName = "usersettings";
                            query2.ColumnSet = new ColumnSet(new string[] { "dateformatstring", "localeid", "timezonecode" });
                            query2.Criteria.Conditions.Add(new ConditionExpression(
                                        "systemuserid",
                                        ConditionOperator.Equal,
                                        UserGuid));
                            QueryExpression query1 = query2;

                            DataCollection<Entity> userDetailsResult = orgservice.RetrieveMultiple(query1).Entities;
                            // Reads the first usersettings row directly; the time-zone lookup runs
                            // only when a date format is also set.
                            if (userDetailsResult[0].Attributes.Contains("dateformatstring") && userDetailsResult[0].Attributes["dateformatstring"] != null)
                            {

                                // Both locale and time-zone code must be present before the
                                // time-zone definition is queried.
                                if (userDetailsResult[0].Attributes.Contains("localeid") && userDetailsResult[0].Attributes["localeid"] != null && userDetailsResult[0].Attributes.Contains("timezonecode") && userDetailsResult[0].Attributes["timezonecode"] != null)
                                {


                                    string result1 = Convert.ToString(userDetailsResult[0].Attributes["localeid"]);
                                    int result2 = Convert.ToInt32(userDetailsResult[0].Attributes["timezonecode"]);
                                    QueryExpression timezone = new QueryExpression("timezonedefinition");
                                    timezone.ColumnSet = new ColumnSet("standardname");
                                    timezone.Criteria.AddCondition("timezonecode", ConditionOperator.Equal, new object[] { result2 });

                                    EntityCollection coll = orgservice.RetrieveMultiple(timezone);
                                    // Zero or several matches keep the earlier fallback value.
                                    if (coll.Entities.Count == 1)
                                    {
                                        timezonename = coll.Entities[0]["standardname"].ToString();

                                    }

                                }
                            }


                            //Create connection to licensing for new key
                            EndpointAddress address = new EndpointAddress(string.IsNullOrEmpty(unsecureConfig) ? "https://licensing.example/DCRMPluginLicense.svc" : unsecureConfig);


                            HttpsTransportBindingElement httpTransport = new HttpsTransportBindingElement();
                            // Turning off keep-alive means the connection is not kept open for
                            // reuse after this single request.
                            httpTransport.KeepAliveEnabled = false;
                            CustomBinding binding = new CustomBinding(new BindingElement[] { httpTransport });

                            myChannelFactory = new ChannelFactory<DCRMPluginLicenseIService>(binding, address);
                            proxy = myChannelFactory.CreateChannel();

                            // The section value is passed as the SKU argument, the license type is
                            // fixed to trial and the resolved time-zone name fills the zone
                            // argument.
                            string strresponse = proxy.GetLicenseKey(firstName, lastName, email, domain, section, "trial", timezonename);

                            DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(GetTrialPluginResponse));
                            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(strresponse));
                            // The service returns its answer as a JSON string, which is read into
                            // GetTrialPluginResponse through a UTF-8 stream.
                            GetTrialPluginResponse responseResult = (GetTrialPluginResponse)deserializer.ReadObject(memoryStream);
                            string strExpiryDate = "";
                            // Records are only written on success; a failed reply goes straight to
                            // the output string with an empty expiry.
                            if (responseResult.IsSuccess == true)
                            {
                                // Check if existing license
                                QueryExpression bririTiaDataQuery = new QueryExpression();
                                bririTiaDataQuery.EntityName = "new_briritiadata";
                                bririTiaDataQuery.ColumnSet = new ColumnSet(new string[] { "new_product", "new_value" });
                                // Matches existing rows by the section read from the user record,
                                // while the values written come from the service reply, whose SKU
                                // replaces new_product.
                                bririTiaDataQuery.Criteria.Conditions.Add(new ConditionExpression(
                                    "new_product",
                                    ConditionOperator.Equal,
                                    section));
                                QueryExpression bririTiaDataQueryResult = bririTiaDataQuery;
                                DataCollection<Entity> bririTiaDataQueryList = orgservice.RetrieveMultiple(bririTiaDataQueryResult).Entities;

                                // When rows exist only the first one is overwritten; otherwise a
                                // new row is created.
                                if (bririTiaDataQueryList.Count > 0)
                                {

                                    Guid entityBririTiaId = new Guid(bririTiaDataQueryList[0].Attributes["new_briritiadataid"].ToString());

                                    Entity task1 = orgservice.Retrieve(
                                        "new_briritiadata", entityBririTiaId,
                                        new ColumnSet(new string[] { "new_product", "new_value", "new_tempdata" })
                                        );

                                    task1["new_value"] = responseResult.EncryptedData;
                                    task1["new_product"] = responseResult.SKU;
                                    task1["new_tempdata"] = responseResult.LicenseKey;
                                    orgservice.Update(task1);

                                }
                                else
                                {
                                    Entity bririTiaData = new Entity("new_briritiadata");
                                    bririTiaData["new_value"] = responseResult.EncryptedData;
                                    bririTiaData["new_product"] = responseResult.SKU;
                                    bririTiaData["new_tempdata"] = responseResult.LicenseKey;

                                    // Create returns the new row's id, which is then stored as
                                    // text in a companion new_briritiadatacall row.
                                    Guid bririTiaCreateddata = orgservice.Create(bririTiaData);
                                    string PermID = bririTiaCreateddata.ToString();

                                    // Removes braces so the stored id is the bare hyphenated form.
                                    PermID = PermID.Replace("{", "");
                                    PermID = PermID.Replace("}", "");

                                    Entity bririTiadatacall = new Entity("new_briritiadatacall");
                                    bririTiadatacall["new_datatableid"] = PermID;
                                    orgservice.Create(bririTiadatacall);

                                }

                                // An empty or missing expiry turns the whole reply into a failure
                                // below.
                                if (responseResult.ExpiryDate != null && responseResult.ExpiryDate != "")
                                {
                                    // Kept as the raw service text unless the user has a date
                                    // format to apply.
                                    strExpiryDate = responseResult.ExpiryDate;


                                    if (userDetailsResult.Count() > 0)
                                    {
                                        if (userDetailsResult[0].Attributes.Contains("dateformatstring") && userDetailsResult[0].Attributes["dateformatstring"] != null)
                                        {
                                            // Expects year-month-day before the first space; for a
                                            // reply with year, month and day followed by a time,
                                            // those three parts become a DateTime that the user's
                                            // format string renders, so a format like dd/MM/yyyy
                                            // would print the day first.
                                            string[] strdate = responseResult.ExpiryDate.Split(' ');

                                            string[] dt = strdate[0].Split('-');

                                            string result1 = Convert.ToString(userDetailsResult[0].Attributes["dateformatstring"]);
                                            int year = Convert.ToInt32(dt[0]);
                                            int month = Convert.ToInt32(dt[1]);
                                            int day = Convert.ToInt32(dt[2]);

                                            DateTime dtt = new DateTime(year, month, day);
                                            String formatedDate = dtt.ToString(result1);


                                            strExpiryDate = formatedDate;
                                        }
                                    }


                                }
                                else
                                {
                                    // Clears all three flags so the caller sees an unsuccessful,
                                    // inactive, non-trial result.
                                    responseResult.IsActive = responseResult.IsTrial = responseResult.IsSuccess = false;
                                    responseResult.Message = "There is no valid upto date.";
                                    responseResult.ExpiryDate = "";

                                }
                            }

                            // Eight fields in fixed order: success, active, trial, license key,
                            // expiry, license status, message, SKU; the caller splits on commas by
                            // position.
                            context.OutputParameters["UserResponse"] = responseResult.IsSuccess.ToString() + "," + responseResult.IsActive.ToString() + "," + responseResult.IsTrial.ToString() + "," + responseResult.LicenseKey + "," + strExpiryDate + "," + responseResult.LicenseStatus + "," + responseResult.Message + "," + responseResult.SKU;


                        }


                        catch (Exception ex)
                        {
                            // Abort drops the channel factory immediately after a failure before
                            // the finally block runs.
                            if (myChannelFactory != null)
                                myChannelFactory.Abort();
                            // Six commas after False leave fields two to six empty, so the message
                            // lands in field seven and the section in field eight, matching the
                            // Message and SKU positions of a normal reply.
                            context.OutputParameters["UserResponse"] = false.ToString() + ",,,,,," + ex.Message + "," + section;
                        }
                        finally
                        {
                            // Runs on both paths, so the factory is closed whether or not the call
                            // succeeded.
                            if (myChannelFactory != null)
                                myChannelFactory.Close();
                        }

                    }
                }
                catch (FaultException<OrganizationServiceFault> ex)
                {
                    // Catches only organization service faults raised before the inner try, such
                    // as from the first query; other exceptions propagate to the platform.
                    context.OutputParameters["UserResponse"] = false.ToString() + ",,,,,," + ex.Message + "," + section;
                }
            }
        }


    }

}
