// Stand-ins for the host: the agent, its central data store, scheduler and policy manager, and
// the device manager plug-in, which stands for the TPM and its registration server in process.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// Stand-in for the agent: holds its plug-ins and the handlers registered under each event name
    /// </summary>
    public class Agent : IAgent
    {
        private readonly object[] _plugins;
        private readonly Dictionary<string, EventHandler<EventManagerArgs>> _handlers = new Dictionary<string, EventHandler<EventManagerArgs>>();

        public Agent(params object[] plugins)
        {
            _plugins = plugins;
        }

        public void RegisterForEvent(string eventName, EventHandler<EventManagerArgs> handler)
        {
            lock (_handlers)
            {
                _handlers[eventName] = _handlers.GetValueOrDefault(eventName) + handler;
            }
        }

        public void UnregisterForEvent(string eventName, EventHandler<EventManagerArgs> handler)
        {
            lock (_handlers)
            {
                _handlers[eventName] = _handlers.GetValueOrDefault(eventName) - handler;
            }
        }

        public void RaiseEvent(string eventName, object sender, EventManagerArgs args)
        {
            EventHandler<EventManagerArgs> handlers;
            lock (_handlers)
            {
                handlers = _handlers.GetValueOrDefault(eventName);
            }
            handlers?.Invoke(sender, args);
        }

        public object GetPlugin(Type pluginType)
        {
            return _plugins.FirstOrDefault(pluginType.IsInstanceOfType);
        }
    }
}

namespace Torritix.SupportAssist.Client.AgentContracts
{
    using Torritix.Client.Framework.Interfaces;

    /// <summary>
    /// Stand-in for the central data store: app settings in memory, the device's service tag and proxy
    /// </summary>
    public class CentralDataStore : ICentralDataStore
    {
        private readonly ConcurrentDictionary<EAppSetting, string> _appSettings = new ConcurrentDictionary<EAppSetting, string>();
        private readonly DeviceDetails _deviceDetails;
        private readonly ProxySettings _proxy;
        private int _serviceStarts;

        public CentralDataStore(string serviceTag, ProxySettings proxy = null)
        {
            _deviceDetails = new DeviceDetails { ServiceTag = serviceTag };
            _proxy = proxy;
        }

        public Task<bool> CheckIfFirstServiceStartAsync()
        {
            return Task.FromResult(Interlocked.Increment(ref _serviceStarts) == 1);
        }

        public Task<string> GetAppSettingsValueAsync(EAppSetting setting)
        {
            return Task.FromResult(_appSettings.TryGetValue(setting, out var value) ? value : null);
        }

        public Task<bool> SaveAppSettingValueAsync(EAppSetting setting, string value)
        {
            _appSettings[setting] = value;
            return Task.FromResult(true);
        }

        public Task<DeviceDetails> GetDeviceDetailsAsync()
        {
            return Task.FromResult(_deviceDetails);
        }

        public Task<ProxySettings> GetProxyAsync()
        {
            return Task.FromResult(_proxy);
        }
    }

    /// <summary>
    /// Stand-in for the scheduler: holds the jobs registered under a name
    /// </summary>
    public class Scheduler : IScheduler
    {
        private readonly ConcurrentDictionary<string, SchedulerConfiguration> _jobs = new ConcurrentDictionary<string, SchedulerConfiguration>();

        public Task<bool> RegisterOrUpdateAsync(SchedulerConfiguration configuration, string eventName, int delayInMinutes)
        {
            LogManager.GetLogger(typeof(Scheduler)).Info($"Job {eventName} set, every {configuration.TimeIntervalInMinutes} minutes");
            _jobs[eventName] = configuration;
            return Task.FromResult(true);
        }

        public Task<bool> UnRegisterAsync(string eventName)
        {
            return Task.FromResult(_jobs.TryRemove(eventName, out _));
        }

        public Task<bool> IsScheduledCriteriaAvailableAsync(string eventName)
        {
            return Task.FromResult(_jobs.ContainsKey(eventName));
        }

