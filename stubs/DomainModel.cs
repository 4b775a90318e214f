// Stands in for the client agent's domain model assembly: the enums, the scheduler
// configuration, the device details and the proxy settings that the plug-in names.
using System.Collections.Generic;

namespace Torritix.SupportAssist.Client.DomainModel
{
    public enum EAppSetting
    {
        IsTpmRegistered,
        TpmRegistrationRetryCount,
        TpmReregisterAttempts,
        IsSADMInvokedByClient
    }

    public enum EScheduleEventName
    {
        HalfHourTpmRegistrationRetryJob
    }

    /// <summary>
    /// Stored in the retry count to stop retries: not below the cap of six attempts
    /// </summary>
    public enum RegistrationRetriedCount
    {
        Expired = 6
    }

    public enum EServiceType
    {
        TpmHelperService
    }

    public enum EFeatureName
    {
        Tpm,
        TpmHelper
    }

    public enum ELaunchContext
    {
        Startup,
        GetTpmStatus
    }

    public enum ETpmHelperEvents
    {
        OnRegistrationSucceeded
    }

    public enum PrimaryTriggerCondition
    {
        Time
    }

    public enum SecondaryTriggerCondition
    {
        RunTaskOnStartupIfTimeOver
    }

    public class SchedulerConfiguration
    {
        public PrimaryTriggerCondition PrimaryTriggerCondition { get; set; }
        public List<SecondaryTriggerCondition> SecondaryTriggerConditions { get; set; }
        public int TimeIntervalInMinutes { get; set; }
    }

    public class DeviceDetails
    {
        public string ServiceTag { get; set; }
    }

    public class ProxySettings
    {
        public string Address { get; set; }
    }
}
