/*
 * Runs the posting and check-in code against the local stub server. Its requests.log records each
 * request as one JSON object with fields such as path, host, authorization, query and body.
 * ServerFixture clears that log and creates the GarleVan registry key before each test, so request
 * counts start at zero. Posts that are not awaited are read back with WaitFor, which polls the
 * log; awaited calls read Requests directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using PridaNor.ConfigFileManagement;
using PridaNor.Helpers;
using PridaNor.Http;
using PridaNor.ProcessManagement;
using Xunit;

namespace PridaNor.Tests
{
    public class PostTests : ServerFixture
    {
        private const string OfficeInfo = "https://www.garlevan.com/api/connector/officeinfo";

        public PostTests(StubServer Server) : base(Server)
        {
        }

        [Fact]
        public void PostMessage_Replies_NoToken_Compressed()
        {
            // Without a token PostMessage returns an error pair and sends nothing.
            Assert.Equal(("Error", "PostMessage"), Post.PostMessage(OfficeInfo, "{\"a\":1}").Result);
            Assert.Empty(Server.Requests());

            var ok = Post.PostMessage(OfficeInfo, "{\"a\":1}", "tok").Result;
            // A reply comes back as a status and body pair: OK plus the server's raw text.
            Assert.Equal(("OK", "{\"status\":\"success\"}"), ok);
            var sent = Server.Requests().Single();
            Assert.Equal("Bearer tok", (string)sent["authorization"]);
            Assert.Equal("{\"a\":1}", (string)sent["body"]);

            // An unknown path yields the NotFound status with the server's message as the second
            // item.
            var other = Post.PostMessage("https://www.garlevan.com/api/unknown", "{\"a\":1}", "tok").Result;
            Assert.Equal("NotFound", other.Item1);
            Assert.Contains("not found", other.Item2);

            // With PostCompressed on in the registry, the server must still log the same JSON
            // body.
            RegistryUtils.SetValue("SyncOptions", "PostCompressed", "true");
            Assert.Equal("OK", Post.PostMessage(OfficeInfo, "{\"compressed\":true}", "tok").Result.Item1);
            Assert.Equal("{\"compressed\":true}", (string)Server.Requests().Last()["body"]);
        }

        [Fact]
        public void PostString_PostsInfoMessageWithClinicToken()
        {
            // PostString takes its token from Clinic-1, not from a parameter, so the office is
            // written first.
            WriteOffice("clinic-token");

            Assert.Contains("success", Post.PostString("hello \"there\"").Result);

            var sent = Server.Requests().Single();
            Assert.Equal("/api/connector/officeinfo", (string)sent["path"]);
            Assert.Equal("Bearer clinic-token", (string)sent["authorization"]);
            // The message arrives as the first item of a data array with type Info, and its quotes
            // survive JSON escaping.
            var data = JObject.Parse((string)sent["body"])["data"][0];
            Assert.Equal("hello \"there\"", (string)data["Message"]);
            Assert.Equal("Info", (string)data["type"]);
        }

        [Fact]
        public void PostErrors_LogsAndPosts_SkipsPriorityColumn_ReadsFailedResponse()
        {
            // An error naming the priority column returns null and never reaches the server. Other
            // errors return an empty string and are posted without being awaited, hence WaitFor.
            Assert.Null(PostErrors.BuildAndPostErrorMessage("Unknown column 'priority' in list", BearerToken: "tok"));
            Assert.Equal("", PostErrors.BuildAndPostErrorMessage("boom", "page1", BearerToken: "tok"));

            var sent = Server.WaitFor("/api/logs");
            Assert.Equal("Bearer tok", (string)sent["authorization"]);
            Assert.Equal("boom", (string)JObject.Parse((string)sent["body"])["data"][0]["Error"]);
            // The error is also written as JSON to GarleVanService.log in Folder.
            Assert.Contains("\"Error\":\"boom\"", File.ReadAllText(Folder + "GarleVanService.log"));
            Assert.DoesNotContain("priority", File.ReadAllText(Server.Data + "requests.log"));

            // WebClient throws WebException for the missing file, and GetHTTPResponse must read
            // the body of that failed response.
            var missing = Assert.Throws<WebException>(() => new WebClient().DownloadString("https://www.garlevan.com/files/missing.txt"));
            Assert.Contains("not found", PostErrors.GetHTTPResponse(missing));
        }

        [Fact]
        public void RemoveSectionFromFile_DropsSectionFromFileAndRegistry_ReportsIt()
        {
            // This test uses the settings file at the install path, so RDPath is pointed back
            // there from Folder.
            BasicInfo.RDPath = InstallPath;
            File.WriteAllText(InstallPath + "Configuration.ini", "[Settings]\nTotalClinics = 1\n[Clinic-2]\nBearerToken = x\n");
            ConfigurationINI.GetConfig();
            RegistryUtils.SetValue("Clinic-2", "BearerToken", "x");

            // Removal must clear both the file section and the registry subkey, then post a report
            // containing DeleteSubKeyTree Success with the given token.
            ConfigurationINI.RemoveSectionFromFile("Clinic-2", "tok");

            Assert.DoesNotContain("Clinic-2", File.ReadAllText(InstallPath + "Configuration.ini"));
            Assert.Null(Registry.LocalMachine.OpenSubKey("SOFTWARE\\GarleVan\\Clinic-2"));
            var sent = Server.WaitFor("/api/connector/officeinfo");
            Assert.Equal("www.garlevan.example", (string)sent["host"]);
            Assert.Equal("Bearer tok", (string)sent["authorization"]);
            Assert.Contains("DeleteSubKeyTree Success", (string)sent["body"]);
        }

        [Fact]
        public void ServerResponse_SendsMachineFigures_FollowsReply()
        {
            // Files under trayapp/ hold the reply for each office id: true for 1, and an uninstall
            // instruction for 2.
            Server.Serve("trayapp/1", "true");
            Server.Serve("trayapp/2", "{\"sync\":\"uninstall\"}");
            Server.Serve("files/EvviVex.exe", "served updater");

            Assert.True(WelfareCheck.ServerResponse("1"));
            // After the call, SSL 3 must not be among the enabled protocols.
            Assert.Equal((SecurityProtocolType)0, ServicePointManager.SecurityProtocol & SecurityProtocolType.Ssl3);
            var query = (string)Server.Requests().Single()["query"];
            foreach (var field in new[] { "computer_name=", "ProcessorCount=", "TotalMemory=", "AvailableMemory=" })
                Assert.Contains(field, query);
            // No Memory=0 in the query means nonzero memory figures were sent.
            Assert.DoesNotContain("Memory=0", query);

            Assert.False(WelfareCheck.ServerResponse("2"));
            // An uninstall reply sets OperatingMode and fetches EvviVex.exe into RDPath, while
            // ServerResponse returns false.
            Assert.Equal("uninstall", RegistryUtils.GetValue("Settings", "OperatingMode"));
            Assert.Equal("served updater", File.ReadAllText(Folder + "EvviVex.exe"));

            RegistryUtils.SetValue("Settings", "OperatingMode", "stop");
            int sentBefore = Server.Requests().Count;
            // In stop mode ServerResponse returns false and sends no request.
            Assert.False(WelfareCheck.ServerResponse("1"));
            Assert.Equal(sentBefore, Server.Requests().Count);
        }
    }
}
