// Stands in for the TechHub agent SDK: identifiers, manager contracts, logging and helpers.
using System.Reflection;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Sdk.Common.Identifiers
{
    public sealed record ItemId(string Value)
    {
        public static readonly ItemId All = new("*");
        public override string ToString() => Value;
    }

    public sealed record ClientAppId(string Value)
    {
        public override string ToString() => Value;
    }

    public sealed record DatatypeId(string Name)
    {
        public override string ToString() => Name;
    }
}

namespace Torritix.TechHub.Sdk.Common
{
    public sealed class Disposable : IMarshalableDisposable
    {
        private Action? _onDispose;
        public Disposable(Action onDispose) => _onDispose = onDispose;
        public void Dispose() => Interlocked.Exchange(ref _onDispose, null)?.Invoke();
    }

    public enum InitializationState
    {
        Uninitialized,
        Initialized,
    }

    public class InitializationStateEventArgs : EventArgs
    {
        public InitializationStateEventArgs(InitializationState currentState) => CurrentState = currentState;
        public InitializationState CurrentState { get; }
    }

    public interface IInitializationNotificationSupport
    {
        event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;
        ValueTask<InitializationState> GetCurrentInitializationStateAsync();
    }
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces
{
    public interface IDatatypeItem
    {
        ItemId ItemId { get; }
        byte[] SerializedBlob { get; }
    }

    public class DatatypeStreamingArg
    {
        public DatatypeStreamingArg(DatatypeId datatypeId, ItemId itemId, IEnumerable<IDatatypeItem> data)
        {
            DatatypeId = datatypeId;
            ItemId = itemId;
            Data = data;
        }

        public DatatypeId DatatypeId { get; }
        public ItemId ItemId { get; }
        public IEnumerable<IDatatypeItem> Data { get; }
    }
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager
{
    public interface IDataManager : IInitializationNotificationSupport
    {
        Task<IMarshalableDisposable> SubscribeToDatatypeAsync(ClientAppId appId, DatatypeId datatypeId, ItemId itemId, IObserver<DatatypeStreamingArg> observer, CancellationToken ct);
    }
}

namespace Torritix.TechHub.Instrumentation
{
    public interface ICollectionDatatypeItem : IDatatypeItem
    {
    }
}

namespace Torritix.TechHub.Instrumentation.CollectionManager.Interfaces
{
    public interface ICollectionManager : IInitializationNotificationSupport
    {
        event EventHandler<DatatypeStateChangedEventArgs>? DatatypeStateChanged;
        Task<List<Instrumentation.ICollectionDatatypeItem>> CollectDatatypeUsingDefaultAgeAsync(ClientAppId appId, DatatypeId datatypeId, ItemId itemId, CancellationToken ct);
    }
}

namespace Torritix.TechHub.Metadata
{
    public interface ICollectionDatatypeMetadata
    {
        DatatypeId DatatypeId { get; }
    }
}

namespace Torritix.TechHub.Sdk.Metadata
{
    public interface IMetadataProvider<T>
    {
        T Metadata { get; }
    }
}

namespace Torritix.TechHub.Sdk.Exceptions
{
    public class DtpException : Exception
    {
        public DtpException(string message) : base(message)
        {
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
    public static class SemaphoreSlimExtensions
    {
        public static IDisposable DisposableWait(this SemaphoreSlim semaphore, CancellationToken ct)
        {
            semaphore.Wait(ct);
            return new Disposable(() => semaphore.Release());
        }

        public static async Task<IDisposable> DisposableWaitAsync(this SemaphoreSlim semaphore, CancellationToken ct)
        {
            await semaphore.WaitAsync(ct);
            return new Disposable(() => semaphore.Release());
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    public static class MethodInfoExtensions
    {
        public static object? SafeInvoke(this MethodInfo method, object target, IDtpLog log, params object[] args)
        {
            try
            {
                return method.Invoke(target, args);
            }
            catch (Exception ex)
            {
                log.Error($"{method.Name} threw").Debug(ex is TargetInvocationException { InnerException: { } inner } ? inner : ex);
                return null;
            }
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        void Trace(string message);
        void Verbose(string message);
        void Verbose(DatatypeId datatypeId, string message);
        void Debug(string message);
        void Debug(DatatypeId datatypeId, string message);
        void Debug(Exception exception, string? message = null);
        void Info(string message);
        void Warning(string message);
        void Warning(DatatypeId datatypeId, string message);
        void Warning(Exception exception, string message);
        IDtpLog Error(string message);
    }

    public sealed class DtpLog : IDtpLog
    {
        private readonly string _name;

        private DtpLog(string name) => _name = name;

        public static IDtpLog Create(string name) => new DtpLog(name);

        public void Trace(string message) => Write("TRACE", message);
        public void Verbose(string message) => Write("VERBOSE", message);
        public void Verbose(DatatypeId datatypeId, string message) => Write("VERBOSE", $"{datatypeId}: {message}");
        public void Debug(string message) => Write("DEBUG", message);
        public void Debug(DatatypeId datatypeId, string message) => Write("DEBUG", $"{datatypeId}: {message}");
        public void Debug(Exception exception, string? message = null) => Write("DEBUG", message, exception);
        public void Info(string message) => Write("INFO", message);
        public void Warning(string message) => Write("WARNING", message);
        public void Warning(DatatypeId datatypeId, string message) => Write("WARNING", $"{datatypeId}: {message}");
        public void Warning(Exception exception, string message) => Write("WARNING", message, exception);

        public IDtpLog Error(string message)
        {
            Write("ERROR", message);
            return this;
        }

        private void Write(string level, string? message, Exception? exception = null)
            => Console.Error.WriteLine($"{level} {_name}: {message} {exception}".TrimEnd());
    }
}
