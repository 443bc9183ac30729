// Stand-in for the agent host's plug-in SDK, which can't be had here.

using Torritix.Client.Framework.Common;
using Torritix.TechHub.Sdk.Common.ApplicationContracts;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;

namespace Torritix.Client.Framework.Common
{
	public sealed class Log(string id)
	{
		public void Trace(string message) => Console.WriteLine($"[{id}] {message}");
		public Log Error(string message) { Trace("ERROR " + message); return this; }
		public void Debug(Exception ex) => Trace(ex.ToString());
	}

	public sealed class Disposable(Action action, Log log) : IDisposable
	{
		public void Dispose() { try { action(); } catch (Exception ex) { log.Error("Dispose failed").Debug(ex); } }
	}
}

namespace Torritix.Client.Framework.Common.Annotations { }
namespace Torritix.Client.Framework.Interfaces { public interface IAgent; }
namespace Torritix.TechHub.Commodity { }

namespace Torritix.TechHub.Common
{
	public static class PluginInformation { public static class Commodity { public static class DataManager { public const string Guid = "{a9071903-ac2d-4051-9a8f-9e213a3dce96}"; } } }

	namespace Attributes
	{
		public sealed class DtpPluginAttribute(string guid, string name, string description) : Attribute
		{
			public string Guid => guid;
			public string Name => name;
			public string Description => description;
		}

		public sealed class PluginRequiresAttribute : Attribute
		{
			public string? Id { get; set; }
			public string? Version { get; set; }
			public bool AllowDynamicResolving { get; set; }
		}

		public sealed class PublishedInterfaceAttribute(Type type) : Attribute { public Type Type => type; }
		public sealed class DtpPublisherAttribute : Attribute;
	}
}

namespace Torritix.TechHub.Sdk.Common
{
	public sealed class AgentPluginInfo
	{
		public string? PluginName { get; init; }
		public string? PluginGuid { get; init; }
		public string? PluginVersion { get; init; }
		public string? PluginDescription { get; init; }
		public bool PluginEnabled { get; init; }
		public string? PluginApiVersion { get; init; }
	}

	public enum SupportFlags { Website = 1 }

	public static class EventHandlerExtensions
	{
		public static void SafeInvoke<T>(this EventHandler<T>? handler, object? sender, T e) => handler?.Invoke(sender, e);
	}

	namespace ApplicationContracts { public sealed record ClientApplication(ClientAppId Id, string Name); }
	namespace Identifiers { public readonly record struct ClientAppId(string Guid); }

	namespace PluginInterfaces
	{
		public enum InitializationState { NotInitialized, Initialized }
		public sealed record InitializationStateEventArgs(InitializationState CurrentState);

		public interface IInitializationNotificationSupport
		{
			event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;
			ValueTask<InitializationState> GetCurrentInitializationStateAsync();
		}

		public interface IRegistrationSupport;
		public interface IStreamingSupport;
	}

	namespace PluginInterfaces.ClientRequestHandler { }

	namespace PluginInterfaces.DataManager
	{
		public interface IDataManager { AgentPluginInfo GetAgentPluginInfo(); void OnStartPlugin(); void OnStopPlugin(); }

		public interface IDataManagement { ValueTask<TimeSpan> GetRetentionDurationAsync(); }
	}

	namespace Utilities.BaseClasses
	{
		public abstract class BaseDataManager
		{
			protected readonly Log _log;
			protected CancellationTokenSource? _tokenSource = new();
			private InitializationState _state;

			// The SDK's shared list, with one application of the stand-in's own.
			protected static IReadOnlyList<ClientApplication> KnownApplications { get; } = [new(new("{3f2c8a61-5d4e-4b7a-9c1f-0e8d6b2a4c97}"), "SdkClient")];

			protected abstract string SubAgentKey { get; }
			protected abstract Task PeriodicCleanupAsync(CancellationToken ct);

			public event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;

			public ValueTask<InitializationState> GetCurrentInitializationStateAsync() => ValueTask.FromResult(_state);

			protected BaseDataManager(string logId, SupportFlags supportFlags, string name)
			{
				_log = new(logId);
				var ct = _tokenSource.Token;
				// Starts by itself, so it may be Initialized before the plug-in subscribes.
				Task.Run(async () =>
				{
					_log.Trace($"{name} ({supportFlags}) starting, sub-agent key {SubAgentKey}");
					_state = InitializationState.Initialized;
					InitializationStateNotification.SafeInvoke(this, new(_state));
					using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
					do await PeriodicCleanupAsync(ct);
					while (await timer.WaitForNextTickAsync(ct));
				});
			}

			protected Task AddKnownAppsAsync(IEnumerable<ClientApplication> applications, CancellationToken ct) => Task.Run(() =>
			{
				foreach (var application in applications)
				{
					ct.ThrowIfCancellationRequested();
					_log.Trace($"Registered {application.Name} {application.Id.Guid}");
				}
			}, ct);
		}
	}

	namespace Utilities.Extensions { }

	namespace Utilities.Helpers
	{
		public sealed class InitializationNotificationSupport(object owner, Log log, IEnumerable<(string Name, Func<bool> IsMet)> conditions)
		{
			private InitializationState _state;

			public event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;

			public bool InitializationConditionsMet() => conditions.All(c => c.IsMet());

			public void SignalInitialization()
			{
				log.Trace("Signalling Initialized");
				InitializationStateNotification.SafeInvoke(owner, new(_state = InitializationState.Initialized));
			}

			public ValueTask<InitializationState> GetCurrentInitializationStateAsync() => ValueTask.FromResult(_state);
		}

		public static class DebugEx
		{
			private static readonly Log _log = new(nameof(DebugEx));

			public static IDisposable TraceEntryAndExit([System.Runtime.CompilerServices.CallerMemberName] string member = "")
			{
				_log.Trace($"{member}: entry");
				return new Disposable(() => _log.Trace($"{member}: exit"), _log);
			}
		}
	}
}