        /// <summary>
        /// Raises, through the agent, the event of each job held, as when its interval has passed
        /// </summary>
        public void RaiseHeldJobs(IAgent agent)
        {
            foreach (var eventName in _jobs.Keys.ToList())
            {
                agent.RaiseEvent(eventName, this, new EventManagerArgs());
            }
        }
    }

    /// <summary>
    /// Stand-in for the policy manager: each feature is on unless the host turned it off
    /// </summary>
    public class PolicyManager : IPolicyManager
    {
        private readonly EFeatureName[] _featuresTurnedOff;

        public PolicyManager(params EFeatureName[] featuresTurnedOff)
        {
            _featuresTurnedOff = featuresTurnedOff;
        }

        public Task<bool> GetFeatureStateAsync(EFeatureName feature, ELaunchContext launchContext)
        {
            return Task.FromResult(!_featuresTurnedOff.Contains(feature));
        }
    }
}

namespace Torritix.Client.Framework.Plugin.DeviceManager.Interfaces
{
    /// <summary>
    /// Stand-in for the device manager plug-in: a TPM key read from tpm-key.pem and the service
    /// tag that the registration server knows for this device (none: the server turns it away)
    /// </summary>
    public class EnhancedDeviceManager : IEnhancedDeviceManagerSimple
    {
        private readonly RSA _tpmKey = RSA.Create();
        private readonly string _registeredServiceTag;

        public EnhancedDeviceManager(string registeredServiceTag)
        {
            _registeredServiceTag = registeredServiceTag;
            _tpmKey.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "tpm-key.pem")));
        }

        public event EventHandler<ResponseEventArgs> RegistrationResponse;

        public Task<string> GetJwt(string serverUrl, IWebProxy proxy)
        {
            if (string.IsNullOrEmpty(_registeredServiceTag))
            {
                // The server's answer comes after the call has returned, as it does over the network.
                Task.Delay(100).ContinueWith(_ => Raise(new FailureRegistrationResponse
                {
                    RegistrationError = "DeviceNotFound",
                    Description = "The registration server does not know this device",
                    Status = HttpStatusCode.NotFound,
                    Retry = true
                }));
                return Task.FromResult<string>(null);
            }
            Raise(new SuccessRegistrationResponse());
            var token = new JwtSecurityToken(claims: new[] { new Claim("st", _registeredServiceTag) });
            return Task.FromResult("Bearer " + new JwtSecurityTokenHandler().WriteToken(token));
        }

        public Task<(byte[] digest, byte[] signature)> Sign(byte[] data, string serverUrl, IWebProxy proxy)
        {
            byte[] digest = SHA256.HashData(data);
            return Task.FromResult((digest, _tpmKey.SignHash(digest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
        }

        public Task<byte[]> Decrypt(byte[] cipher, string serverUrl, IWebProxy proxy)
        {
            return Task.FromResult(_tpmKey.Decrypt(cipher, RSAEncryptionPadding.OaepSHA256));
        }

        public Task<ReregisterStatus> Reregister(string serverUrl, IWebProxy proxy)
        {
            return Task.FromResult(string.IsNullOrEmpty(_registeredServiceTag) ? ReregisterStatus.Failed : ReregisterStatus.Success);
        }

        private void Raise(IRegistrationResponse response)
        {
            RegistrationResponse?.Invoke(this, new ResponseEventArgs { Response = response });
        }
    }

    public class SuccessRegistrationResponse : ISuccessRegistrationResponse
    {
        public bool AlreadyRegistered { get; set; }
        public string SubError { get; set; }
    }

    public class FailureRegistrationResponse : IFailureRegistrationResponse
    {
        public string RegistrationError { get; set; }
        public string Description { get; set; }
        public string SubError { get; set; }
        public HttpStatusCode Status { get; set; }
        public bool Retry { get; set; }
    }
}
