/*
 * Sends portal credential emails to the contacts named in a contact listing, using the listing id
 * taken from the step's output parameter "id". Execute reads the listing's comma-separated contact
 * ids and picks a framework value from the first new_briritiadata product that mentions the
 * customer portal. For each contact it posts the framework and the stored password as JSON to a
 * web service, writes the reply into the contact's new_password, and then creates and sends an
 * HTML email from the calling user. Failures inside the main block are rethrown as
 * InvalidPluginExecutionException, and non-fault exceptions are also written to the trace.
 */
using System;
using System.Linq;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

using System.IO;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Net.Mail;
using System.Runtime.Serialization.Json;

namespace PortalPlugin
{
    /// <summary>
    /// The runtime builds this class with the step's two configuration strings and then calls
    /// Execute for each message that triggers the step.
    /// </summary>
    public class PortalPlugin : IPlugin
    {
        /// <summary>
        /// Set once in the constructor and only read afterwards, when Execute picks the service
        /// address for each contact.
        /// </summary>
        private readonly string unsecureConfig;

        // CRM passes the step's configuration: a non-empty unsecure configuration is the service address.
        public PortalPlugin(string unsecureConfig, string secureConfig)
        {
            this.unsecureConfig = unsecureConfig;
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            // Work runs only when the message carries an Entity under "Target". The target itself
            // is not read here; it only decides whether the run goes ahead.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                try
                {
                    IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    // The service runs as context.UserId, so the retrieves, the update and the
                    // email send all use that user's rights. The same id is also used as the email
                    // sender.
                    IOrganizationService service = factory.CreateOrganizationService(context.UserId);

                    System.Console.WriteLine("Salesorder");

                    Guid ContactListingId;

                    try
                    {
                        // Takes the new record's id from the output parameter "id", so the step
                        // must run after the record exists. A missing key or a value that is not a
                        // GUID goes to the catch below.
                        ContactListingId = new Guid(context.OutputParameters["id"].ToString());
                    }
                    catch (Exception exception)
                    {
                        tracingService.Trace("getting contact process: {0}", exception.ToString());
                        // This throw happens inside the outer try, so the general catch there
                        // traces it again and wraps it a second time.
                        throw new InvalidPluginExecutionException(string.Format("Handling custom exception : {0}", exception.Message), exception);

                    }

                    Entity objCL = service.Retrieve("new_contactlisting", ContactListingId, new ColumnSet("new_listofselectedcontacts", "new_contactlistingid"));
                    // new_listofselectedcontacts holds contact GUIDs separated by commas, and a
                    // missing attribute throws here. For example, "g1,g2," splits into
                    // ["g1","g2",""].
                    string[] arrOfSelectedContacts = objCL.Attributes["new_listofselectedcontacts"].ToString().Split(',');
                    // Stays empty when no product matches, and the empty value is still sent to
                    // the service.
                    string Framework = "";
                   
                    // Split always returns at least one element, so this block runs whenever the
                    // listing was read.
                    if (arrOfSelectedContacts.Length > 0)
                    {
                        // Asks for every new_briritiadata record whose new_product is set, with no
                        // ordering. Which record is seen first depends on the order the service
                        // returns them in.
                        var queryExpSubscription = new QueryExpression
                        {
                            Distinct = false,
                            EntityName = "new_briritiadata",
                            ColumnSet = new ColumnSet("new_product"),
                            Criteria =
                            {
                                Filters =
                                {
                                    new FilterExpression
                                    {
                                        FilterOperator = LogicalOperator.And,
                                        Conditions =
                                        {
                                            new ConditionExpression("new_product",ConditionOperator.NotNull)
                                        }
                                    }
                                },

                            }
                        };

                        DataCollection<Entity> entSubscription = service.RetrieveMultiple(queryExpSubscription).Entities;
                        if (entSubscription.Count > 0)
                        {

                            if (entSubscription.Count > 0)
                            {
                                foreach (Entity tEnt in entSubscription)
                                {
                                    // Matches without regard to case by lowercasing first; the
                                    // first match wins and the loop stops. For example,
                                    // "DynamicCRM-Customer-Portal-X" becomes
                                    // "dynamiccrm-customer-portal-x" and then "x" after the prefix
                                    // is removed.
                                    if (Convert.ToString(tEnt.Attributes["new_product"]).ToLower().Contains("customer-portal-"))
                                    {
                                        // Only the exact prefix "dynamiccrm-customer-portal-" is
                                        // removed. A value like "my-customer-portal-x" passes the
                                        // test above but is kept whole as "my-customer-portal-x".
                                        Framework = Convert.ToString(tEnt.Attributes["new_product"]).ToLower().Replace("dynamiccrm-customer-portal-", "").Trim();
                                        break;
                                    }
                                }
                            }
                        }

                    }

                    // The loop stops one element before the end of the split array. For "g1,g2,"
                    // it visits g1 and g2 and never reaches the empty third item.
                    for (int i = 0; i < arrOfSelectedContacts.Length - 1; i++)
                    {
                        var username = string.Empty;
                        var password = string.Empty;
                        var forgotpwdlink = string.Empty;
                        
                        var userId = context.UserId;

                        // Text that is not a GUID throws FormatException. The outer handler wraps
                        // it, and the remaining contacts are not processed.
                        Guid contactId = Guid.Parse(arrOfSelectedContacts[i]);
                          
                      
                        Entity tEnt = service.Retrieve("contact", contactId, new ColumnSet(new string[] { "firstname", "lastname", "new_username", "new_password" }));
                        string OwnerUserName = string.Empty;
                        // With a first name the greeting is "First Last"; without one it is the
                        // last name alone. Both branches index "lastname", so a contact with no
                        // last name throws.
                        if (tEnt.Attributes.Contains("firstname"))
                        {
                            OwnerUserName = tEnt.Attributes["firstname"] + " " + tEnt.Attributes["lastname"];
                        }
                        else
                        {
                            OwnerUserName = tEnt.Attributes["lastname"].ToString();
                        }

                        // username and password stay empty strings when the contact lacks these
                        // fields.
                        if (tEnt.Attributes.Contains("new_username")) { username = tEnt.Attributes["new_username"].ToString(); }

                        if (tEnt.Attributes.Contains("new_password")) { password = tEnt.Attributes["new_password"].ToString(); }

                        // An empty filter returns all new_portalurl records, and only the first
                        // one's new_name is used. The query runs again for every contact.
                        var queryExpPortal = new QueryExpression
                        {
                            EntityName = "new_portalurl",
                            ColumnSet = new ColumnSet("new_name"),
                            Criteria = new FilterExpression()
                        };
                        DataCollection<Entity> entPortal = service.RetrieveMultiple(queryExpPortal).Entities;
                        string PortalUrl = string.Empty;
                        if (entPortal.Count > 0)
                        {
                            PortalUrl = entPortal[0].Attributes["new_name"].ToString();
                        }

                        // Looks up the calling user's full name for the email signature. ent[0] is
                        // read later without a count check, so an empty result throws there.
                        var queryExp = new QueryExpression
                        {
                            Distinct = true,
                            EntityName = "systemuser",
                            ColumnSet = new ColumnSet("fullname"),
                            Criteria =
                            {
                                Filters =
                                {
                                    new FilterExpression
                                    {
                                        FilterOperator = LogicalOperator.And,
                                        Conditions =
                                        {
                                            new ConditionExpression("systemuserid",ConditionOperator.Equal,context.UserId)
                                        }
                                    }
                                },

                            }
                        };

                        DataCollection<Entity> ent = service.RetrieveMultiple(queryExp).Entities;

                        // Activity parties: the calling user is the sender and the current contact
                        // is the only recipient.
                        Entity[] sender = new Entity[1];
                        sender[0] = new Entity("activityparty");
                        sender[0]["partyid"] = new EntityReference("systemuser", userId);

                        Entity[] receipients = new Entity[1];
                        receipients[0] = new Entity("activityparty");
                        receipients[0]["partyid"] = new EntityReference("contact", contactId);

                        DecryptUserData objUserData = new DecryptUserData();
                        objUserData.EncryptedPassword = password;
                        objUserData.Framework = Framework;
                        // Serializes DecryptUserData to JSON in memory, for example
                        // {"EncryptedPassword":"p","Framework":"x"}. Setting the position back to
                        // 0 is needed so ReadToEnd starts at the beginning instead of returning an
                        // empty string.
                        MemoryStream memStream = new MemoryStream();
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(DecryptUserData));
                        serializer.WriteObject(memStream, objUserData);
                        memStream.Position = 0;
                        StreamReader sr = new StreamReader(memStream);
                        var userData = sr.ReadToEnd();
                        
                        try
                        {
                            // A null or empty configuration falls back to the built-in address. A
                            // configured value that is not an absolute URI makes the Uri
                            // constructor throw.
                            string serviceUrl = string.IsNullOrEmpty(unsecureConfig) ? "https://customerportal-service.example/Service1.svc/getforgotemaildata" : unsecureConfig;                            
                            var objRequest = ((HttpWebRequest)WebRequest.Create(new Uri(serviceUrl)));
                            objRequest.Accept = "application/json";
                            objRequest.ContentType = "application/json";
                            objRequest.Method = "POST";
                            // KeepAlive set to false closes the connection after this single
                            // request.
                            objRequest.KeepAlive = false;
                            
                            ASCIIEncoding encoding = new ASCIIEncoding();
                            // ASCII encoding turns any non-ASCII character in the JSON into '?',
                            // so the posted body matches userData only for ASCII text.
                            byte[] data = encoding.GetBytes(userData);
                            Stream stream = objRequest.GetRequestStream();
                            stream.Write(data, 0, data.Length);
                            stream.Close();
                            // HttpWebRequest throws WebException for error status codes, and that
                            // exception reaches the outer catch through the rethrow below.
                            WebResponse webResponse = objRequest.GetResponse();
                            Stream objStream = webResponse.GetResponseStream();
                            StreamReader objReader = new StreamReader(objStream);
                            forgotpwdlink = objReader.ReadToEnd();
                            webResponse.Close();

                            // Removes every double quote, which turns a JSON string reply like
                            // "\"abc\"" into abc. Quotes inside the value are removed as well.
                            forgotpwdlink = forgotpwdlink.Contains("\"") ? forgotpwdlink.Replace("\"", "") : forgotpwdlink;
                        }
                        catch (Exception)
                        {
                            // Rethrows the exception unchanged; the outer general catch traces and
                            // wraps it.
                            throw;
                        }
                        
                        // Re-reads the contact with only new_password, so the Update sends just
                        // that one column and overwrites it with the service reply.
                        Entity objContact = service.Retrieve("contact", contactId, new ColumnSet(new string[] { "new_password" }));
                        objContact["new_password"] = forgotpwdlink;
                        service.Update(objContact);

                        // The HTML body embeds the password value read at the start of this
                        // iteration, not the service reply stored just above.
                        var emailContent = new Entity("email")
                        {
                            LogicalName = "email",
                            ["subject"] = string.Format("Portal Credentials"),
                            ["description"] = "<h3> Hi  "+OwnerUserName+",</h3>" +
                                 "<br/>This is your credential for portal account." +
                                 "<br/>Url of portal : "+PortalUrl+"" +
                                 "<br/>Username : " + username + "" +
                                 "<br/>Password : " + password +


                                 "<br/><br/><br/>Best Regards,<br/>" + ent[0].Attributes["fullname"] + ""  +
                                 "",

                            ["to"] = receipients,
                            ["from"] = sender,
                            ["actualdurationminutes"] = 1,
                        };
                        // Create only makes the email activity. The SendEmailRequest below, with
                        // IssueSend set to true, is what sends it.
                        var emailId = service.Create(emailContent);

                        var email = new SendEmailRequest
                        {
                            EmailId = emailId,
                            IssueSend = true,
                            TrackingToken = "",
                        };
                        service.Execute(email);
                        
                    }
                }
                catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
                {
                    // Organization service faults are wrapped without being traced.
                    throw new InvalidPluginExecutionException("An error occurred in the FollupupPlugin plug-in.", ex);
                }
                catch (Exception ex)
                {
                    // Any other exception, including the wrapped ones thrown earlier, is traced in
                    // full and rethrown as a plug-in exception that carries its message.
                    tracingService.Trace("sending email process: {0}", ex.ToString());
                    throw new InvalidPluginExecutionException(string.Format("Handling custom exception : {0}", ex.Message), ex);
                }
            }
        }

    }
    /// <summary>
    /// Request body for the web service. With no contract attributes on the class,
    /// DataContractJsonSerializer writes both public properties under their own names.
    /// </summary>
    public class DecryptUserData
    {
        public string EncryptedPassword { get; set; }
        public string Framework { get; set; }
    }
}
