/*
 * Keeps one process-wide resolver whose InitializeDependencies property builds a
 * dependency-injection provider on first read, registering the plugin resolver, device manager
 * handler and encryption helper as singletons. Callers get the object from GetInstance and then
 * read InitializeDependencies; later reads return the stored provider. The static
 * EndPointsConfiguration separately loads endpoint settings from a JSON file on first use.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.SupportAssist.Client.Logger;
using System.Runtime.Versioning;

namespace Torritix.SupportAssist.Client.Plugin.TpmHelper
{
    [SupportedOSPlatform("windows")]
    public class DependencyResolver
    {
        /// <summary>
        /// ServiceProvider
        /// </summary>
        public IServiceProvider ServiceProvider { get; set; }

        /// <summary>
        /// DependencyResolver instance
        /// </summary>
        private static DependencyResolver _resolver;

        /// <summary>
        /// IConfigurationRoot instance
        /// </summary>
        private static IConfigurationRoot _endPointsConfiguration;

        /// <summary>
        /// Sync object
        /// </summary>
        private static readonly object _syncObject = new object();


        /// <summary>
        /// Core service url configuration instance
        /// </summary>
        public static IConfigurationRoot EndPointsConfiguration
        {
            get
            {
                if (_endPointsConfiguration == null)
                {
                    // The file is required, so if it is missing Build throws, the field stays
                    // null, and the next read tries again.
                    _endPointsConfiguration = new ConfigurationBuilder().AddJsonFile("endPoints.json").Build();
                }
                return _endPointsConfiguration;
            }
        }

        /// <summary>
        /// Gets the DependencyResolver instance
        /// </summary>
        /// <returns>DependencyResolver instance.</returns>
        public static DependencyResolver GetInstance()
        {
            // The lock makes concurrent first callers share one instance instead of each creating
            // its own.
            lock (_syncObject)
            {
                if (_resolver == null)
                {
                    _resolver = new DependencyResolver();
                }

            }

            return _resolver;
        }

        /// <summary>
        /// Initialize all dependent objects
        /// </summary>
        public IServiceProvider InitializeDependencies
        {
            get
            {
                // Once built, the provider is returned without taking the lock.
                if (ServiceProvider != null)
                {
                    return ServiceProvider;
                }

                // This collection is discarded if another thread finishes the provider first.
                var collection = new ServiceCollection();

                // Checked again under the lock, so two first callers build one provider between them.
                lock(_syncObject) {
                if (ServiceProvider != null)
                {
                    return ServiceProvider;
                }
                // DeviceManagerHandler's constructor needs the plugin resolver and encryption
                // helper, and the container fills them from these same singleton registrations.
                collection.AddSingleton<IPluginResolver, PluginResolver>();
                collection.AddSingleton<IDeviceManagerHandler, DeviceManagerHandler>();
                collection.AddSingleton<IEncryptionDecryption, EncryptionDecryption>();
                
                // Storing the provider before leaving the lock lets a waiting thread find it at
                // the second check and return it.
                ServiceProvider = collection.BuildServiceProvider();
                return ServiceProvider;
                }
            }
        }
    }
}
