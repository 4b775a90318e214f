// Stands in for the client agent's utilities, logger, security helper and service registry
// assemblies.
using System;
using System.Net;
using System.Threading.Tasks;
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.SupportAssist.Client.Utilities
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Waits for the task and gives back its result
        /// </summary>
        public static T GetAsyncResult<T>(this Task<T> task, bool continueOnCapturedContext = true)
        {
            return task.ConfigureAwait(continueOnCapturedContext).GetAwaiter().GetResult();
        }
    }

    public static class StringExtensions
    {
        /// <summary>
        /// "true" in any case gives true; anything else, null included, false
        /// </summary>
        public static bool GetBoolValueFromString(this string value)
        {
            return bool.TryParse(value, out bool result) && result;
        }

        /// <summary>
        /// The number the string holds, 0 for null or text that is not a number
        /// </summary>
        public static int GetIntFromString(this string value)
        {
            return int.TryParse(value, out int result) ? result : 0;
        }
    }

    public static class ProxyUtility
    {
        /// <summary>
        /// Makes a web proxy of the proxy settings, null for none
        /// </summary>
        public static IWebProxy ConvertProxyToWebProxy(ProxySettings proxy)
        {
            return proxy == null ? null : new WebProxy(proxy.Address);
        }
    }
}

namespace Torritix.SupportAssist.Client.Utilities.KeyCodeConverters
{
    /// <summary>
    /// Holds no key: the client's key is not part of this stand-in
    /// </summary>
    public static class TorritixServerAccessProvider
    {
        public static string AccessProviderKey => null;
    }
}

namespace Torritix.SupportAssist.Client.SecurityHelper
{
    public interface IEncryptionDecryption
    {
        string DecryptString(string cipherText, string key);
    }

    /// <summary>
    /// Stand-in for the client's SecurityHelper: decrypts nothing and hands the text back as it came
    /// </summary>
    public class EncryptionDecryption : IEncryptionDecryption
    {
        public string DecryptString(string cipherText, string key)
        {
            return cipherText;
        }
    }
}

namespace Torritix.SupportAssist.Client.Logger
{
    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Error(string message);
    }

    public static class LogManager
    {
        public static ILogger GetLogger(Type type)
        {
            return new ConsoleLogger(type);
        }

        /// <summary>
        /// Writes each line with its level and its type to the console
        /// </summary>
        private class ConsoleLogger : ILogger
        {
            private readonly Type _type;

            public ConsoleLogger(Type type)
            {
                _type = type;
            }

            public void Debug(string message) => Write("DEBUG", message);
            public void Info(string message) => Write("INFO", message);
            public void Error(string message) => Write("ERROR", message);

            private void Write(string level, string message)
            {
                Console.WriteLine($"{level} {_type.Name}: {message}");
            }
        }
    }
}

namespace Torritix.SupportAssist.Client.ServiceRegistry
{
    public interface IPluginResolver
    {
        object GetInternalPlugin(IAgent agent, Type pluginType);
        object GetExternalPlugin(IAgent agent, Type pluginType);
    }

    /// <summary>
    /// Hands out the agent's plug-ins by type
    /// </summary>
    public class PluginResolver : IPluginResolver
    {
        public object GetInternalPlugin(IAgent agent, Type pluginType)
        {
            return agent.GetPlugin(pluginType);
        }

        public object GetExternalPlugin(IAgent agent, Type pluginType)
        {
            return agent.GetPlugin(pluginType);
        }
    }
}
