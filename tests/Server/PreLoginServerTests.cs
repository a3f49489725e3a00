/*
 * Sends pre-login requests over HTTP to the application the shared ServedApplication fixture
 * started, checking status codes, reply bodies and one record written to the device log database.
 * Every request goes through Send, which keeps no cookies between calls, so each test arrives as
 * an anonymous client unless it passes a cookie itself. Several tests send the same credentials
 * once as a posted form and once in the query string, to show that only the posted form is read.
 * The fixture comes in through the Server collection, so the application is started once for all
 * these tests.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Obnevio.Tests.Server
{
    // Pre-login jobs through HTTP, where Mono's hosting differs from the in-process job tests.
    [Collection("Server")]
    public class PreLoginServerTests
    {
        /// <summary>
        /// The one running application shared by every test class in the Server collection.
        /// </summary>
        private readonly ServedApplication m_server;

        public PreLoginServerTests(ServedApplication server)
        {
            m_server = server;
        }

        [Fact]
        public void Configuration2_AnswersAnAnonymousCaller401()
        {
            // No cookie is sent, so the page sees an anonymous caller.
            Assert.Equal(HttpStatusCode.Unauthorized, m_server.Send(HttpMethod.Get, "/Configuration2.aspx").StatusCode);
        }

        [Fact]
        public void UploadAppLogs_SavesASignedLog()
        {
            // Upper-case hex of the SHA-512 of the UTF-8 bytes of a string beginning with the
            // log's Id (5) and DeviceId ("server-tests"), as the handler checks it.
            string hash = string.Concat(System.Array.ConvertAll(SHA512.Create().ComputeHash(Encoding.UTF8.GetBytes("5server-testsSHARED_SECRET_PLACEHOLDER")), b => b.ToString("X2")));
            // "\/Date(0)\/" is the ASP.NET JSON date form for zero milliseconds after the Unix
            // epoch.
            HttpResponseMessage reply = m_server.Send(HttpMethod.Post, "/HttpHandlers/AppLogHandler.ashx/UploadAppLogs",
                "{\"args\":{\"appLogs\":[{\"Id\":5,\"DeviceId\":\"server-tests\",\"LogContent\":\"x\",\"LogDateTime\":\"\\/Date(0)\\/\"}],\"hash\":\"" + hash + "\"}}");

            // ASP.NET wraps the result in "d"; the array holds the id 5 of the log that was sent.
            Assert.Equal("{\"d\":[5]}", reply.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void VerifyAccountsDialog_AnswersWhetherTheAccountIsAWindowsOne_OrWhyItFails()
        {
            const string page = "/Dialogs/VerifyAccountsDialog.aspx?auth=0&s=localhost&r=Repo1&ssl=false";

            // Right credentials get "false", meaning the account is not a Windows one.
            Assert.Equal("false", m_server.Send(HttpMethod.Post, page, form: "username=admin&password=adminpass").Content.ReadAsStringAsync().Result);
            // A wrong password gets neither an empty body nor "true" or "false", but an
            // explanation of the failure.
            Assert.DoesNotContain(m_server.Send(HttpMethod.Post, page, form: "username=admin&password=wrong").Content.ReadAsStringAsync().Result, new[] { "", "false", "true" });
            // Credentials in the address are not read.
            Assert.DoesNotContain(m_server.Send(HttpMethod.Get, page + "&username=admin&password=adminpass").Content.ReadAsStringAsync().Result, new[] { "", "false", "true" });
        }

        [Fact]
        public void VolumeSelection_ListsTheVolumesOfTheAccountPostedInTheForm_NotOfOneInTheAddress()
        {
            const string page = "/Dialogs/VolumeSelection.aspx?volid=[]&s=localhost&r=Repo1&ssl=false";

            // Posted as u and p, the account's volumes are listed as radio buttons.
            Assert.Contains("type=\"radio\" name=\"VolumeSelectId\"", m_server.Send(HttpMethod.Post, page, form: "u=admin&p=adminpass").Content.ReadAsStringAsync().Result);
            // The same credentials in the query string list none.
            Assert.DoesNotContain("type=\"radio\" name=\"VolumeSelectId\"", m_server.Send(HttpMethod.Get, page + "&u=admin&p=adminpass").Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void YesNoCancel_GivesTheDialogItsButtons()
        {
            // The dialog name from the query string must reappear in the page's script.
            string html = m_server.Send(HttpMethod.Get, "/Dialogs/YesNoCancel.aspx?dialog=myDialog4&c=CONFIRM_ANN_DELETE&r=Repo1&d=OK&t=OK").Content.ReadAsStringAsync().Result;

            Assert.Contains("waWindow.myDialog4.onclickYes = YesClick;", html);
            Assert.Contains("function YesClick()", html);
        }

        [Fact]
        public void SendDeviceInfo_RecordsTheDeviceInTheServedLog()
        {
            // The served application, loaded from ASP.NET's shadow copy, writes the device log that
            // this process reads (the one file under CommonApplicationData).
            string device = "srv-" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
            // The LastDevice cookie carries the random device id followed by "%2C1", an encoded
            // comma and 1.
            HttpResponseMessage reply = m_server.Send(HttpMethod.Post, "/HttpHandlers/WAMConnectionHandler.asmx/SendDeviceInfo",
                "{\"args\":{\"name\":\"Field tablet\",\"osVersion\":\"13.1\",\"appVersion\":\"11.0.2\"}}", "LastDevice=" + device + "%2C1");
            // Reaching this point means the handler finished and answered true.
            Assert.Equal("{\"d\":true}", reply.Content.ReadAsStringAsync().Result);

            // Same fixed path the served application writes to, so this process reads that
            // application's log.
            string path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"Obnevio\Mobile\TraceLog.sqlite");
            using (var db = new System.Data.SQLite.SQLiteConnection("Data Source=" + path + ";"))
            {
                db.Open();
                // Parameterised on the random id, so rows from earlier runs or other devices do
                // not match.
                var query = new System.Data.SQLite.SQLiteCommand("select osversion from Devices where deviceid=@id", db);
                query.Parameters.AddWithValue("@id", device);
                // The osVersion sent in the request above.
                Assert.Equal("13.1", query.ExecuteScalar());
            }
        }

        [Fact]
        public void GetBriefcaseHandler_AnswersAnUnknownTokenWithAnEmptyBody()
        {
            // "none" is a file token no briefcase was ever made for.
            HttpResponseMessage reply = m_server.Send(HttpMethod.Post, "/HttpHandlers/GetBriefcaseHandler.ashx", "{\"args\":{\"repository\":\"Repo1\",\"filetoken\":\"none\"}}");

            Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
            // An unknown token gets status 200 with no body at all, not an error page.
            Assert.Empty(reply.Content.ReadAsByteArrayAsync().Result);
        }
    }
}
