// Stands in for the TechHub agent: its plug-in manager, data manager, collection manager and datatype items.
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common.PluginInterfaces;
using Torritix.TechHub.Instrumentation;
using Torritix.TechHub.Instrumentation.CollectionManager.Interfaces;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Exceptions;

namespace TechHubAgent
{
    public sealed class Agent : IAgent, IPluginManager
    {
        public IPluginManager PluginManager => this;

        public event EventHandler<PluginsStartedEventArgs>? PluginsStarted;

        public void StartPlugins(params object[] plugins) => PluginsStarted?.Invoke(this, new PluginsStartedEventArgs(plugins));
    }

    public sealed record DatatypeItem(ItemId ItemId, byte[] SerializedBlob) : ICollectionDatatypeItem;

    public abstract class Manager : IInitializationNotificationSupport
    {
        private InitializationState _state = InitializationState.Uninitialized;

        public event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;

        public ValueTask<InitializationState> GetCurrentInitializationStateAsync() => ValueTask.FromResult(_state);

        public void Initialize()
        {
            _state = InitializationState.Initialized;
            InitializationStateNotification?.Invoke(this, new InitializationStateEventArgs(_state));
        }
    }

    public sealed class DataManager : Manager, IDataManager
    {
        private readonly List<(DatatypeId DatatypeId, ItemId ItemId, IObserver<DatatypeStreamingArg> Observer)> _subscriptions = new();

        public Task<IMarshalableDisposable> SubscribeToDatatypeAsync(ClientAppId appId, DatatypeId datatypeId, ItemId itemId, IObserver<DatatypeStreamingArg> observer, CancellationToken ct)
        {
            var subscription = (datatypeId, itemId, observer);
            lock (_subscriptions)
            {
                _subscriptions.Add(subscription);
            }

            return Task.FromResult<IMarshalableDisposable>(new Disposable(() =>
            {
                lock (_subscriptions)
                {
                    _subscriptions.Remove(subscription);
                }
            }));
        }

        public void Publish(DatatypeId datatypeId, DatatypeItem item)
        {
            List<IObserver<DatatypeStreamingArg>> observers;
            lock (_subscriptions)
            {
                observers = _subscriptions.Where(s => s.DatatypeId == datatypeId && s.ItemId == item.ItemId).Select(s => s.Observer).ToList();
            }

            foreach (var observer in observers)
            {
                observer.OnNext(new DatatypeStreamingArg(datatypeId, item.ItemId, new[] { item }));
            }
        }
    }

    public sealed class CollectionManager : Manager, ICollectionManager
    {
        private readonly Dictionary<DatatypeId, Dictionary<ItemId, DatatypeItem>> _items = new();

        public event EventHandler<DatatypeStateChangedEventArgs>? DatatypeStateChanged;

        public void Add(DatatypeId datatypeId, DatatypeItem item)
        {
            bool first;
            lock (_items)
            {
                first = !_items.TryGetValue(datatypeId, out var items);
                if (first)
                {
                    _items[datatypeId] = items = new Dictionary<ItemId, DatatypeItem>();
                }

                items![item.ItemId] = item;
            }

            if (first)
            {
                DatatypeStateChanged?.Invoke(this, new DatatypeStateChangedEventArgs(datatypeId, DatatypeState.Uninitialized, DatatypeState.HasValidSnapshot));
            }
        }

        public Task<List<ICollectionDatatypeItem>> CollectDatatypeUsingDefaultAgeAsync(ClientAppId appId, DatatypeId datatypeId, ItemId itemId, CancellationToken ct)
        {
            lock (_items)
            {
                if (!_items.TryGetValue(datatypeId, out var items))
                {
                    throw new DtpException($"No snapshot of {datatypeId}");
                }

                return Task.FromResult(items.Values.Where(i => itemId == ItemId.All || i.ItemId == itemId).ToList<ICollectionDatatypeItem>());
            }
        }
    }
}
