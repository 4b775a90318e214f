using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Plugin.DeviceManager.Interfaces;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.Utilities.KeyCodeConverters;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.SupportAssist.Client.Plugin.TpmHelper
{

    /// <summary>
    /// Class to handle Tpm operations
    /// </summary>
    public class DeviceManagerHandler : IDeviceManagerHandler
    {
        private readonly ILogger _logger = LogManager.GetLogger(typeof(DeviceManagerHandler));
        private readonly IPluginResolver _pluginResolver;
        private readonly IEncryptionDecryption _encryptionDecryption;

        /// <summary>
        /// ICentralDataStore plugin instance
        /// </summary>
        private ICentralDataStore CentralDataStore => _pluginResolver.GetInternalPlugin(TpmHelper.Agent, typeof(ICentralDataStore)) as ICentralDataStore;

        /// <summary>
        /// IScheduler plugin instance
        /// </summary>
        private IScheduler Scheduler => _pluginResolver.GetInternalPlugin(TpmHelper.Agent, typeof(IScheduler)) as IScheduler;

        /// <summary>
        /// IPolicyManager plugin instance
        /// </summary>
        private IPolicyManager PolicyManager => _pluginResolver.GetInternalPlugin(TpmHelper.Agent, typeof(IPolicyManager)) as IPolicyManager;

        /// <summary>
        /// IEnhancedDeviceManagerSimple plugin instance
        /// </summary>
        private IEnhancedDeviceManagerSimple DeviceManager => _pluginResolver.GetExternalPlugin(TpmHelper.Agent, typeof(IEnhancedDeviceManagerSimple)) as IEnhancedDeviceManagerSimple;

        /// <summary>
        /// Dellapi end point url
        /// </summary>
        private string _serverUrl;

        /// <summary>
        /// Property to get Dellapi end point url
        /// </summary>
        private string ServerUrl
        {
            get
            {
                if (_serverUrl == null)
                {
                    _serverUrl = GetServerUrl();
                }

                return _serverUrl;
            }
        }

        /// <summary>
        /// Tpm registration status
        /// </summary>
        private bool _isRegistrationInProgress = false;

        /// <summary>
        /// Gets whether the Tpm registration is in progress or not
        /// </summary>
        public bool IsTpmRegistrationInProgress => _isRegistrationInProgress;


        /// <summary>
        /// Response Event used for waiting on null jwt string (failed to get jwt string)
        /// wait is setted for 3000 ms with reset event
        /// </summary>
        private AutoResetEvent _responseEvent = null;

        /// <summary>
        /// Creates the Tpm operations handler
        /// </summary>
        /// <param name="pluginResolver">Plugin resolver</param>
        /// <param name="encryptionDecryption">Encryption/decryption helper</param>
        public DeviceManagerHandler(IPluginResolver pluginResolver, IEncryptionDecryption encryptionDecryption)
        {
            this._pluginResolver = pluginResolver;
            this._encryptionDecryption = encryptionDecryption;

        }

        /// <summary>
        /// Does Tpm registration, marks retry if not succeded
        /// </summary>
        /// <returns>Tpm registration status</returns>
        public async Task<bool> DoTpmRegistrationAsync()
        {
            // Set before any check so the failure and exception handlers, which act only while
            // this flag is true, schedule retries for this run.
            _isRegistrationInProgress = true;

            try
            {
                //Check if feture is enabled
                if (!PolicyManager.GetFeatureStateAsync(EFeatureName.TpmHelper, ELaunchContext.Startup).GetAsyncResult(false))
                {
                    _logger.Info("Tpm feature is disabled, aborting Tpm registration");
                    //Unsubscribe for Retry
                    UnsubscribeTpmRegistrationRetryJob();
                    return false;
                }

                //chack if Tpm registration is already done
                bool isTpmRegisteredInApplication = CentralDataStore.GetAppSettingsValueAsync(EAppSetting.IsTpmRegistered).GetAsyncResult(false).GetBoolValueFromString();
                if (isTpmRegisteredInApplication)
                {
                    _logger.Info("Tpm registration is already done");
                    //Unsubscribe for Retry if available                    
                    UnsubscribeTpmRegistrationRetryJob();
                    return true;
                }

                // A missing or unparsable count is taken as the number GetIntFromString gives
                // back. The count is saved before the attempt, so each attempt counts even if it
                // then throws.
                int tpmRegistrationRetryCount = CentralDataStore.GetAppSettingsValueAsync(EAppSetting.TpmRegistrationRetryCount).GetAsyncResult(false).GetIntFromString();
                // Six stored attempts is the cap. A count of 6 or more stops retries and removes
                // the job.
                if (tpmRegistrationRetryCount >= 6)
                {
                    _logger.Info($"Tpm registration retry limit exceeded, retry count : {tpmRegistrationRetryCount}");
                    //Unsubscribe for Retry if available 
                    UnsubscribeTpmRegistrationRetryJob();
                    //retry limt exceeded, do not retry
                    return false;
                }

                //Save the count
                tpmRegistrationRetryCount++;
                CentralDataStore.SaveAppSettingValueAsync(EAppSetting.TpmRegistrationRetryCount, tpmRegistrationRetryCount.ToString()).GetAsyncResult(false);

                _logger.Info($"Trying to do Tpm registration, retry count {tpmRegistrationRetryCount}");

                //Register to Tpm Helper
                IEnhancedDeviceManagerSimple enhancedDeviceManager = DeviceManager;
                if (enhancedDeviceManager == null)
                {
                    _logger.Error("DeviceManager plugin is null, subscribing for retry job");
                    //Subscribe for Tpm retry (here event will be repeated)
                    SubscribeForTpmRegistrationRetryJob();
                    return false;
                }

                // Removing the handler first keeps it attached once, however many times this path
                // runs.
                enhancedDeviceManager.RegistrationResponse -= OnRegistrationResponse;
                enhancedDeviceManager.RegistrationResponse += OnRegistrationResponse;

                var jwtString = await enhancedDeviceManager.GetJwt(ServerUrl, GetDeviceProxy());
                // The plugin can report failure through the RegistrationResponse event instead of
                // a token. Waiting up to 3000 ms lets that handler log the failure and set up a
                // retry while the flag is still true. The handler signals _responseEvent to end
                // the wait early.
                if (string.IsNullOrEmpty(jwtString))
                {
                    _logger.Error($"JWT string is null/empty.");
                    _responseEvent = new AutoResetEvent(false);
                    _responseEvent.WaitOne(3000);
                    // The field is cleared before Dispose so a late handler mostly finds null; one
                    // that read it just before finds it disposed and lets it be.
                    var responseEvent = _responseEvent;
                    _responseEvent = null;
                    responseEvent.Dispose();
                    return false;
                }
                bool isJwtAndServicetagValidated = ValidateJwtServiceTag(jwtString);
                if (isJwtAndServicetagValidated)
                {
                    _logger.Info($"TPM registration successful");

                    //Save the result
                    CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IsTpmRegistered, "true").GetAsyncResult(false);
                    //Unsubscribe for Retry if available
                    UnsubscribeTpmRegistrationRetryJob();
                    // Cleared before the success event is raised, so handlers of that event see no
                    // registration in progress.
                    _isRegistrationInProgress = false;
                    //raise event
                    TpmHelper.Agent.RaiseEvent(ETpmHelperEvents.OnRegistrationSucceeded.ToString(), this, new EventManagerArgs());
                }
                else
                {
                    _logger.Error($"JWT validation failed, subscribing for retry job");
                    //Subscribe for Retry 
                    SubscribeForTpmRegistrationRetryJob();
                }
                // Both outcomes are returned as is. Retries were already scheduled above, or in
                // the catch path none are.
                return isJwtAndServicetagValidated;
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while doing TPM registration : " + ex.Message);
                return false;
            }
            finally
            {
                // Always cleared, including after a thrown error or an early return.
                _isRegistrationInProgress = false;
            }
        }

        /// <summary>
        /// Signs the data with Tpm (base64 encoded), Sign api
        /// </summary>
        /// <param name="data">Data to be signed</param>
        /// <returns>Base64 encoded digest and signature</returns> 
        public async Task<Tuple<string, string>> GetSignedDataAsync(string data)
        {
            try
            {
                //Register to Tpm Helper
                IEnhancedDeviceManagerSimple enhancedDeviceManager = DeviceManager;
                if (enhancedDeviceManager == null)
                {
                    _logger.Error("DeviceManager plugin is null, while calling Sign Api");
                    return null;
                }

                // Clearing the flag stops registration failures raised during signing from
                // scheduling registration retries.
                _isRegistrationInProgress = false;
                enhancedDeviceManager.RegistrationResponse -= OnRegistrationResponse;
                enhancedDeviceManager.RegistrationResponse += OnRegistrationResponse;

                // The digest and signature are sent back Base64 encoded. Null or a missing part
                // means failure.
                byte[] dataToSign = Encoding.UTF8.GetBytes(data);
                var (digest, signature) = await enhancedDeviceManager.Sign(dataToSign, ServerUrl, GetDeviceProxy());
                if (digest == null || signature == null)
                {
                    _logger.Error("Tpm digest or signature is null");
                    return null;
                }
                else
                {
                    return Tuple.Create(Convert.ToBase64String(digest), Convert.ToBase64String(signature));
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error occured while Signing data with Tpm " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Decrypts the encoded cipher, base64 encoded
        /// </summary> 
        /// <param name="cipher">Encrypted data to be decrypted</param>
        /// <returns>Base64 format Decrypted data</returns>
        public async Task<string> GetDecryptedDataAsync(string cipher)
        {
            try
            {
                //Register to Tpm Helper
                IEnhancedDeviceManagerSimple enhancedDeviceManager = DeviceManager;
                if (enhancedDeviceManager == null)
                {
                    _logger.Error("DeviceManager plugin is null, while calling Decrypt Api");
                    return null;
                }

                _isRegistrationInProgress = false;
                enhancedDeviceManager.RegistrationResponse -= OnRegistrationResponse;
                enhancedDeviceManager.RegistrationResponse += OnRegistrationResponse;

                // A cipher that is not valid Base64 throws here and the method returns null.
                var decrypted = await enhancedDeviceManager.Decrypt(Convert.FromBase64String(cipher), ServerUrl, GetDeviceProxy());
                if (decrypted == null)
                {
                    _logger.Error("Tpm decrypted result is null");
                    return null;
                }
                else
                {
                    return Convert.ToBase64String(decrypted);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error occured while decrypting data with Tpm " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Executes Re-registration API
        /// </summary>
        /// <returns>True if successful re-registration</returns>
        public async Task<bool> ReregisterAsync()
        {
            try
            {
                int attemptCount = CentralDataStore.GetAppSettingsValueAsync(EAppSetting.TpmReregisterAttempts).GetAsyncResult(false).GetIntFromString();
                // Re-registration has its own counter with the same cap of six. It is never reset
                // here.
                if (attemptCount >= 6)
                {
                    _logger.Info($"Tpm Re-registration attempts limit exceeded, count : {attemptCount}");
                    //retry limt exceeded, do not retry
                    return false;
                }

                //Save reregistration count
                attemptCount++;
                CentralDataStore.SaveAppSettingValueAsync(EAppSetting.TpmReregisterAttempts, attemptCount.ToString()).GetAsyncResult(false);

                //Register to Tpm Helper
                IEnhancedDeviceManagerSimple enhancedDeviceManager = DeviceManager;
                if (enhancedDeviceManager == null)
                {
                    _logger.Error("DeviceManager plugin is null, while attempting Tpm Re-Register");
                    return false;
                }

                _isRegistrationInProgress = false;
                enhancedDeviceManager.RegistrationResponse -= OnRegistrationResponse;
                enhancedDeviceManager.RegistrationResponse += OnRegistrationResponse;

                var status = await enhancedDeviceManager.Reregister(ServerUrl, GetDeviceProxy());
                _logger.Info($"Tpm Reregister Attempt count: {attemptCount}, completed with status : {status}");

                // NoReregistration also counts as success, since nothing had to be done.
                if (status == ReregisterStatus.Success || status == ReregisterStatus.NoReregistration)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while calling Tpm Reregister " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Subscribing to Retry job, this method will do the following
        ///     * Register retry event
        ///     * Unsubscribe and subscribe event
        ///     * Check the retry limit, if execeeded unsubscribe
        ///     
        /// Note : If the retry attempts is already execeded 6 times (0 -> starting 6 attempts)
        /// unsubscribe the event and do not subscribe
        /// </summary>
        public void SubscribeForTpmRegistrationRetryJob()
        {
            int tpmRegistrationRetryCount = CentralDataStore.GetAppSettingsValueAsync(EAppSetting.TpmRegistrationRetryCount).GetAsyncResult(false).GetIntFromString();
            // The same cap as DoTpmRegistrationAsync. The count is read again because the event
            // handlers also call this method.
            if (tpmRegistrationRetryCount >= 6)
            {
                _logger.Error($"Tpm registration retry limit exceeded, retry count : {tpmRegistrationRetryCount}, UnRegistering retry event");
                //Unsubscribe for Retry 
                UnsubscribeTpmRegistrationRetryJob();
                //retry limt exceeded, do not retry
                return;
            }

            //Create schedule criteria
            SchedulerConfiguration taskSchedulerConfig = new SchedulerConfiguration
            {
                PrimaryTriggerCondition = PrimaryTriggerCondition.Time,
                SecondaryTriggerConditions = new List<SecondaryTriggerCondition>
                {
                    //If system restarted, run since time was oevr
                    SecondaryTriggerCondition.RunTaskOnStartupIfTimeOver
                },
                TimeIntervalInMinutes = 30 //Once in half an hour
            };

            //Schedule/Re-Schedule retry event
            Scheduler.RegisterOrUpdateAsync(taskSchedulerConfig, EScheduleEventName.HalfHourTpmRegistrationRetryJob.ToString(), 0).GetAsyncResult(false);

            //Clear the previous event registration 
            TpmHelper.Agent.UnregisterForEvent(EScheduleEventName.HalfHourTpmRegistrationRetryJob.ToString(), RetryTpmRegistration);

            //Register the new event
            TpmHelper.Agent.RegisterForEvent(EScheduleEventName.HalfHourTpmRegistrationRetryJob.ToString(), RetryTpmRegistration);
        }

        /// <summary>
        /// Retries Tpm registration
        /// </summary>
        /// <param name="sender">instance of the plugin</param>
        /// <param name="e">Event manager args</param>
        public void RetryTpmRegistration(object sender, EventManagerArgs e)
        {
            _logger.Info("Retrying Tpm registration as part of HalfHourTpmRegistrationRetryJob");
            //Unsubscribe to retry event, in case if retry need we register again
            UnsubscribeTpmRegistrationRetryJob();

            // Blocks the scheduler event thread until the attempt finishes.
            DoTpmRegistrationAsync().GetAsyncResult(false);
        }

        /// <summary>
        /// Unsubscribe Tpm Registration retry event
        /// </summary>
        public void UnsubscribeTpmRegistrationRetryJob()
        {
            _logger.Debug("UnSubscribing Tpm Registration Retry Job");
            //Unregister retry event
            TpmHelper.Agent.UnregisterForEvent(EScheduleEventName.HalfHourTpmRegistrationRetryJob.ToString(), RetryTpmRegistration);

            //Remove event if registred
            Scheduler.UnRegisterAsync(EScheduleEventName.HalfHourTpmRegistrationRetryJob.ToString()).GetAsyncResult(false);
        }

        /// <summary>
        /// Does the registration response/result handling
        /// </summary>
        /// <param name="sender">instance of the plugin</param>
        /// <param name="eventArgs">Response of the plugin registration request</param>
        private void OnRegistrationResponse(object sender, ResponseEventArgs eventArgs)
        {
            try
            {
                _logger.Debug("OnRegistartion Response event invoked ");


                IRegistrationResponse response = eventArgs.Response;

                if (response is ISuccessRegistrationResponse successResponse)
                {
                    _logger.Info($"Tpm Success Response received with AlreadyRegistered : {successResponse.AlreadyRegistered} , " +
                        $"SubError : {successResponse.SubError}");
                }
                else if (response is IFailureRegistrationResponse failureResponse)
                {
                    HandleFailureResponse(failureResponse);
                }
                else if (response is IExceptionRegistrationResponse exceptionResponse)
                {
                    HandleExceptionResponse(exceptionResponse);
                }
                else
                {
                    _logger.Error("Unknown response type received from DeviceManager plugin, " + response.GetType().Name + " ");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while processing registration response from DeviceManager plugin : " + ex.Message);
            }
            finally
            {
                // Ends the 3000 ms wait in DoTpmRegistrationAsync early. Null when no one is
                // waiting.
                try
                {
                    _responseEvent?.Set();
                }
                catch (ObjectDisposedException)
                {
                    // The wait has just timed out and disposed it: there is nothing left to end.
                }
            }
        }

        private void HandleFailureResponse(IFailureRegistrationResponse failureResponse)
        {
            _logger.Error($"Tpm Failure Response received with RegistrationError : {failureResponse.RegistrationError} , Description : {failureResponse.Description} ," +
                $"SubError : {failureResponse.SubError} , HttpStatusCode : {failureResponse.Status} , Retry : {failureResponse.Retry}");

            // Only a registration run started by DoTpmRegistrationAsync is retried. Sign, decrypt
            // and re-register clear this flag first.
            if (_isRegistrationInProgress)
            {
                if (failureResponse.Retry)
                {
                    //Subscribe for Retry 
                    //Retrying only the user initiated registration
                    SubscribeForTpmRegistrationRetryJob();
                }
                else
                {
                    //unsubscribe, currently no scenario for this.
                    UnsubscribeTpmRegistrationRetryJob();
                }
            }
        }

        private void HandleExceptionResponse(IExceptionRegistrationResponse exceptionResponse)
        {
            _logger.Error($"Tpm Exception Response received, Retry : {exceptionResponse.Retry}");
            int index = 0;
            foreach (var ex in exceptionResponse.Exceptions.InnerExceptions)
            {
                _logger.Error($"Exception {++index}: {ex.Message}");
            }

            // Uses the same in-progress rule as failure responses.
            if (_isRegistrationInProgress)
            {
                if (exceptionResponse.Retry)
                {
                    //Subscribe for Retry 
                    //Retrying only the user initiated registration
                    SubscribeForTpmRegistrationRetryJob();
                }
                else
                {
                    //unsubscribe, currently no scenario for this.
                    UnsubscribeTpmRegistrationRetryJob();
                }
            }
        }

        /// <summary>
        /// Validates that the service tag in the JWT matches the device service tag
        /// </summary>
        /// <param name="jwtString">JWT string, optionally with bearer prefix</param>
        /// <returns>True if the service tags match</returns>
        private bool ValidateJwtServiceTag(string jwtString)
        {
            try
            {
                //remove bearer
                if(jwtString.StartsWith("Bearer ",StringComparison.OrdinalIgnoreCase))                {
                    // For example "bearer abc.def.ghi" becomes "abc.def.ghi". The prefix check
                    // ignores case.
                    jwtString = jwtString.Substring("Bearer ".Length).Trim(); // Remove the "Bearer " prefix
                }
                //check null or empty, just to avoid same.
                if(string.IsNullOrEmpty(jwtString))
                {
                    _logger.Error("JWT string is null/empty after removing bearer");
                    return false;
                }    
                var handler = new JwtSecurityTokenHandler();
                // Reads the token without checking its signature. Only the "st" claim is compared.
                var decodedJwt = handler.ReadJwtToken(jwtString);
                if (decodedJwt == null)
                {
                    _logger.Error("DecodedJwt is null");
                    return false;
                }
                if (decodedJwt.Claims == null)
                {
                    _logger.Error("DecodedJwt claims are null");
                    return false;
                }
                // The claim name match ignores case. A missing claim gives null.
                var serviceTag = decodedJwt.Claims.FirstOrDefault(c => c.Type.Equals("st", StringComparison.InvariantCultureIgnoreCase))?.Value;
                var deviceDetails = CentralDataStore.GetDeviceDetailsAsync().GetAsyncResult(false);
                var deviceServiceTag = deviceDetails?.ServiceTag;

                // This is an ordinal comparison that is case sensitive. A token without a service
                // tag never passes, even when the device details have none either.
                if (string.IsNullOrEmpty(serviceTag) || !string.Equals(serviceTag, deviceServiceTag))
                {
                    _logger.Error($"JWT validation failed, Jwt st: {serviceTag} and SA st: {deviceServiceTag} ");
                    return false;
                }
                else
                {
                    return true;
                }

            }
            catch (Exception ex)
            {
                _logger.Error("Exception occurred while validating JWT : " + ex.Message);
                return false;
            }
        }
        public bool IsRetryEventExist()
        {
            return Scheduler.IsScheduledCriteriaAvailableAsync(EScheduleEventName.HalfHourTpmRegistrationRetryJob.ToString()).GetAsyncResult(false);
        }

        private string GetServerUrl()
        {
            string tpmHelperServerUrl = DependencyResolver.EndPointsConfiguration["CoreServiceServer"];
            // The endpoint is stored encrypted in endPoints.json and decrypted with the access
            // provider key. The result is cached by ServerUrl.
            return _encryptionDecryption.DecryptString(tpmHelperServerUrl, TorritixServerAccessProvider.AccessProviderKey);
        }
        private IWebProxy GetDeviceProxy()
        {
            return ProxyUtility.ConvertProxyToWebProxy(CentralDataStore.GetProxyAsync().GetAsyncResult(false));
        }
    }
}
