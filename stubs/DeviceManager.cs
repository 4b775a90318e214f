// Stands in for the device manager plug-in's interfaces assembly: the TPM and its registration
// server as the plug-in calls them.
using System;
using System.Net;
using System.Threading.Tasks;

namespace Torritix.Client.Framework.Plugin.DeviceManager.Interfaces
{
    public interface IEnhancedDeviceManagerSimple
    {
        event EventHandler<ResponseEventArgs> RegistrationResponse;

        Task<string> GetJwt(string serverUrl, IWebProxy proxy);
        Task<(byte[] digest, byte[] signature)> Sign(byte[] data, string serverUrl, IWebProxy proxy);
        Task<byte[]> Decrypt(byte[] cipher, string serverUrl, IWebProxy proxy);
        Task<ReregisterStatus> Reregister(string serverUrl, IWebProxy proxy);
    }

    public class ResponseEventArgs : EventArgs
    {
        public IRegistrationResponse Response { get; set; }
    }

    public interface IRegistrationResponse
    {
    }

    public interface ISuccessRegistrationResponse : IRegistrationResponse
    {
        bool AlreadyRegistered { get; }
        string SubError { get; }
    }

    public interface IFailureRegistrationResponse : IRegistrationResponse
    {
        string RegistrationError { get; }
        string Description { get; }
        string SubError { get; }
        HttpStatusCode Status { get; }
        bool Retry { get; }
    }

    public interface IExceptionRegistrationResponse : IRegistrationResponse
    {
        AggregateException Exceptions { get; }
        bool Retry { get; }
    }

    public enum ReregisterStatus
    {
        Success,
        NoReregistration,
        Failed
    }
}
