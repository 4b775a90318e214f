using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Common;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.Client.Framework.Common.Annotations;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.SupportAssist.Client.Plugin.TpmHelper
{
    /// <summary>
    /// Interface of Device manager handler
    /// </summary>
    public interface IDeviceManagerHandler
    {
        /// <summary>
        /// Task to call tpm registration
        /// </summary>
        /// <returns></returns>
        Task<bool> DoTpmRegistrationAsync();


        /// <summary>
        /// Get Signed Data
        /// </summary>
        /// <param name="data"> data to be signed</param>
        /// <returns></returns>
        Task<Tuple<string, string>> GetSignedDataAsync(string data);

        /// <summary>
        /// Gets Decrypted Data
        /// </summary>
        /// <param name="cipher">cipher which needs to be decrypted</param>
        /// <returns></returns>
        Task<string> GetDecryptedDataAsync(string cipher);

        /// <summary>
        /// Subscribe for tpm registration retry retry job
        /// </summary>
        void SubscribeForTpmRegistrationRetryJob();

        /// <summary>
        /// Unsubscribe for tpm registration retry retry job
        /// </summary>
        void UnsubscribeTpmRegistrationRetryJob();

        /// <summary>
        /// Retry Tpm registration
        /// </summary>
        /// <param name="sender">Sender of performing retry</param>
        /// <param name="e">Framework event argument</param>
        void RetryTpmRegistration(object sender, EventManagerArgs e);

        /// <summary>
        /// Check whether the Registration retry available
        /// </summary>
        /// <returns>true/false</returns>
        bool IsRetryEventExist();

        /// <summary>
        /// Re-registers SupportAssist
        /// </summary>
        Task<bool> ReregisterAsync();

        /// <summary>
        /// Check whether the tpm registration is in progress
        /// </summary>
        bool IsTpmRegistrationInProgress { get; }
    }

    /// <summary>
    /// Tpm Helper Plugin class
    /// </summary>
    [SupportedOSPlatform("windows")]
    [Plugin(PluginId, PluginName, Version = PluginVersion)]
    [Descriptor(Description = PluginDescription)]
    [Publisher(Name = PublisherCompany, Website = PublisherWebsite, Support = PublisherSupport)]
    [PublishedInterface(typeof(AgentContracts.ITpmHelper))]
    [PluginRequires(Id = "{7c9e6679-7425-40de-944b-e07fc1f90ae7}", Version = "1.0")]
    [PluginRequires(Id = "{07102f67-1231-47ea-81d1-e954ae73a8f9}", Version = "1.0")]
    [PluginRequires(Id = "{90fc112c-d4d6-48f7-8388-17bd13e16a38}", Version = "1.0")]
    public class TpmHelper : ITpmHelper
    {
        private const string PluginName = "TpmHelper";

        private const string PluginVersion = "1.0";

        private const string PluginId = "{C042327F-B84D-4318-B260-521B603D13EB}";

        private const string PluginDescription = "TpmHelper Plugin for SupportAssist";

        private const string PublisherCompany = "Torritix Inc.";

        private const string PublisherWebsite = "https://publisher.example";

        private const string PublisherSupport = "SupportAssist Client";

        /// <summary>
        /// Represents the Framework's plugin service instance
        /// </summary>
        private IPluginResolver _pluginResolver;

        /// <summary>
        /// Represents the TPM Helper plugin mode
        /// </summary>
        private bool _isPluginLoaded;

        /// <summary>
        /// Represents handler of Device Manager methods
        /// </summary>
        private IDeviceManagerHandler _deviceManagerHandler;

        /// <summary>
        /// Represents tpm registration manual reset event
        /// </summary>
        private ManualResetEvent _tpmRegistrationManualResetEvent;

        /// <summary>
        /// Contains agent details
        /// </summary>
        public static IAgent Agent { get; private set; }

        /// <summary>
        /// contains service provider
        /// </summary>
        public static IServiceProvider DependencyContainer { get; set; }

        /// <summary>
        /// Gets the Central Data Store.
        /// </summary>
        public ICentralDataStore CentralDataStore
        {
            get
            {
                // Resolved again on every access through the plugin resolver. This throws if it is
                // used before startup has assigned _pluginResolver.
                return _pluginResolver.GetInternalPlugin(Agent, typeof(ICentralDataStore)) as ICentralDataStore;
            }
        }

        /// <summary>
        /// Gets the scheduler.
        /// </summary>
        public IScheduler Scheduler
        {
            get { return _pluginResolver.GetInternalPlugin(Agent, typeof(IScheduler)) as IScheduler; }
        }

        /// <summary>
        /// Gets the AR policy manager.
        /// </summary>
        public IPolicyManager PolicyManager
        {
            get { return _pluginResolver.GetInternalPlugin(Agent, typeof(IPolicyManager)) as IPolicyManager; }
        }

        /// <summary>
        /// Logger instance
        /// </summary>
        private readonly ILogger _logger = LogManager.GetLogger(typeof(TpmHelper));

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="agent">Contains agent details</param>
        public TpmHelper(IAgent agent)
        {
            Agent = agent;
            // Both static members are replaced on every construction, so the last TpmHelper
            // created determines the Agent and container that all instances see.
            DependencyContainer = DependencyResolver.GetInstance().InitializeDependencies;
        }


        /// <summary>
        /// Gets the agent plugin information
        /// </summary>
        /// <returns>The agent plugin info</returns>
        public AgentPluginInfo GetAgentPluginInfo()
        {
            return new AgentPluginInfo
            {
                PluginName = PluginName,
                PluginGuid = new Guid(PluginId),
                PluginVersion = PluginVersion,
                PluginDescription = PluginDescription,
                PluginApiVersion = PluginVersion,
                PluginEnabled = _isPluginLoaded
            };
        }

        /// <summary>
        /// Start's TPM Helper plugin
        /// </summary>
        public void OnStartPlugin()
        {
            // Startup runs on a thread-pool task so the agent's start call returns at once. Until
            // it completes, _pluginResolver and _deviceManagerHandler are null, so calls arriving
            // earlier fail inside their try blocks and return null or false.
            Task.Run(() => StartTpmHelperPlugin()); // No need to wait for completion

        }

        /// <summary>
        /// Stop's the plugin
        /// </summary>
        public void OnStopPlugin()
        {
            _logger.Info("TpmHelper Plugin stopped");
        }

        /// <summary>
        /// Get Service type
        /// </summary>
        /// <returns></returns>
        public Task<EServiceType> GetServiceTypeAsync()
        {
            return Task.Run(() =>
            {
                return EServiceType.TpmHelperService;
            });
        }

        /// <summary>
        /// Runs once per service start. On the first start it resets retry state and tries
        /// registration if not yet registered. On later starts it only re-subscribes to an existing
        /// scheduled retry.
        /// </summary>
        private void StartTpmHelperPlugin()
        {
            try
            {
                _logger.Info("Initializing TPM Helper Plugin.");
                _pluginResolver = DependencyContainer.GetService<IPluginResolver>();
                _deviceManagerHandler = DependencyContainer.GetService<IDeviceManagerHandler>();
                _tpmRegistrationManualResetEvent = new ManualResetEvent(false);

                // Both values are read before branching. Registration is attempted only on a first
                // start with no stored registered flag.
                bool isFirstServiceStart = CentralDataStore.CheckIfFirstServiceStartAsync().GetAsyncResult<bool>();
                bool isRegistered = CentralDataStore.GetAppSettingsValueAsync(EAppSetting.IsTpmRegistered).GetAsyncResult<string>().GetBoolValueFromString();

                if (isFirstServiceStart)
                {
                    if (!isRegistered)
                    {
                        _logger.Info("Setting retry count to 0 and attempting tpm registration");
                        //Resetting registration retry count incase not reset from previous execution
                        CentralDataStore.SaveAppSettingValueAsync(EAppSetting.TpmRegistrationRetryCount, "0").GetAsyncResult<bool>();

                        //Clean existing retry policy and or job. 
                        Scheduler.UnRegisterAsync(EScheduleEventName.HalfHourTpmRegistrationRetryJob.ToString()).GetAsyncResult<bool>();

                        //Attempt tpm registration
                        _deviceManagerHandler.DoTpmRegistrationAsync().GetAsyncResult<bool>();
                    }

                    // Reset on every first start, whether or not registration was attempted.
                    CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IsSADMInvokedByClient, "0").GetAsyncResult<bool>();
                }
                else
                {
                    // The retry event handler is wired up again only when the scheduler still
                    // holds criteria for the retry event, because subscriptions do not survive a
                    // restart.
                    bool isScheduledCriteriaAvailable = Scheduler.IsScheduledCriteriaAvailableAsync(EScheduleEventName.HalfHourTpmRegistrationRetryJob.ToString()).GetAsyncResult<bool>();
                    if (isScheduledCriteriaAvailable)
                    {
                        // Unregistering first keeps RetryTpmRegistration from being subscribed
                        // twice if this path runs again.
                        Agent.UnregisterForEvent(EScheduleEventName.HalfHourTpmRegistrationRetryJob.ToString(), _deviceManagerHandler.RetryTpmRegistration); //To prevent duplicate subscription
                        Agent.RegisterForEvent(EScheduleEventName.HalfHourTpmRegistrationRetryJob.ToString(), _deviceManagerHandler.RetryTpmRegistration); //To perform retry tpm registration
                    }
                }

            }
            catch (Exception exception)
            {
                _logger.Error("Error occurred while initializing Tpm helper plugin : " + exception.Message);
            }
            finally
            {
                // Runs even when startup throws, so callers waiting in CheckTpmStatus are always
                // released. Disposing and nulling after Set makes later checks skip the wait
                // entirely.
                _tpmRegistrationManualResetEvent.Set();
                _tpmRegistrationManualResetEvent.Dispose();
                _tpmRegistrationManualResetEvent = null;
                // Set even after a startup error, so GetAgentPluginInfo reports the plugin as
                // enabled whenever initialization has run to the end, whatever its outcome.
                _isPluginLoaded = true;
                _logger.Info("Initializing TPM Helper Plugin. Completed.");
            }
        }

        /// <summary>
        /// Get Signed Data
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<string> GetSignedDataAsync(string data)
        {
            try
            {
                var tuple = await _deviceManagerHandler.GetSignedDataAsync(data);
                // Only the second tuple element goes back to callers. A null tuple yields null,
                // and so does any exception.
                return tuple?.Item2;
            }
            catch (Exception exception)
            {
                _logger.Error("Error occurred while getting sign data from Tpm: " + exception.Message);
                return null;
            }
        }


        /// <summary>
        /// Get decrypted data
        /// </summary>
        /// <param name="cipher"></param>
        /// <returns></returns>
        public async Task<string> GetDecryptedDataAsync(string cipher)
        {
            try
            {
                return await _deviceManagerHandler.GetDecryptedDataAsync(cipher);
            }
            catch (Exception exception)
            {
                _logger.Error("Error occurred while getting decrypted data from Tpm:" + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Check Tpm status
        /// </summary>
        public Task<(bool isTpmRegistered, bool isTpmRegistrationRetrySet)> CheckTpmStatusAsync(bool isForceRetry = false)
        {
            return Task.Run(() =>
            {
                return CheckTpmStatus(isForceRetry);
            });
        }

        /// <summary>
        /// Disable Tpm
        /// </summary>
        public Task DisableTpmStatusAsync()
        {
            return Task.Run(() =>
            {
                DisableTpmStatus();
            });
        }

        /// <summary>
        /// Failures from the handler are logged and reported as false, never thrown.
        /// </summary>
        public async Task<bool> ReRegisterAsync()
        {
            try
            {
                return await _deviceManagerHandler.ReregisterAsync();
            }
            catch (Exception exception)
            {
                _logger.Error("Error occurred while calling TPM Reregister:" + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Disable Tpm
        /// </summary>
        private void DisableTpmStatus()
        {
            try
            {
                _logger.Info("Disabling Tpm registration flag and setting retry expired");
                // Stored as the string "false", which is read back through GetBoolValueFromString.
                CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IsTpmRegistered, "false").GetAsyncResult<bool>();
                // Storing the Expired value in the retry count, together with removing the retry
                // job, stops further scheduled retries until the count is reset at a later first
                // start.
                CentralDataStore.SaveAppSettingValueAsync(EAppSetting.TpmRegistrationRetryCount, ((int)RegistrationRetriedCount.Expired).ToString()).GetAsyncResult<bool>();
                _deviceManagerHandler.UnsubscribeTpmRegistrationRetryJob();
            }
            catch (Exception e)
            {
                _logger.Error("Error occurred while disabling Tpm: " + e.Message);
            }
        }

        /// <summary>
        /// Gets TPM Status
        /// </summary>
        /// <returns>Tpm registration status and whether a registration retry is set</returns>
        private (bool isTpmRegistered, bool isTpmRegistrationRetrySet) CheckTpmStatus(bool isForceRetry = false)
        {
            bool isTpmRegistered = false;
            bool isTpmRegistrationRetrySet = false;
            try
            {
                // The policy check comes before any wait or store access, so a disabled feature
                // returns at once without blocking on startup.
                bool isFeatureEnabled = PolicyManager.GetFeatureStateAsync(EFeatureName.Tpm,
                    ELaunchContext.GetTpmStatus).GetAsyncResult();
                if (!isFeatureEnabled)
                {
                    _logger.Info("Tpm feature is disabled");
                    return (isTpmRegistered, isTpmRegistrationRetrySet);
                }

                _logger.Info($"Checking TPM Status | Force : {isForceRetry}");
                // Blocks status checks until StartTpmHelperPlugin finishes, at most three minutes.
                // The event is set, disposed and nulled in that method's finally block, so the
                // null-conditional skips the wait once startup is done. A check that reads the
                // field just before it is nulled finds it disposed.
                try
                {
                    _tpmRegistrationManualResetEvent?.WaitOne(TimeSpan.FromMinutes(3));
                }
                catch (ObjectDisposedException)
                {
                    // Disposed only after it was set: startup is done.
                }
                isTpmRegistered = CentralDataStore.GetAppSettingsValueAsync(EAppSetting.IsTpmRegistered).GetAsyncResult<string>().GetBoolValueFromString();
                var tpmRegTaskAvailable = Scheduler.IsScheduledCriteriaAvailableAsync(EScheduleEventName.HalfHourTpmRegistrationRetryJob.ToString()).GetAsyncResult();

                bool isTpmRegInProgress = _deviceManagerHandler.IsTpmRegistrationInProgress;

                // A retry counts as set either when a scheduled retry job exists or when a
                // registration is running right now.
                isTpmRegistrationRetrySet = tpmRegTaskAvailable || isTpmRegInProgress;
                if (isTpmRegistrationRetrySet)
                {
                    _logger.Info($"Tpm registration retry job exist: {tpmRegTaskAvailable}, Tpm registration in progress: {isTpmRegInProgress}");
                }

                // A forced retry runs only when the device is not registered. It registers
                // synchronously on the calling task and replaces the stored result with the
                // outcome of this attempt.
                if (!isTpmRegistered && isForceRetry)
                {
                    isTpmRegistered = _deviceManagerHandler.DoTpmRegistrationAsync().GetAsyncResult();
                    // After a forced attempt, no retry is reported. On success none is needed, and
                    // on failure retries are ended just below.
                    isTpmRegistrationRetrySet = false;

                    if (!isTpmRegistered)
                    {
                        _logger.Info("Tpm registration failed after force retry. Setting retry expired");
                        // A failed forced attempt ends the retry cycle, in the same way
                        // DisableTpmStatus does, but it leaves IsTpmRegistered untouched.
                        CentralDataStore.SaveAppSettingValueAsync(EAppSetting.TpmRegistrationRetryCount, ((int)RegistrationRetriedCount.Expired).ToString()).GetAsyncResult();
                        _deviceManagerHandler.UnsubscribeTpmRegistrationRetryJob();
                    }
                }

                _logger.Info($"Tpm status: {isTpmRegistered}, isRetrySet: {isTpmRegistrationRetrySet}");
                return (isTpmRegistered, isTpmRegistrationRetrySet);
            }
            catch (Exception exception)
            {
                _logger.Error("Error occurred while attempting Tpm registration: " + exception.Message);
                return (isTpmRegistered, isTpmRegistrationRetrySet);
            }
        }
    }
}
