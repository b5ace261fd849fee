// Stand-in for the customer portal web service that PortalPlugin and PortalPluginUpdate call:
// POST .../Service1.svc/getforgotemaildata with the JSON of a DecryptUserData answers, as a JSON string,
// the password-reset link of that framework's portal, made from both fields.
using System;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using PortalPlugin;

namespace Stubs
{
    public static class CustomerPortalService
    {
        public static void Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                    Answer(listener.GetContext());
            }) { IsBackground = true }.Start();
        }

        private static void Answer(HttpListenerContext call)
        {
            if (call.Request.HttpMethod != "POST" || !call.Request.Url.AbsolutePath.EndsWith("/getforgotemaildata"))
            {
                call.Response.StatusCode = 404;
                call.Response.Close();
                return;
            }
            var userData = (DecryptUserData)new DataContractJsonSerializer(typeof(DecryptUserData)).ReadObject(call.Request.InputStream);
            string link = "https://portal.example/" + Uri.EscapeDataString(userData.Framework ?? "") + "/resetpassword?key=" + Uri.EscapeDataString(userData.EncryptedPassword ?? "");
            Console.WriteLine("customer portal: " + link);
            byte[] body = Encoding.UTF8.GetBytes("\"" + link + "\"");
            call.Response.ContentType = "application/json";
            call.Response.Close(body, false);
        }
    }
}
