/*
 * Drives the TpmHelper plug-in through ITpmHelper as the host would. Each test builds a Host,
 * starts the plug-in and waits until it reports itself enabled. Registration is varied through the
 * tag in the device manager's token against the store's "ABC1234": a matching tag, a different
 * one, an empty one, or none. Retry jobs fire only when a test calls Scheduler.RaiseHeldJobs by
 * hand. A restart keeps the store and scheduler but builds a new Agent, so persisted settings and
 * held jobs meet a plug-in that has just been constructed.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Plugin.DeviceManager.Interfaces;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Plugin.TpmHelper;
using Xunit;

namespace TpmHelperTests
{
    /// <summary>
    /// The jobs of the plug-in, each through TpmHelper as the host starts it. TpmHelper.Agent and
    /// the dependency container are static, so these tests share one class and run one at a time.
    /// </summary>
    public class TpmHelperJobTests
    {
        /// <summary>
        /// The tag the data store reports for the device; the token's tag defaults to it, so a
        /// plain Host registers on a matching tag.
        /// </summary>
        private const string ServiceTag = "ABC1234";

        /// <summary>
        /// The host's stand-ins, kept across a restart as the agent keeps them
        /// </summary>
        private sealed class Host
        {
            public readonly CentralDataStore Store;
            public readonly Scheduler Scheduler = new Scheduler();
            private readonly PolicyManager _policyManager;
            private readonly IEnhancedDeviceManagerSimple _deviceManager;

            /// <summary>
            /// Only the token's tag varies here; the device's own tag is always ServiceTag. With
            /// null or "" EnhancedDeviceManager.GetJwt returns null and, after 100 ms, raises a
            /// failure response with Retry set.
            /// </summary>
            public Host(string tokenServiceTag = ServiceTag, params EFeatureName[] featuresTurnedOff)
                : this(ServiceTag, new EnhancedDeviceManager(tokenServiceTag), featuresTurnedOff)
            {
            }

            /// <summary>
            /// Takes any device manager. deviceServiceTag may be null, which leaves the data store
            /// with no tag to compare.
            /// </summary>
            public Host(string deviceServiceTag, IEnhancedDeviceManagerSimple deviceManager, params EFeatureName[] featuresTurnedOff)
            {
                Store = new CentralDataStore(deviceServiceTag);
                _policyManager = new PolicyManager(featuresTurnedOff);
                _deviceManager = deviceManager;
                Agent = new Agent(Store, Scheduler, _policyManager, _deviceManager);
            }

            public Agent Agent { get; private set; }

            /// <summary>
            /// True while the half-hour registration retry job is held. Scheduler keys its jobs by
            /// the enum's name, as the plug-in passes it.
            /// </summary>
            public bool RetryJobHeld => Scheduler.IsScheduledCriteriaAvailableAsync(EScheduleEventName.HalfHourTpmRegistrationRetryJob.ToString()).Result;

            public string Setting(EAppSetting setting) => Store.GetAppSettingsValueAsync(setting).Result;

            public ITpmHelper Start()
            {
                ITpmHelper tpmHelper = new TpmHelper(Agent);
                tpmHelper.OnStartPlugin();
                // Waits up to 10 seconds for PluginEnabled and fails the test otherwise, so later
                // assertions always see a plug-in that finished starting.
                Assert.True(SpinWait.SpinUntil(() => tpmHelper.GetAgentPluginInfo().PluginEnabled, TimeSpan.FromSeconds(10)));
                return tpmHelper;
            }

            public ITpmHelper Restart()
            {
                // The new Agent holds no handlers from the earlier start, so a held job can only
                // reach a handler that the new TpmHelper registers. The store's start counter is
                // already 1, so this start is not reported as the first.
                Agent = new Agent(Store, Scheduler, _policyManager, _deviceManager);
                return Start();
            }
        }

        /// <summary>
        /// A registration server whose token carries no service tag claim
        /// </summary>
        private sealed class UntaggedTokenDeviceManager : IEnhancedDeviceManagerSimple
        {
            /// <summary>
            /// Both accessors drop the handler, so no registration response ever reaches the
            /// plug-in.
            /// </summary>
            public event EventHandler<ResponseEventArgs> RegistrationResponse { add { } remove { } }

            /// <summary>
            /// A token with no claims and no "Bearer " prefix.
            /// </summary>
            public Task<string> GetJwt(string serverUrl, IWebProxy proxy) => Task.FromResult(new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken()));
            /// <summary>
            /// These three throw, so a test using this manager must not sign, decrypt or
            /// re-register.
            /// </summary>
            public Task<(byte[] digest, byte[] signature)> Sign(byte[] data, string serverUrl, IWebProxy proxy) => throw new NotSupportedException();
            public Task<byte[]> Decrypt(byte[] cipher, string serverUrl, IWebProxy proxy) => throw new NotSupportedException();
            public Task<ReregisterStatus> Reregister(string serverUrl, IWebProxy proxy) => throw new NotSupportedException();
        }

        /// <summary>
        /// Reads the same PEM as EnhancedDeviceManager, so a test can check its signatures and make
        /// ciphers it can decrypt.
        /// </summary>
        private static RSA TpmKey()
        {
            var rsa = RSA.Create();
            rsa.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "tpm-key.pem")));
            return rsa;
        }

        [Fact]
        public async Task FirstStart_TagsMatch_RegistersAndRaisesSucceeded()
        {
            var host = new Host();
            bool succeededRaised = false;
            // Registered before Start so that it sees the event raised during startup.
            host.Agent.RegisterForEvent(ETpmHelperEvents.OnRegistrationSucceeded.ToString(), (sender, e) => succeededRaised = true);

            var tpmHelper = host.Start();

            // Read with no wait after Start, so the test expects the event to be raised before the
            // plug-in reports itself enabled.
            Assert.True(succeededRaised);
            // The tuple is (isTpmRegistered, isTpmRegistrationRetrySet).
            Assert.Equal((true, false), await tpmHelper.CheckTpmStatusAsync());
        }

        [Fact]
        public async Task FirstStart_TagsDiffer_RetriesFromJobUntilSixAttempts()
        {
            // The token carries XYZ9999 while the store reports ABC1234.
            var host = new Host("XYZ9999");
            var tpmHelper = host.Start();

            Assert.Equal((false, true), await tpmHelper.CheckTpmStatusAsync());
            // The attempt made at start counts as the first, so the loop begins at 2. Each raised
            // job adds one, so after the raise for attempt n the stored count is "n". After the
            // sixth attempt the job is gone and the retry flag is off.
            for (int attempt = 2; attempt <= 6; attempt++)
            {
                Assert.True(host.RetryJobHeld);
                host.Scheduler.RaiseHeldJobs(host.Agent);
                Assert.Equal(attempt.ToString(), host.Setting(EAppSetting.TpmRegistrationRetryCount));
            }
            Assert.False(host.RetryJobHeld);
            Assert.Equal((false, false), await tpmHelper.CheckTpmStatusAsync());
        }

        [Fact]
        public async Task FirstStart_NoTagInTokenNorDevice_NotRegistered()
        {
            // Neither the token nor the device has a tag. The test expects a retry to be set while
            // IsTpmRegistered is never saved, so it reads null rather than "False".
            var host = new Host(null, new UntaggedTokenDeviceManager());

            Assert.Equal((false, true), await host.Start().CheckTpmStatusAsync());
            Assert.Null(host.Setting(EAppSetting.IsTpmRegistered));
        }

        [Fact]
        public async Task FirstStart_NoToken_FailureResponseSetsRetry()
        {
            // An empty token tag makes GetJwt return null and send a DeviceNotFound failure with
            // Retry set. The status read right after Start expects that retry already set.
            var host = new Host("");

            Assert.Equal((false, true), await host.Start().CheckTpmStatusAsync());
        }

        [Fact]
        public async Task LaterStart_WiresHeldRetryJobToNewAgent()
        {
            var host = new Host("XYZ9999");
            host.Start();

            // Raising the held job on the new agent can only move the count from 1 to 2 if the
            // restarted plug-in wired its handler to that agent.
            host.Restart();
            host.Scheduler.RaiseHeldJobs(host.Agent);

            Assert.Equal("2", host.Setting(EAppSetting.TpmRegistrationRetryCount));
        }

        [Fact]
        public async Task ForcedStatus_NotRegistered_RegistersNow()
        {
            var host = new Host();
            // Moves the store's counter to 1, so the plug-in's own start is not the first and
            // registers nothing. The plain status check then gives (false, false) until a forced
            // check registers.
            await host.Store.CheckIfFirstServiceStartAsync(); // an earlier service start
            var tpmHelper = host.Start();

            Assert.Equal((false, false), await tpmHelper.CheckTpmStatusAsync());
            Assert.Equal((true, false), await tpmHelper.CheckTpmStatusAsync(true));
        }

        [Fact]
        public async Task Status_FeatureTurnedOff_GivesFalseFalse()
        {
            // Turns off the Tpm feature in PolicyManager; even a forced check then reports neither
            // registered nor retrying.
            var tpmHelper = new Host(ServiceTag, EFeatureName.Tpm).Start();

            Assert.Equal((false, false), await tpmHelper.CheckTpmStatusAsync(true));
        }

        [Fact]
        public async Task Disable_EndsRegistrationAndForcedRetry()
        {
            var host = new Host();
            var tpmHelper = host.Start();

            // After this call the test expects no registration, not even on a forced check, and no
            // held retry job.
            await tpmHelper.DisableTpmStatusAsync();

            Assert.Equal((false, false), await tpmHelper.CheckTpmStatusAsync());
            Assert.Equal((false, false), await tpmHelper.CheckTpmStatusAsync(true));
            Assert.False(host.RetryJobHeld);
        }

        [Fact]
        public async Task Sign_SignatureVerifiesWithTpmKey()
        {
            var tpmHelper = new Host().Start();

            // The result is base64. VerifyData hashes "hello" as UTF-8 with SHA-256 and checks
            // PKCS#1 v1.5, the same hash and padding EnhancedDeviceManager.Sign uses.
            string signature = await tpmHelper.GetSignedDataAsync("hello");

            using var tpmKey = TpmKey();
            Assert.True(tpmKey.VerifyData(Encoding.UTF8.GetBytes("hello"), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public async Task Decrypt_RoundTripsAndRejectsNonBase64()
        {
            var tpmHelper = new Host().Start();
            byte[] plain = Encoding.UTF8.GetBytes("secret");
            using var tpmKey = TpmKey();
            // Uses OAEP with SHA-256, the padding EnhancedDeviceManager.Decrypt expects.
            string cipher = Convert.ToBase64String(tpmKey.Encrypt(plain, RSAEncryptionPadding.OaepSHA256));

            // The plug-in returns the plaintext as base64, not as text, so "secret" is compared in
            // its base64 form.
            Assert.Equal(Convert.ToBase64String(plain), await tpmHelper.GetDecryptedDataAsync(cipher));
            // The space and "!" are not base64, and the test expects null here rather than an
            // exception.
            Assert.Null(await tpmHelper.GetDecryptedDataAsync("not base64!"));
        }

        [Fact]
        public async Task ReRegister_SucceedsUpToSixAttempts()
        {
            var tpmHelper = new Host().Start();

            // EnhancedDeviceManager.Reregister gives Success every time for a non-empty tag, so
            // the seventh call's false comes from the plug-in's own limit on attempts.
            for (int attempt = 1; attempt <= 6; attempt++)
            {
                Assert.True(await tpmHelper.ReRegisterAsync());
            }
            Assert.False(await tpmHelper.ReRegisterAsync());
        }

        [Fact]
        public async Task PluginInfo_ServiceTypeAndStop()
        {
            var tpmHelper = new Host().Start();

            var info = tpmHelper.GetAgentPluginInfo();
            // Name, version and GUID are compared as one tuple, so a single assertion covers all
            // three.
            Assert.Equal(("TpmHelper", "1.0", new Guid("C042327F-B84D-4318-B260-521B603D13EB")), (info.PluginName, info.PluginVersion, info.PluginGuid));
            Assert.Equal(EServiceType.TpmHelperService, await tpmHelper.GetServiceTypeAsync());
            // Called last; the test only needs it not to throw.
            tpmHelper.OnStopPlugin();
        }
    }
}
