using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Obnevio.WebAccessMobile.HTTPHandlers;
using Xunit;
using Settings = Obnevio.WebAccessMobileConfig.Configuration;

namespace Obnevio.Tests.Jobs
{
    // Job 25: the shares the logged-in user sent, as the file-share service (at the endpoint in
    // the settings; here a listener of the test on this machine) lists them for that user.
    [Collection("Repository")]
    public class SecureShareTests
    {
        [Fact]
        public void GetShareListing_GivesTheSharesTheServiceListsForTheUser()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var settings = Settings.Instance.GetConfiguration().FileShareSettings;
            string was = settings.FileShareEndpoint;
            using (var login = new LoggedInSession())
            using (var service = new HttpListener())
            {
                service.Prefixes.Add("http://127.0.0.1:" + port + "/fileshare/");
                service.Start();
                string asked = null;
                Task answering = Task.Run(() =>
                {
                    HttpListenerContext call = service.GetContext();
                    asked = call.Request.RawUrl;
                    byte[] reply = Encoding.UTF8.GetBytes("[{\"SenderEmail\":\"admin@example.com\",\"SenderUserName\":\"admin\",\"Recipients\":[]}]");
                    call.Response.ContentType = "application/json";
                    call.Response.OutputStream.Write(reply, 0, reply.Length);
                    call.Response.Close();
                });
                try
                {
                    settings.FileShareEndpoint = "http://127.0.0.1:" + port + "/fileshare";
                    var shares = new SecureShareHandler().GetShareListing(LoggedInSession.RepositoryName);

                    Assert.True(answering.Wait(5000));
                    Assert.Equal("admin@example.com", shares.Single().SenderEmail);
                    Assert.StartsWith("/fileshare/shares?", asked);
                    Assert.Contains("senderSid=" + Uri.EscapeDataString(login.Repository.TrusteeInfo.Sid.Value), asked);
                }
                finally
                {
                    settings.FileShareEndpoint = was;
                }
            }
        }
    }
}
