using System;
using System.IO;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.ServiceModel.Channels;

namespace Microsoft.Crm.Sdk.Samples
{
    public class TorviNex : IPlugin
    {
        private readonly string unsecureConfig;

        // CRM passes the step's configuration: a non-empty unsecure configuration is the service address.
        public TorviNex(string unsecureConfig, string secureConfig)
        {
            this.unsecureConfig = unsecureConfig;
        }

        public void Execute(IServiceProvider serviceProvider)
        {

            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                Entity entity = (Entity)context.InputParameters["Target"];

                try
                {
                    //  Get Calling Service
                    IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                    string new_ipaddress = "";
                    string new_facility = "";                    
                    string new_fullmessage = "";
                    string new_level = "";
                    string new_linenumber = "";
                    string new_trace = "";
                    string new_requesturl = "";
                    string new_shortmessage = "";
                    string new_file = "";                    

                    if (entity.Attributes.Contains("new_ipaddress") && entity.Attributes["new_ipaddress"] != null)
                    {
                        new_ipaddress = Convert.ToString(entity.Attributes["new_ipaddress"]);
                    }
                    if (entity.Attributes.Contains("new_facility") && entity.Attributes["new_facility"] != null)
                    {
                        new_facility = Convert.ToString(entity.Attributes["new_facility"]);
                    }                                        
                    if (entity.Attributes.Contains("new_fullmessage") && entity.Attributes["new_fullmessage"] != null)
                    {
                        new_fullmessage = Convert.ToString(entity.Attributes["new_fullmessage"]);
                    }
                    if (entity.Attributes.Contains("new_level") && entity.Attributes["new_level"] != null)
                    {
                        new_level = Convert.ToString(entity.Attributes["new_level"]);
                    }
                    if (entity.Attributes.Contains("new_linenumber") && entity.Attributes["new_linenumber"] != null)
                    {
                        new_linenumber = Convert.ToString(entity.Attributes["new_linenumber"]);
                    }
                    if (entity.Attributes.Contains("new_trace") && entity.Attributes["new_trace"] != null)
                    {
                        new_trace = Convert.ToString(entity.Attributes["new_trace"]);
                    }
                    if (entity.Attributes.Contains("new_requesturl") && entity.Attributes["new_requesturl"] != null)
                    {
                        new_requesturl = Convert.ToString(entity.Attributes["new_requesturl"]);
                    }
                    if (entity.Attributes.Contains("new_shortmessage") && entity.Attributes["new_shortmessage"] != null)
                    {
                        new_shortmessage = Convert.ToString(entity.Attributes["new_shortmessage"]);
                    }
                    if (entity.Attributes.Contains("new_file") && entity.Attributes["new_file"] != null)
                    {
                        new_file = Convert.ToString(entity.Attributes["new_file"]);
                    }                                        

                    ChannelFactory<DCRMErrorLogIService> channelFactory = null;
                    DCRMErrorLogIService proxy = null;

                    EndpointAddress address = new EndpointAddress(string.IsNullOrEmpty(unsecureConfig) ? "http://errorlog.example/DCRMErrorLogService.svc" : unsecureConfig);
                    HttpTransportBindingElement bindingElements = new HttpTransportBindingElement();
                    bindingElements.KeepAliveEnabled = false;
                    CustomBinding binding = new CustomBinding(bindingElements);

                    channelFactory = new ChannelFactory<DCRMErrorLogIService>(binding, address);
                    proxy = channelFactory.CreateChannel();

                    proxy.AddErrorLog(new_ipaddress, new_facility, new_fullmessage, new_level, new_linenumber, new_trace, new_requesturl, new_shortmessage, new_file);

                    //  Add Record
                    Entity recordEntity = new Entity("account");
                    recordEntity["name"] = "ErrorLog";
                    recordEntity["description"] = new_ipaddress + " " + new_facility + " " + new_fullmessage + " " + new_level + " " + new_linenumber + " " + new_trace + " " + new_requesturl + " " + new_shortmessage + " " + new_file;
                    service.Create(recordEntity);
                }
                catch (FaultException<OrganizationServiceFault> ex)
                 {                 
                    IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                    Entity recordEntity = new Entity("account");
                    recordEntity["name"] = "Catch1";
                    recordEntity["description"] = ex.Message;
                    service.Create(recordEntity);
                }
                catch (Exception ex)
                {                 
                    IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                    Entity recordEntity = new Entity("account");
                    recordEntity["name"] = "Catch2";
                    recordEntity["description"] = ex.Message;
                    service.Create(recordEntity);
                }
            }
        }
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.ServiceModel.ServiceContractAttribute(ConfigurationName = "DCRMErrorLogIService")]
public interface DCRMErrorLogIService
{
    [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/DCRMErrorLogIService/AddErrorLog", ReplyAction="http://tempuri.org/DCRMErrorLogIService/AddErrorLogResponse")]
    void AddErrorLog(string client_ip, string facility, string full_message, string level, string line_no, string trace, string request_url, string short_message, string file);

    [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/DCRMErrorLogIService/AddErrorLog", ReplyAction="http://tempuri.org/DCRMErrorLogIService/AddErrorLogResponse")]
    System.Threading.Tasks.Task AddErrorLogAsync(string client_ip, string facility, string full_message, string level, string line_no, string trace, string request_url, string short_message, string file);
}
