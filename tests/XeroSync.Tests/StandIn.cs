using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

// The program holds a machine-wide mutex and the stand-in has one state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XeroSync.Tests
{
    /// <summary>
    /// Starts the stand-in server (stubs/StubServer) for the job tests, loads each test's data into
    /// it and runs the built program against it, as a user runs it, in a folder of its own.
    /// </summary>
    public class StandIn : IDisposable
    {
        public const string Client = """{"Code":"DEMO","ClientID":1,"AccessToken":"test-token","RefreshToken":"test-refresh","TenantID":"tenant-1","TokenExpiryDate":"today+1","LastSyncVersion":5}""";
        public static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://localhost:5080/") };
        private readonly Process server;

        public StandIn()
        {
            server = Start(Root, Built("stubs/StubServer", "StubServer.dll"), Path.Combine(Root, "stubs", "data", "seed.json"));
            for (int tries = 0; ; tries++)
            {
                try
                {
                    Http.GetStringAsync("state").Wait();
                    break;
                }
                catch (AggregateException) when (tries < 150)
                {
                    Thread.Sleep(200);
                }
            }
            WorkDir = Directory.CreateTempSubdirectory("xerosync-").FullName;
        }

        /// <summary>
        /// Where the program runs, and so where it writes its log file.
        /// </summary>
        public string WorkDir { get; }

        public static string Root
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "XeroSync.slnx")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        /// <summary>
        /// A project's build output in the configuration these tests were built in.
        /// </summary>
        public static string Built(string project, string file)
        {
            string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            return Path.Combine(Root, project, "bin", configuration, "net10.0", file);
        }

        /// <summary>
        /// The stand-in's state: the client DEMO (its token valid until tomorrow, LastSyncVersion 5,
        /// or as given) and the caltaNo and Xero parts given.
        /// </summary>
        public static string Data(string caltano = "{}", string xero = "{}", string client = Client)
        {
            return $$"""{"melbenix":{"Clients":[{{client}}]},"caltano":{{caltano}},"xero":{{xero}}}""";
        }

        public void Reset(string json)
        {
            Http.PostAsync("reset", new StringContent(json)).Result.EnsureSuccessStatusCode();
        }

        public JObject State()
        {
            return Parse(Http.GetStringAsync("state").Result);
        }

        /// <summary>
        /// What one of the stand-in's routes answers, e.g. a caltaNo list.
        /// </summary>
        public JArray Get(string route)
        {
            return JArray.Parse(Http.GetStringAsync(route).Result);
        }

        public static JObject Find(JToken list, string field, string value)
        {
            return list.Children<JObject>().Single(r => (string)r[field] == value);
        }

        /// <summary>
        /// The date of today plus days, as the start of a stored date reads.
        /// </summary>
        public static string Day(int days)
        {
            return DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");
        }

        public static JObject Parse(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                return JObject.Load(reader);
        }

        /// <summary>
        /// Runs the built program with these switches and gives back what it printed.
        /// </summary>
        public string Run(params string[] args)
        {
            return RunIn(WorkDir, args);
        }

        public static string RunIn(string workDir, params string[] args)
        {
            Process program = StartProgram(workDir, args);
            var errors = program.StandardError.ReadToEndAsync();
            string output = program.StandardOutput.ReadToEnd();
            Assert.True(program.WaitForExit(300000), "the program did not finish");
            return output + errors.Result;
        }

        public static Process StartProgram(string workDir, params string[] args)
        {
            return Start(workDir, new[] { Built("src", "XeroSync.dll") }.Concat(args).ToArray());
        }

        private static Process Start(string workDir, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            return Process.Start(start);
        }

        public void Dispose()
        {
            server.Kill(true);
            server.WaitForExit();
            Directory.Delete(WorkDir, true);
        }
    }

    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandIn>
    {
    }
}
