using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Stubs;
using Xunit;

namespace Plugins.Tests
{
    public class PortalTests
    {
        private readonly CrmHost host = new CrmHost();
        private readonly Guid anna, okafor, listing;

        // A listing of two contacts, the portal's product, its URL and the user sending the mails.
        public PortalTests()
        {
            anna = host.Organization.Create(new Entity("contact") { ["firstname"] = "Anna", ["lastname"] = "Berg", ["new_username"] = "anna.berg", ["new_password"] = "pw-anna" });
            // This contact has no first name. AssertEmailsSent expects its greeting name to be
            // just "Okafor".
            okafor = host.Organization.Create(new Entity("contact") { ["lastname"] = "Okafor", ["new_username"] = "j.okafor", ["new_password"] = "pw-okafor" });
            // The ids are joined with a trailing comma, so the list ends in an empty item the
            // plug-ins must cope with.
            listing = host.Organization.Create(new Entity("new_contactlisting") { ["new_listofselectedcontacts"] = anna + "," + okafor + "," });
            host.Organization.Create(new Entity("new_briritiadata") { ["new_product"] = "dynamiccrm-customer-portal-mvc" });
            host.Organization.Create(new Entity("new_portalurl") { ["new_name"] = "https://portal.contoso.example" });
            // Stored under the step's user id. Its fullname is expected to sign every email.
            host.Organization.Create(new Entity("systemuser", Step.UserId) { ["fullname"] = "Maria Lind" });
        }

        private static EntityReference Party(Entity email, string attribute)
        {
            // Single assumes each email has exactly one party in the given attribute.
            return (EntityReference)((Entity[])email[attribute]).Single()["partyid"];
        }

        // Each contact gets the portal's reset link as its password, and a sent email with its credentials.
        private Entity[] AssertEmailsSent()
        {
            // Exactly one email per listed contact is expected, and no more.
            var emails = host.Organization.Records.Values.Where(r => r.LogicalName == "email").ToArray();
            Assert.Equal(2, emails.Length);
            foreach (var expected in new[] { new { Id = anna, Name = "Anna Berg", User = "anna.berg", Password = "pw-anna" }, new { Id = okafor, Name = "Okafor", User = "j.okafor", Password = "pw-okafor" } })
            {
                Entity email = emails.Single(e => Party(e, "to").Id == expected.Id);
                Assert.Equal(3, ((OptionSetValue)email["statuscode"]).Value);
                // The body carries the password from before the run, while the stored value
                // afterwards is the link. EscapeDataString leaves "pw-anna" unchanged, so the
                // expected key is that same text.
                Assert.Equal("<h3> Hi  " + expected.Name + ",</h3><br/>This is your credential for portal account.<br/>Url of portal : https://portal.contoso.example"
                    + "<br/>Username : " + expected.User + "<br/>Password : " + expected.Password + "<br/><br/><br/>Best Regards,<br/>Maria Lind", email["description"]);
                Assert.Equal("https://portal.example/mvc/resetpassword?key=" + expected.Password, host.Organization.Records[expected.Id]["new_password"]);
            }
            return emails;
        }

        [Fact]
        public void PortalPluginMailsEachListedContactFromTheUser()
        {
            var context = Step.Context("Create", new Entity("new_contactlisting", listing));
            // PortalPlugin is expected to read the listing id from the "id" output parameter. The
            // next test shows it throws without it.
            context.OutputParameters["id"] = listing.ToString();

            host.Execute(typeof(PortalPlugin.PortalPlugin), Program.CustomerPortalAddress, context);

            foreach (Entity email in AssertEmailsSent())
                Assert.Equal(new EntityReference("systemuser", Step.UserId), Party(email, "from"));
        }

        [Fact]
        public void PortalPluginWithoutTheCreatedIdFails()
        {
            var context = Step.Context("Create", new Entity("new_contactlisting", listing));

            Assert.Throws<InvalidPluginExecutionException>(() => host.Execute(typeof(PortalPlugin.PortalPlugin), Program.CustomerPortalAddress, context));
        }

        [Fact]
        public void PortalPluginUpdateTakesTheListingFromTheTargetAndMailsWithoutFrom()
        {
            // The update variant is expected to read the listing id from the target's
            // new_contactlistingid attribute instead.
            var context = Step.Context("Update", new Entity("new_contactlisting", listing) { ["new_contactlistingid"] = listing.ToString() });

            host.Execute(typeof(PortalPlugin.PortalPluginUpdate), Program.CustomerPortalAddress, context);

            Assert.All(AssertEmailsSent(), email => Assert.False(email.Contains("from")));
        }

        // The portal stand-in answers 404 here: the step fails, and no contact loses its password or gets a mail.
        [Theory]
        [InlineData(typeof(PortalPlugin.PortalPlugin))]
        [InlineData(typeof(PortalPlugin.PortalPluginUpdate))]
        public void APortalServiceFailureFailsTheStepAndKeepsThePasswords(Type plugin)
        {
            // Sets both the target attribute and the output parameter so that either plug-in finds
            // the listing and reaches the portal call.
            var context = Step.Context("Update", new Entity("new_contactlisting", listing) { ["new_contactlistingid"] = listing.ToString() });
            context.OutputParameters["id"] = listing.ToString();

            Assert.Throws<InvalidPluginExecutionException>(() => host.Execute(plugin, Program.CustomerPortalAddress.Replace("getforgotemaildata", "missing"), context));

            Assert.Equal("pw-anna", host.Organization.Records[anna]["new_password"]);
            Assert.DoesNotContain(host.Organization.Records.Values, r => r.LogicalName == "email");
        }
    }
}
