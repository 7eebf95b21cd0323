/*
 * Exercises telemetry setup through InstallationTelemetryController.InitializeTelemetry against
 * the cleared test registry: how the source environment is chosen, how the installation id is kept
 * or replaced, and how arguments, request URIs and user agents are built. Two tests use a local
 * HttpListener on a free loopback port, one as the telemetry server and one as an HTTP proxy
 * reached through http_proxy.
 */
using DSAUninstaller;
using Intel.DSA.CommonCore.Controllers.Network;
using Intel.DSA.CommonCore.Controllers.Telemetry;
using Intel.DSA.CommonCore.Enums;
using Intel.DSA.CommonCore.Models.Network;
using Microsoft.Win32;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ForceUpgrade.Tests
{
    public class InstallationTelemetryTests : TestEnvironment
    {
        /// <summary>
        /// Every controller the tests create shares this helper, so all their messages land in the
        /// one log file the tests read back.
        /// </summary>
        private readonly LoggingHelper _loggingHelper = new LoggingHelper();
        private readonly InstallationTelemetryController _installationTelemetryController;

        public InstallationTelemetryTests()
        {
            _installationTelemetryController = new InstallationTelemetryController(_loggingHelper);
        }

        [Fact]
        public void AnEnvironmentArgWinsOverTheSettings()
        {
            SetValue(DSA_KEY + @"\Settings", "DataEnvironment", "");
            // With DataEnvironment present, a SourceEnvironment of 3 alone would select Staging,
            // as the next test shows, so the argument has to override it.
            SetValue(DSA_KEY + @"\Settings", "SourceEnvironment", "3");

            var result = Initialize("dsaSourceEnvironment=qa");

            Assert.Equal(SourceEnvironment.Qa, result.SourceEnvironment);
            Assert.Equal(TelemetryInvokedProgramName.ForceUpgrade, result.InstallationTelemetryDetails.InvokedProgramName);
            // The invoked program name comes from the InitializeTelemetry parameter; with no
            // initiator argument the initiator falls back to Unknown.
            Assert.Equal(TelemetryRequestInitiator.Unknown, result.InstallationTelemetryDetails.RequestInitiator);
        }

        [Fact]
        public void TheSettingsPickTheEnvironmentOnlyWithDataEnvironmentAndAValidNumber()
        {
            SetValue(DSA_KEY + @"\Settings", "SourceEnvironment", "3");
            // Trace of the three cases: 3 without DataEnvironment gives Production; once
            // DataEnvironment exists, even empty, 3 gives Staging; 9 is out of range and falls
            // back to Production.
            Assert.Equal(SourceEnvironment.Production, Initialize().SourceEnvironment);

            SetValue(DSA_KEY + @"\Settings", "DataEnvironment", "");
            Assert.Equal(SourceEnvironment.Staging, Initialize().SourceEnvironment);

            SetValue(DSA_KEY + @"\Settings", "SourceEnvironment", "9");
            Assert.Equal(SourceEnvironment.Production, Initialize().SourceEnvironment);
        }

        [Fact]
        public void AnInstallationIdIsStoredWhenMissingOrInvalidAndKeptWhenValid()
        {
            var generatedId = Initialize().InstallationId;
            // With no stored id, a new one is generated and written to the registry.
            Assert.Equal(generatedId, StoredInstallationId());

            SetValue(DSA_KEY, "InstallationId", "not-an-id");
            // A stored value that is not a GUID is replaced by a fresh id, which also overwrites
            // the registry value.
            Assert.NotEqual(generatedId, Initialize().InstallationId);
            Assert.NotEqual("not-an-id", StoredInstallationId());

            var validId = Guid.NewGuid().ToString();
            SetValue(DSA_KEY, "InstallationId", validId);
            Assert.Equal(validId, Initialize().InstallationId);
        }

        [Fact]
        public void SetInstallationIdStoresTheFirstId()
        {
            var installationId = Guid.NewGuid().ToString();

            Assert.True(_installationTelemetryController.SetInstallationId(installationId));
            Assert.Equal(installationId, StoredInstallationId());
        }

        [Fact]
        public void ABadArgValueLeavesTheOtherArgsParsed()
        {
            // Names and values match ignoring case, and the unparseable environment leaves only
            // its own field null.
            var details = _installationTelemetryController.GetDetailsFromArgs(new[] { "dsaSourceEnvironment=nowhere", "DSAREQUESTINITIATOR=unknown", "dsaInvokedProgramName=FORCEUPGRADE" });

            Assert.Null(details.SourceEnvironment);
            Assert.Equal(TelemetryRequestInitiator.Unknown, details.RequestInitiator);
            Assert.Equal(TelemetryInvokedProgramName.ForceUpgrade, details.InvokedProgramName);
        }

        [Fact]
        public void TheRequestUriNamesTheEnvironmentsHostAndEachSetPart()
        {
            // The host follows the environment, with null giving the production host; each null
            // part is left out of the path rather than left as an empty segment, so the second URI
            // ends after the one part it receives.
            Assert.Equal("https://telemetry-qa.example/v2/force-upgrade/system-error/3.1.0/5/112",
                _installationTelemetryController.GetRequest(TelemetryResource.ForceUpgrade, TelemetryAction.SystemError, SourceEnvironment.Qa, "3.1.0", "5", "112").ToString());
            Assert.Equal("https://telemetry.example/v2/force-upgrade/success/5",
                _installationTelemetryController.GetRequest(TelemetryResource.ForceUpgrade, TelemetryAction.Success, null, null, "5", null).ToString());
        }

        [Fact]
        public async Task SendGetRequestSendsTheUserAgentAndReportsTheStatus()
        {
            // Initialize stores the installation id that the user agent must end with.
            var installationId = Initialize().InstallationId;
            var networkController = new TelemetryNetworkController(_loggingHelper);
            Assert.True(networkController.SetUserAgent(_installationTelemetryController.GetUserAgent()));
            // Once the first agent is set, setting a different one is refused.
            Assert.False(networkController.SetUserAgent(new UserAgent { ProgramName = "Other" }));

            // Binding port 0 and stopping yields a port number that is free for the HttpListener
            // to take.
            var portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            var uri = new Uri($"http://127.0.0.1:{((IPEndPoint)portFinder.LocalEndpoint).Port}/v2/force-upgrade/success/");
            portFinder.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(uri.ToString());
                listener.Start();
                foreach (var status in new[] { 200, 500 })
                {
                    // The request is started before the listener waits for it, and its result is
                    // awaited only after the response is closed.
                    var sent = networkController.SendGetRequest(uri);
                    var context = await listener.GetContextAsync();
                    Assert.Equal("GET", context.Request.HttpMethod);
                    // The user agent is the program name and version, then the invoked program,
                    // initiator, second version and installation id, all taken from Initialize's
                    // arguments.
                    Assert.Equal($"DSAForceUpgrade/1.2.3.4 (force-upgrade; unknown; 3.0.0; {installationId})", context.Request.UserAgent);
                    context.Response.StatusCode = status;
                    context.Response.Close();
                    Assert.Equal(status == 200, await sent);
                }
            }
            // The 500 response is logged together with its URI.
            Assert.Contains($"GET {uri} returned 500", File.ReadAllText(LogFilePath));
        }

        [Fact]
        public async Task CredentialsSetOnTheDynamicProxyAnswerTheProxysChallenge()
        {
            var portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            var port = ((IPEndPoint)portFinder.LocalEndpoint).Port;
            portFinder.Stop();
            // Set on this process so the DynamicProxy finds it; the listener receiving the request
            // shows the client went through the proxy.
            Environment.SetEnvironmentVariable("http_proxy", $"http://127.0.0.1:{port}/");
            try
            {
                using (var listener = new HttpListener())
                using (var client = new HttpClient(new HttpClientHandler { Proxy = new DynamicProxy { Credentials = new NetworkCredential("user", "secret") } }))
                {
                    // The wildcard host accepts the proxied request, whose target host is not the
                    // loopback address.
                    listener.Prefixes.Add($"http://*:{port}/");
                    listener.Start();
                    var sent = client.GetAsync("http://telemetry.example/v2/force-upgrade/success");
                    var challenged = await listener.GetContextAsync();
                    challenged.Response.StatusCode = 407;
                    // A 407 with a Basic challenge makes the client retry with
                    // Proxy-Authorization.
                    challenged.Response.AddHeader("Proxy-Authenticate", "Basic realm=\"proxy\"");
                    challenged.Response.Close();
                    var answer = listener.GetContextAsync();
                    // The retry must arrive before the original send completes, showing the
                    // challenge is answered rather than handed back as the result.
                    Assert.Same(answer, await Task.WhenAny(answer, sent));
                    var answered = await answer;
                    // Basic credentials are the name and password joined by a colon and
                    // Base64-encoded.
                    Assert.Equal("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:secret")), answered.Request.Headers["Proxy-Authorization"]);
                    answered.Response.Close();
                    Assert.True((await sent).IsSuccessStatusCode);
                }
            }
            finally
            {
                // Cleared in finally so no later test in this process routes through the closed
                // port.
                Environment.SetEnvironmentVariable("http_proxy", null);
            }
        }

        private Intel.DSA.CommonCore.Models.Telemetry.InitializedInstallationTelemetryResult Initialize(params string[] args)
        {
            return InstallationTelemetryController.InitializeTelemetry(args, TelemetryInvokedProgramName.ForceUpgrade, TelemetryProgramName.DSAForceUpgrade,
                "1.2.3.4", "3.0.0", _installationTelemetryController, _loggingHelper);
        }

        private static string StoredInstallationId()
        {
            // Reads the value straight from the registry, giving null when the key or the value is
            // absent.
            return (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + DSA_KEY, "InstallationId", null);
        }
    }
}
