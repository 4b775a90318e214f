// Does the host agent's part: loads and starts the plug-in with the host's stand-ins, then hands
// each command typed on standard input to it and prints what comes back.
using System;
using System.Threading;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Plugin.DeviceManager.Interfaces;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.Plugin.TpmHelper;

// Needs at least the service tag the data store reports for this machine; the optional second
// argument is the tag the device manager puts in its token.
if (args.Length < 1)
{
    Console.WriteLine("usage: dotnet run --project example -- <service tag of this machine> [service tag the registration server puts in its token]");
    return 1;
}

var centralDataStore = new CentralDataStore(args[0]);
var scheduler = new Scheduler();
var policyManager = new PolicyManager();
// With one argument both tags are the same. An empty second argument ("") makes
// EnhancedDeviceManager.GetJwt give null and report DeviceNotFound a moment later.
var deviceManager = new EnhancedDeviceManager(args.Length > 1 ? args[1] : args[0]);

// Start assigns both anew on each call, so the commands below always reach the latest agent and
// plug-in. The store, scheduler, policy manager and device manager above outlive every restart,
// which keeps app settings and held jobs from one start to the next.
IAgent agent = null;
ITpmHelper tpmHelper = null;
void Start()
{
    agent = new Agent(centralDataStore, scheduler, policyManager, deviceManager);
    tpmHelper = new TpmHelper(agent);
    tpmHelper.OnStartPlugin();
    // Polls every 50 ms with no time limit until the plug-in reports itself enabled, so no command
    // runs against a plug-in that is still starting.
    while (!tpmHelper.GetAgentPluginInfo().PluginEnabled)
    {
        Thread.Sleep(50);
    }
}

Start();
Console.WriteLine("commands: status [force], sign <text>, decrypt <base64>, reregister, disable, retry, restart, info");
string line;
while ((line = Console.ReadLine()) != null)
{
    // Splits into at most two parts, so "sign hello world" signs "hello world". A blank line gives
    // "" as the command, which the empty case skips.
    string[] words = line.Trim().Split(' ', 2);
    string argument = words.Length > 1 ? words[1] : "";
    switch (words[0])
    {
        case "status":
            // Only the exact argument "force" asks for a forced check. .Result blocks the input
            // loop until the task ends.
            Console.WriteLine(tpmHelper.CheckTpmStatusAsync(argument == "force").Result);
            break;
        case "sign":
            // A null result is printed as "(null)", for example when decrypt gets text that is not
            // base64.
            Console.WriteLine(tpmHelper.GetSignedDataAsync(argument).Result ?? "(null)");
            break;
        case "decrypt":
            Console.WriteLine(tpmHelper.GetDecryptedDataAsync(argument).Result ?? "(null)");
            break;
        case "reregister":
            Console.WriteLine(tpmHelper.ReRegisterAsync().Result);
            break;
        case "disable":
            tpmHelper.DisableTpmStatusAsync().Wait();
            Console.WriteLine("disabled");
            break;
        case "retry":
            // This Scheduler runs nothing on a timer, so this is the only way a held retry job
            // fires. Its event goes to the agent that Start assigned last, so after a restart it
            // reaches the new plug-in's handlers.
            scheduler.RaiseHeldJobs(agent);
            break;
        case "restart":
            // Stops the running plug-in before Start builds a new agent and plug-in over the same
            // store and scheduler.
            tpmHelper.OnStopPlugin();
            Start();
            break;
        case "info":
            var info = tpmHelper.GetAgentPluginInfo();
            Console.WriteLine($"{info.PluginName} {info.PluginVersion} {info.PluginGuid:B} enabled: {info.PluginEnabled} | {info.PluginDescription} | service type: {tpmHelper.GetServiceTypeAsync().Result}");
            break;
        case "":
            break;
        default:
            Console.WriteLine($"unknown command: {words[0]}");
            break;
    }
}
// Reached when standard input ends; the plug-in is stopped before the exit code 0 is returned.
tpmHelper.OnStopPlugin();
return 0;
