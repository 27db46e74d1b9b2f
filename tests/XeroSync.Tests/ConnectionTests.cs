/*
 * Each test seeds shared state with standIn.Reset(StandIn.Data(...)), runs the program with
 * command-line switches through standIn.Run, then checks the printed text and the JSON sections
 * that standIn.State() returns. The "melbenix" section holds the client record with its token,
 * access flag and LastSyncVersion, and "caltano" holds the local lists. The state outlives a test,
 * so every test resets before it runs. Assertions read State() again after the run rather than
 * keeping an earlier copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace XeroSync.Tests
{
    /// <summary>
    /// Classes in the same named xUnit collection share the injected StandIn and never run at the
    /// same time, which the shared state needs.
    /// </summary>
    [Collection("stand-in")]
    public class ConnectionTests
    {
        private const string OneTaxRate = """{"TaxRates":[{"Name":"GST on Income","TaxType":"OUTPUT","Status":"ACTIVE","TaxComponents":[{"Rate":10}]}]}""";
        /// <summary>
        /// One account with RecordVersion 42; a successful sync is expected to move the client's
        /// LastSyncVersion from its starting 5 to this highest version.
        /// </summary>
        private const string Version42 = """{"account":[{"AccountID":1,"AccountCode":"200","RecordVersion":42}]}""";
        private readonly StandIn standIn;

        public ConnectionTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        private JObject Client()
        {
            return (JObject)standIn.State()["melbenix"]["Clients"][0];
        }

        [Fact]
        public void LoginSendsTheAuthorisationRequestForTheClient()
        {
            standIn.Reset(StandIn.Data());

            string output = standIn.Run("-login");

            Assert.Contains("Authorisation request send successfully", output);
            // A successful login leaves AccessRequested set on the client record.
            Assert.True((bool)Client()["AccessRequested"]);
        }

        [Fact]
        public void LoginWithAClientCodeTheServiceDoesNotKnowLogsItsError()
        {
            standIn.Reset(StandIn.Data(client: StandIn.Client.Replace("DEMO", "OTHER")));

            string output = standIn.Run("-l");

            Assert.Contains("MELBENIX Xero API Error: NotFound - Client DEMO is not known", output);
            Assert.DoesNotContain("send successfully", output);
            Assert.Null(Client()["AccessRequested"]);
        }

        [Fact]
        public void SyncWithAClientCodeTheServiceDoesNotKnowStopsBeforeRefreshingOrSyncing()
        {
            // The unknown client is also given an expired token, so the run proves the client
            // check comes first: no refresh, no sync, and State() identical before and after.
            standIn.Reset(StandIn.Data(Version42, OneTaxRate, StandIn.Client.Replace("DEMO", "OTHER").Replace("today+1", "today-1")));
            string before = standIn.State().ToString();

            string output = standIn.Run("-taxrate");

            Assert.Contains("MELBENIX Xero API Error: NotFound - Client DEMO is not known", output);
            Assert.DoesNotContain("Refresh token started", output);
            Assert.DoesNotContain("Sync tax code started", output);
            Assert.DoesNotContain("401", output);
            Assert.Equal(before, standIn.State().ToString());
        }

        [Fact]
        public void ExpiredTokenIsRefreshedAndTheSyncVersionBecomesTheHighestRecordVersion()
        {
            // The client's token expiry is written as "today+1"; moving it to "today-1" makes the
            // token expired, so the run must refresh it before syncing.
            string expired = StandIn.Client.Replace("today+1", "today-1");
            standIn.Reset(StandIn.Data(Version42, OneTaxRate, expired));

            string output = standIn.Run("-taxrate");

            JObject client = Client();
            Assert.Contains("Refresh token started", output);
            Assert.NotEqual("test-token", (string)client["AccessToken"]);
            Assert.True(DateTime.Parse((string)client["TokenExpiryDate"]) > DateTime.Now);
            Assert.Equal("OUTPUT", (string)standIn.State()["caltano"]["taxcode"][0]["LinkCode"]);
            Assert.Equal(42, (int)client["LastSyncVersion"]);
        }

        [Fact]
        public void TaskRefusedByTheOrganisationLeavesTheSyncVersion()
        {
            // An empty access token gets a 401 from the organisation, so the tax code list stays
            // empty and LastSyncVersion keeps its seeded 5.
            string noAccess = StandIn.Client.Replace("\"test-token\"", "\"\"");
            standIn.Reset(StandIn.Data(Version42, OneTaxRate, noAccess));

            string output = standIn.Run("-taxrate");

            Assert.Contains("401", output);
            Assert.Empty(standIn.State()["caltano"]["taxcode"]);
            Assert.Equal(5, (int)Client()["LastSyncVersion"]);
        }

        [Fact]
        public void SecondCopyStartedWhileOneRunsSaysSoAndStops()
        {
            standIn.Reset(StandIn.Data(Version42, OneTaxRate));
            Process first = StandIn.StartProgram(standIn.WorkDir, "-taxrate", "-account", "-user");
            string line;
            // Reads until the first copy reports it has started, so the second copy is launched
            // while the first is surely running; if the output ends first, line is null and the
            // assert below fails.
            while ((line = first.StandardOutput.ReadLine()) != null && line != "Get xero client detail started")
            {
            }
            Assert.NotNull(line);

            string second = standIn.Run("-taxrate");

            Assert.Equal("Instance already running" + Environment.NewLine, second);
            Assert.False(first.HasExited);
            // Draining standard output before WaitForExit keeps the child from blocking on a full
            // pipe.
            first.StandardOutput.ReadToEnd();
            first.WaitForExit();
            Assert.Equal(42, (int)Client()["LastSyncVersion"]);
        }

        [Fact]
        public void EveryMessageGoesToTheConsoleAndTheLogFileOfTheDay()
        {
            standIn.Reset(StandIn.Data());
            // The log file is named after the day in ddMMyyyy form; deleting it first means only
            // this run's lines are counted.
            string logFile = Path.Combine(standIn.WorkDir, "XeroSync-" + DateTime.Now.ToString("ddMMyyyy") + ".log");
            File.Delete(logFile);

            string[] printed = standIn.Run("-login").Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

            string[] logged = File.ReadAllLines(logFile);
            // The log holds one line fewer than the console; each logged line ends with two spaces
            // and the matching printed line, after whatever prefix the log adds.
            Assert.Equal(printed.Length - 1, logged.Length);
            foreach (var line in printed.Take(logged.Length).Zip(logged))
                Assert.EndsWith("  " + line.First, line.Second);
        }
    }
}
