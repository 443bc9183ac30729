/*
 * Tests CommodityDataManager by redirecting Console output into a StringWriter and counting the
 * phrases traced there. xUnit builds a fresh instance for each test, so each test gets its own
 * plug-in, with the test class itself as the IAgent. The constructor records every state
 * notification, then waits up to five seconds for the first notification and the end of the first
 * cleanup.
 */
using System.Reflection;

using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.DataManager;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;

using Xunit;

public sealed class CommodityDataManagerTests : IAgent
{
	private readonly StringWriter _console = new();
	private readonly List<InitializationState> _told = [];
	private readonly CommodityDataManager _plugin;

	// Lets the start quieten, keeping its traces out of the next test.
	public CommodityDataManagerTests()
	{
		Console.SetOut(_console);
		_plugin = new(this);
		_plugin.InitializationStateNotification += (_, e) => _told.Add(e.CurrentState);
		SpinWait.SpinUntil(() => _told.Count > 0 && Count("PeriodicCleanupAsync: exit") > 0, 5000);
	}

	/// <summary>
	/// Splitting on the phrase gives one more piece than there are matches, so "x A y A" split on
	/// "A" gives three pieces and a count of two.
	/// </summary>
	private int Count(string text) => _console.ToString().Split(text).Length - 1;

	[Fact]
	public void PluginInfoNamesThePlugin()
	{
		var info = _plugin.GetAgentPluginInfo();
		Assert.Equal("Commodity Data Manager Plugin", info.PluginName);
		Assert.Equal(typeof(CommodityDataManager).GetCustomAttribute<DtpPluginAttribute>()!.Guid, info.PluginGuid);
		Assert.Equal("2.2.2.7456", info.PluginVersion);
		Assert.True(info.PluginEnabled);
	}

	[Fact]
	public async Task RegistersTheKnownApplicationsThenSignalsInitializedOnce()
	{
		// As when the base's event and its state check both fire.
		typeof(CommodityDataManager).GetMethod("OnBaseInitialized", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(_plugin, [InitializationState.Initialized]);
		Assert.Equal(InitializationState.Initialized, await _plugin.GetCurrentInitializationStateAsync());
		// If the constructor's wait succeeded, a single entry here means the reflected call raised
		// no notification of its own.
		Assert.Equal([InitializationState.Initialized], _told);
		Assert.Equal(1, Count("Registered SdkClient"));
		Assert.Equal(1, Count("Registered SampleSubAgent"));
	}

	[Fact]
	public void TakesPartInThePeriodicCleanup() => Assert.Equal(1, Count("PeriodicCleanupAsync: exit"));

	[Fact]
	public async Task KeepsNoData() => Assert.Equal(TimeSpan.Zero, await ((IDataManagement)_plugin).GetRetentionDurationAsync());

	[Fact]
	public void StoppingTwiceIsHarmless()
	{
		_plugin.OnStopPlugin();
		_plugin.OnStopPlugin();
		Assert.Equal(2, Count("OnStopPlugin: Stopped"));
	}
}
