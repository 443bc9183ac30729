/*
 * Implements a plugin that exposes Commodity data through the data manager interfaces on top of
 * BaseDataManager. The constructor links its own initialization state to a single condition: the
 * base class has initialized. A background task watches the base state. On the first Initialized
 * state it registers the known client applications, then signals initialization. Stopping the
 * plugin cancels the shared token source, periodic cleanup only traces, and retention is zero.
 */
using System.Linq;

using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Commodity;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.ApplicationContracts;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;


namespace Torritix.TechHub.DataManager;


[DtpPlugin("{a9071903-ac2d-4051-9a8f-9e213a3dce96}",
	Name,
	Description)]
[PluginRequires(Id = "{024189cd-e1fe-49a9-b07e-e0d9ac262945}",
	Version = "2.2.2.7456",
	AllowDynamicResolving = false)]
[PublishedInterface(typeof(IDataManager))]
[DtpPublisher]
public sealed class CommodityDataManager :
	BaseDataManager,
	IDataManager,
	IRegistrationSupport,
	IInitializationNotificationSupport,
	IStreamingSupport,
	IDataManagement
{
	private const string Name = "Commodity Data Manager Plugin";
	private const string LogId = "CdtDataManager";
	private const string Description = "Provides access to Commodity data";

	protected override string SubAgentKey => @"HKEY_LOCAL_MACHINE\SOFTWARE\TORRITIX\DTP.Commodity.SubAgent";

	/// <summary>
	/// Goes true exactly once, through Interlocked.Exchange in OnBaseInitialized. The condition
	/// lambda in the constructor reads it.
	/// </summary>
	private bool _baseInitialized;
	private readonly InitializationNotificationSupport _notificationSupport;

	/// <summary>
	/// Built per instance from the base KnownApplications plus one extra SubAgent entry, and
	/// registered as a single batch.
	/// </summary>
	private readonly List<ClientApplication> _knownApplications = KnownApplications
		.Append(new(new ClientAppId("{675f1370-b7ce-4113-8d6e-a128ee3bb74b}"), "SampleSubAgent")).ToList();

	public CommodityDataManager(IAgent agent) : base(LogId, SupportFlags.Website, "Commodity")
	{
		// This is the only condition, so this plugin's own state cannot become Initialized before
		// _baseInitialized is set.
		_notificationSupport = new(this, _log, [new("BaseDataManager initialized", () => _baseInitialized)]);
		// Relays the helper's state changes to subscribers of this class's event.
		_notificationSupport.InitializationStateNotification += (s, e) => InitializationStateNotification.SafeInvoke(s, e);

		// The base state is checked once after subscribing, so a transition that happens before
		// the subscription still triggers registration; if both fire, OnBaseInitialized lets only
		// the first through.
		Task.Run(async () =>
		{
			base.InitializationStateNotification += (s, e) => OnBaseInitialized(e.CurrentState);

			if (await base.GetCurrentInitializationStateAsync() is { } state
				&& state == InitializationState.Initialized)
			{
				OnBaseInitialized(state);
			}
		});
	}

	public AgentPluginInfo GetAgentPluginInfo() => new()
	{
		PluginName = Name,
		PluginGuid = PluginInformation.Commodity.DataManager.Guid,
		PluginVersion = "2.2.2.7456",
		PluginDescription = Description,
		PluginEnabled = true,
		PluginApiVersion = "2.2.2.7456"
	};

	public void OnStartPlugin()
	{
		_log.Trace("OnStartPlugin: Starting...");
		// Disposed when the method returns, so "Started" is traced on the way out.
		using var _ = new Disposable(() => _log.Trace("OnStartPlugin: Started"), _log);
	}

	public void OnStopPlugin()
	{
		_log.Trace("OnStopPlugin: Stopping...");
		using var _ = new Disposable(() => _log.Trace("OnStopPlugin: Stopped"), _log);
		// The null-conditional calls plus the reset to null let a repeated stop pass without a
		// second dispose.
		_tokenSource?.Cancel();
		_tokenSource?.Dispose();
		_tokenSource = null;
	}

	public event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;

	/// <summary>
	/// The result follows the condition list built in the constructor.
	/// </summary>
	public async ValueTask<InitializationState> GetCurrentInitializationStateAsync()
		=> await _notificationSupport.GetCurrentInitializationStateAsync();

	protected override async Task PeriodicCleanupAsync(CancellationToken ct)
	{
		// Only the entry and exit trace is done; Task.Yield gives the override an await.
		using var _ = DebugEx.TraceEntryAndExit();
		await Task.Yield();
	}

	private void OnBaseInitialized(InitializationState state)
	{
		// Other base states are ignored, so only a transition to Initialized can start
		// registration.
		if (state != InitializationState.Initialized)
			return;

		// Only the first caller registers and signals.
		if (Interlocked.Exchange(ref _baseInitialized, true))
			return;

		// A) Register the well known applications and the SubAgent
		try
		{
			// Blocks until registration finishes or the token is cancelled. Any failure skips the
			// signal, and because the flag is already set, later calls will not retry.
			AddKnownAppsAsync(_knownApplications, _tokenSource.Token).Wait(_tokenSource.Token);

			// B) Signal Initialized if all conditions are met
			if (_notificationSupport.InitializationConditionsMet())
				_notificationSupport.SignalInitialization();
		}
		catch (Exception ex)
		{
			// The error line carries no exception details; the exception itself goes out at Debug
			// level.
			_log.Error("An exception occurred while initializing CommodityDataManager").Debug(ex);
		}
	}

	/// <summary>
	/// Always reports a zero retention duration.
	/// </summary>
	async ValueTask<TimeSpan> IDataManagement.GetRetentionDurationAsync()
	{
		return await ValueTask.FromResult(TimeSpan.Zero);
	}
}
