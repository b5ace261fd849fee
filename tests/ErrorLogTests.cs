using System;
using System.Linq;
using Microsoft.Crm.Sdk.Samples;
using Microsoft.Xrm.Sdk;
using Stubs;
using Xunit;

namespace Plugins.Tests
{
    public class ErrorLogTests
    {
        private static Entity ErrorLog(string trace)
        {
            return new Entity("new_errorlog")
            {
                ["new_ipaddress"] = "203.0.113.7", ["new_facility"] = "portal", ["new_fullmessage"] = "Object reference not set",
                ["new_level"] = "Error", ["new_linenumber"] = "42", ["new_trace"] = trace, ["new_requesturl"] = "/orders/17",
                ["new_shortmessage"] = "NullReferenceException", ["new_file"] = "Orders.cs"
            };
        }

        [Fact]
        public void SendsTheNineFieldsToTheErrorLogServiceAndKeepsThemInAnAccount()
        {
            var host = new CrmHost();
            // A new GUID per run keeps the Single lookup below unique, because Entries collects
            // the entries of all tests.
            string trace = Guid.NewGuid().ToString();

            host.Execute(typeof(TorviNex), Program.ErrorLogAddress, Step.Context("Create", ErrorLog(trace)));

            string[] entry;
            // AddErrorLog takes the same lock when it adds, and it may run on a service thread.
            lock (ErrorLogService.Entries)
                entry = ErrorLogService.Entries.Single(e => e[5] == trace);
            // The order follows AddErrorLog's parameters, so index 5 is the trace.
            Assert.Equal(new[] { "203.0.113.7", "portal", "Object reference not set", "Error", "42", trace, "/orders/17", "NullReferenceException", "Orders.cs" }, entry);
            Entity account = host.Organization.Records.Values.Single();
            Assert.Equal("ErrorLog", account["name"]);
            // The account description is expected to be the same nine values joined by single
            // spaces.
            Assert.Equal(string.Join(" ", entry), account["description"]);
        }

        [Fact]
        public void KeepsTheErrorInACatch2AccountWhenTheServiceDoesNotAnswer()
        {
            var host = new CrmHost();

            // Port 1 on loopback normally has no listener, so the service call fails.
            host.Execute(typeof(TorviNex), "http://127.0.0.1:1/DCRMErrorLogService.svc", Step.Context("Create", ErrorLog("closed port")));

            Entity account = host.Organization.Records.Values.Single();
            Assert.Equal("Catch2", account["name"]);
            Assert.NotEmpty((string)account["description"]);
        }
    }
}
