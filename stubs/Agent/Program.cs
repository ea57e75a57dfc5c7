// Stand-in for the device agent's program: loads the plug-in, prints its events and runs typed commands.
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.Registration.Args;
using Torritix.SupportAssist.Client.DomainModel.SiteConfiguration.Args;
using Torritix.SupportAssist.Client.Plugin.SiteConfiguration;
using Torritix.SupportAssist.Client.Utilities;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Reflection;
using System.Text.Json;

namespace Torritix.SupportAssist.Agent
{
    public static class Program
    {
        private const string Usage = "commands: sync | saved | config [Section] | raise <Event> [failed|anonymous] | jobs | stop | quit";

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Agent <state.json>");
                return 2;
            }

            Agent agent = new Agent();
            agent.AddInternalPlugins(args[0]);
            SiteConfigurationManager manager = new SiteConfigurationManager(agent);
            agent.AddPlugin(typeof(SiteConfigurationManager).GetCustomAttribute<PublishedInterfaceAttribute>().InterfaceType, manager);

            AgentPluginInfo info = manager.GetAgentPluginInfo();
            Console.WriteLine($"{info.PluginName} {info.PluginVersion} {info.PluginGuid:B} service {manager.GetServiceTypeAsync().GetAsyncResult()}");
            agent.RegisterForEvent(SiteConfigurationEvents.SiteConfigurationSaved.ToString(), (sender, e) =>
                Console.WriteLine("SiteConfigurationSaved: " + JsonSerializer.Serialize(((SiteConfigurationChangedEventArgs)e.Tag).NewConfiguration)));
            agent.RegisterForEvent(SiteConfigurationEvents.SiteConfigurationError.ToString(), (sender, e) =>
                Console.WriteLine("SiteConfigurationError: " + ((SiteConfigurationErrorEventArgs)e.Tag).SiteConfigurationErrorCode));
            manager.OnStartPlugin();
            Console.WriteLine(Usage);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                switch (words.Length == 0 ? string.Empty : words[0])
                {
                    case "sync":
                        Console.WriteLine("sync: " + manager.SyncSiteConfigurationAsync().GetAsyncResult());
                        break;
                    case "saved":
                        Console.WriteLine("saved: " + manager.IsSavedConfigurationAvailableAsync().GetAsyncResult());
                        break;
                    case "config":
                        ESiteConfigQueryOptions options = ESiteConfigQueryOptions.All;
                        if (words.Length > 1 && !Enum.TryParse(words[1], true, out options))
                        {
                            Console.WriteLine(Usage);
                            break;
                        }
                        ISiteConfigurationService service = SiteConfigurationDependencyResolver.Instance.ServiceProvider.GetService<ISiteConfigurationService>();
                        Console.WriteLine("config: " + JsonSerializer.Serialize(service.GetSiteConfiguration(options)));
                        break;
                    case "raise" when words.Length > 1:
                        string word = words.Length > 2 ? words[2] : string.Empty;
                        object tag = words[1] == ECentralDataStoreEvents.RegistrationStatusChanged.ToString()
                            ? new RegistrationStatusChangeInfoEventArgs { IsSuccess = word != "failed", IsAnonymous = word == "anonymous" }
                            : null;
                        agent.RaiseEvent(words[1], agent, new EventManagerArgs { Tag = tag });
                        Console.WriteLine("raised " + words[1]);
                        break;
                    case "jobs":
                        Scheduler scheduler = (Scheduler)agent.GetPlugin(typeof(IScheduler));
                        Console.WriteLine("jobs: " + string.Join(", ", scheduler.Jobs.Keys));
                        break;
                    case "stop":
                        manager.OnStopPlugin();
                        Console.WriteLine("stopped");
                        break;
                    case "quit":
                        return 0;
                    default:
                        Console.WriteLine(Usage);
                        break;
                }
            }
            return 0;
        }
    }
}
