// Stands in for the client agent's contracts assembly: the plug-in's published interface and the
// interfaces of the agent's own plug-ins that it calls.
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.SupportAssist.Client.AgentContracts
{
    public interface ITpmHelper
    {
        AgentPluginInfo GetAgentPluginInfo();
        void OnStartPlugin();
        void OnStopPlugin();
        Task<EServiceType> GetServiceTypeAsync();
        Task<string> GetSignedDataAsync(string data);
        Task<string> GetDecryptedDataAsync(string cipher);
        Task<(bool isTpmRegistered, bool isTpmRegistrationRetrySet)> CheckTpmStatusAsync(bool isForceRetry = false);
        Task DisableTpmStatusAsync();
        Task<bool> ReRegisterAsync();
    }

    public interface ICentralDataStore
    {
        Task<bool> CheckIfFirstServiceStartAsync();
        Task<string> GetAppSettingsValueAsync(EAppSetting setting);
        Task<bool> SaveAppSettingValueAsync(EAppSetting setting, string value);
        Task<DeviceDetails> GetDeviceDetailsAsync();
        Task<ProxySettings> GetProxyAsync();
    }

    public interface IScheduler
    {
        Task<bool> RegisterOrUpdateAsync(SchedulerConfiguration configuration, string eventName, int delayInMinutes);
        Task<bool> UnRegisterAsync(string eventName);
        Task<bool> IsScheduledCriteriaAvailableAsync(string eventName);
    }

    public interface IPolicyManager
    {
        Task<bool> GetFeatureStateAsync(EFeatureName feature, ELaunchContext launchContext);
    }
}
