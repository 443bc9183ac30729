// Does the agent host's part, and no more.
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.DataManager;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;

var plugin = new CommodityDataManager(new HostAgent());
plugin.InitializationStateNotification += (_, e) => Console.WriteLine($"Host: told {e.CurrentState}");

plugin.OnStartPlugin();
var info = plugin.GetAgentPluginInfo();
Console.WriteLine($"Host: {info.PluginName} {info.PluginGuid} {info.PluginVersion}, {info.PluginDescription}, enabled: {info.PluginEnabled}");

// Polls the state by blocking on each ValueTask with Result, and after 10,000 ms stops polling and
// prints a notice instead of failing.
if (!SpinWait.SpinUntil(() => plugin.GetCurrentInitializationStateAsync().Result == InitializationState.Initialized, 10_000))
	Console.WriteLine("Host: gave up waiting for Initialized");

Console.WriteLine($"Host: retention {await ((IDataManagement)plugin).GetRetentionDurationAsync()}");
// Runs it a second, long enough for its first periodic cleanup.
await Task.Delay(1000);
plugin.OnStopPlugin();
// Stops a second time on purpose, as the tests also do.
plugin.OnStopPlugin();

sealed class HostAgent : IAgent;
