/*
 * Builds and caches the dependency-injection container for the site configuration plugin. It runs
 * as a process-wide singleton. The first Register call wires up the agent, helpers and REST
 * services, plus a URL registry whose service address is decrypted from endPoints.json. Every
 * later call returns that same provider. The encryption helper and key provider are built by hand
 * before the container exists, so the URL can be decrypted during registration. Those same
 * instances are then registered for other consumers.
 */
using Torritix.SupportAssist.Client.Utilities.KeyCodeConverters;
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.RestFramework;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using Torritix.SupportAssist.Client.Utilities;
using System.Runtime.Versioning;

namespace Torritix.SupportAssist.Client.Plugin.SiteConfiguration
{
    [SupportedOSPlatform("windows")]
    public class SiteConfigurationDependencyResolver
    {
        private static readonly object locker = new();
        private static SiteConfigurationDependencyResolver instance;
        /// <summary>
        /// Shared by all instances and loaded lazily on first read of Configuration.
        /// </summary>
        private static IConfigurationRoot configuration;
        public static IConfigurationRoot Configuration
        {
            get
            {
                // AddJsonFile is used without the optional flag, so Build throws if endPoints.json
                // cannot be found; the exception reaches whoever first reads Configuration.
                if (configuration == null)
                    configuration = new ConfigurationBuilder()
                        .AddJsonFile(@"endPoints.json")
                        .Build();

                return configuration;
            }
        }

        public IServiceProvider ServiceProvider { get; private set; }

        public static SiteConfigurationDependencyResolver Instance
        {
            get
            {
                // The lock ensures that concurrent first reads of Instance all receive one object.
                lock (locker)
                {
                    if (instance == null)
                        instance = new SiteConfigurationDependencyResolver();

                    return instance;
                }
            }
        }

        private SiteConfigurationDependencyResolver()
        {
        }

        /// <summary>
        /// Registers dependencies.
        /// </summary>
        public IServiceProvider Register(IAgent agent)
        {
            // Once built, the provider is reused; an agent passed to a later call is ignored and
            // the first caller's agent stays registered.
            if (ServiceProvider != null)
                return ServiceProvider;

            var serviceCollection = new ServiceCollection();
           
            serviceCollection.AddSingleton(agent);
            serviceCollection.AddSingleton<IPluginResolver, PluginResolver>();
            serviceCollection.AddSingleton<IKeyCodeConverter, KeyCodeConverter>();
            serviceCollection.AddScoped<ICertificateUtility, CertificateUtility>();
            serviceCollection.AddRestClient();
            serviceCollection.AddSingleton<ITimerUtility, TimerUtility>();
            // These are created directly rather than resolved, because CreateUrlRegistry needs
            // them before BuildServiceProvider runs; registering the same instances keeps the
            // container and the registry on one shared object.
            IEncryptionDecryption encryptionDecryption = new EncryptionDecryption();
            serviceCollection.AddSingleton<IEncryptionDecryption>(encryptionDecryption);
            ISiteConfigurationKeyProvider siteConfigKeyProvider = new SiteConfigurationKeyProvider();
            serviceCollection.AddSingleton(siteConfigKeyProvider);
            // This reads Configuration, so a missing or unreadable endPoints.json makes Register
            // throw before ServiceProvider is set, and the next call tries again.
            var urlRegistry = CreateUrlRegistry(encryptionDecryption, siteConfigKeyProvider);
            serviceCollection.AddSingleton(urlRegistry);
            serviceCollection.AddSingleton<IScheduleScanFrequencyHelper, ScheduleScanFrequencyHelper>();
            serviceCollection.AddSingleton<IScheduleScanSiteConfigurationHelper, ScheduleScanSiteConfigurationHelper>();
            serviceCollection.AddSingleton<ISiteConfigurationRestInterface, SiteConfigurationRestInterface>();
            serviceCollection.AddSingleton<ISiteConfigurationService, SiteConfigurationService>();
            serviceCollection.AddSingleton<IChecksumValidationHelper, ChecksumValidationHelper>();
            ServiceProvider = serviceCollection.BuildServiceProvider();
            return ServiceProvider;
        }

        private static ISiteConfigurationUrlRegistry CreateUrlRegistry(IEncryptionDecryption encryptionDecryption,
            ISiteConfigurationKeyProvider siteConfigKeyProvider)
        {
            // The SATDSiteConfigurationServiceUrl entry is decrypted with the key from the key
            // provider; the registry only ever holds the decrypted string.
            return new SiteConfigurationUrlRegistry(encryptionDecryption
                .DecryptString(Configuration["SATDSiteConfigurationServiceUrl"],
                    siteConfigKeyProvider.GetAccessProviderKey(), null));
        }
    }
}
