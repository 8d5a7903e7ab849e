/*
 * Publishes global system properties to subscribers by watching two companion plugins. At
 * construction it scans its own methods for PropertyParser attributes and builds _parserMap, which
 * maps a datatype id to the properties, parser methods and item ids read from it. When the plugin
 * manager reports started plugins, it picks up a data manager and a collection manager. Once the
 * data manager is initialized, it subscribes to every mapped datatype item and starts an initial
 * collection with retries; collection-manager snapshot changes can start the same collection.
 * Every batch of data, streamed or collected, goes through OnDatatypeAvailable, which parses it,
 * raises PropertyUpdateEvent and caches the value for GetInitialValueAsync.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.PluginInterfaces;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Instrumentation;
using Torritix.TechHub.Instrumentation.CollectionManager.Interfaces;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Metadata;
using Newtonsoft.Json;
using System.Reflection;

namespace Torritix.TechHub.Plugins
{
    [DtpPlugin("{02c60b20-a052-4f44-b9a8-c0c42a18253f}", "System Globals Support Plugin", "Alert subscribers of changes in global state")]
    [PluginRequires(Id = "{2f2b6c6b-b306-4a6c-933a-71ac7ae1db30}", Version = "2.2.2.7456", AllowDynamicResolving = true)]
    [PluginRequires(Id = "{a7036587-de7b-46a5-a946-647c1916408d}", Version = "2.2.2.7456", AllowDynamicResolving = true)]
    [PublishedInterface(typeof(ISystemGlobalsProvider))]
    [DependencyKnownTypes(typeof(ICollectionManager), typeof(IDataManager))]
    public partial class SystemGlobalsSupport : DebugExProperty, IAgentPlugin, ISystemGlobalsProvider
    {
        private const string Id = "{02c60b20-a052-4f44-b9a8-c0c42a18253f}";
        private const string Name = "System Globals Support Plugin";
        public const string LogId = "SystGlob";
        private const string Description = "Alert subscribers of changes in global state";
        /// <summary>
        /// Static description returned by GetAgentPluginInfo. It reuses Name and Description, but
        /// takes its GUID from SystemGlobalsPluginInfo rather than from the Id constant.
        /// </summary>
        private static readonly AgentPluginInfo AgentPluginInfo = new AgentPluginInfo
        {
            PluginName = Name,
            PluginGuid = SystemGlobalsPluginInfo.Guid,
            PluginVersion = "2.2.2.7456",
            PluginApiVersion = "2.2.2.7456",
            PluginDescription = Description,
            PluginEnabled = true,
        };
        #region ISystemGlobalsProvider
        /// <summary>
        /// Raised from OnDatatypeAvailable once for each parsed property, carrying the value
        /// serialized to JSON together with the value's runtime Type.
        /// </summary>
        public event EventHandler<PropertyUpdateEventArgs>? PropertyUpdateEvent;

        #region IInitializationNotificationSupport
        /// <summary>
        /// Raised at the end of each SubscribeToDatatypesAsync run, whether or not the individual
        /// subscriptions succeeded.
        /// </summary>
        public event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;

        public AgentPluginInfo GetAgentPluginInfo() => AgentPluginInfo;
        #endregion IInitializationNotificationSupport

        #endregion ISystemGlobalsProvider
        /// <summary>
        /// Chassis types that the form-factor parser reports as desktop. Unspecified, Other and
        /// Unknown are included here, so those values map to desktop without logging the
        /// unknown-type warning.
        /// </summary>
        private readonly List<SystemInformation.Types.SystemChassisType> _desktopChassisTypes = new()
        {
            SystemInformation.Types.SystemChassisType.AdvancedTca,
            SystemInformation.Types.SystemChassisType.Blade,
            SystemInformation.Types.SystemChassisType.BladeEnclosure,
            SystemInformation.Types.SystemChassisType.BusExpansionChassis,
            SystemInformation.Types.SystemChassisType.Unspecified,
            SystemInformation.Types.SystemChassisType.CompactPci,
            SystemInformation.Types.SystemChassisType.Desktop,
            SystemInformation.Types.SystemChassisType.ExpansionChassis,
            SystemInformation.Types.SystemChassisType.LowProfileDesktop,
            SystemInformation.Types.SystemChassisType.LunchBox,
            SystemInformation.Types.SystemChassisType.MainServerChassis,
            SystemInformation.Types.SystemChassisType.MiniTower,
            SystemInformation.Types.SystemChassisType.MultiSystemChassis,
            SystemInformation.Types.SystemChassisType.Other,
            SystemInformation.Types.SystemChassisType.PeripheralChassis,
            SystemInformation.Types.SystemChassisType.PizzaBox,
            SystemInformation.Types.SystemChassisType.RackMountChassis,
            SystemInformation.Types.SystemChassisType.SealedCasePc,
            SystemInformation.Types.SystemChassisType.SpaceSaving,
            SystemInformation.Types.SystemChassisType.SubChassis,
            SystemInformation.Types.SystemChassisType.Tower,
            SystemInformation.Types.SystemChassisType.IotGateway,
            SystemInformation.Types.SystemChassisType.EmbeddedPc,
            SystemInformation.Types.SystemChassisType.MiniPc,
            SystemInformation.Types.SystemChassisType.StickPc,
            SystemInformation.Types.SystemChassisType.Unknown,
        };

        /// <summary>
        /// Chassis types reported as laptop. None of them also appears in the desktop list.
        /// </summary>
        private readonly List<SystemInformation.Types.SystemChassisType> _laptopChassisTypes = new()
        {
            SystemInformation.Types.SystemChassisType.Convertible,
            SystemInformation.Types.SystemChassisType.Detachable,
            SystemInformation.Types.SystemChassisType.DockingStation,
            SystemInformation.Types.SystemChassisType.HandHeld,
            SystemInformation.Types.SystemChassisType.Laptop,
            SystemInformation.Types.SystemChassisType.Notebook,
            SystemInformation.Types.SystemChassisType.Portable,
            SystemInformation.Types.SystemChassisType.SubNotebook,
            SystemInformation.Types.SystemChassisType.Tablet,
        };

        /// <summary>
        /// Built once in the constructor and only read afterwards. One datatype can map to several
        /// entries: SystemInformation carries three, for form factor, manufacturer and service tag,
        /// all read from item System.
        /// </summary>
        private readonly Dictionary<DatatypeId, List<PropertyConfig>> _parserMap = new Dictionary<DatatypeId, List<PropertyConfig>>();
        /// <summary>
        /// Single-slot semaphore that guards _initialValues and _initialValueTriggered. Both are
        /// touched from event handlers, background tasks and GetInitialValueAsync. It is not
        /// reentrant, so no holder may call into another path that takes it.
        /// </summary>
        private readonly SemaphoreSlim _initialValuesAccess = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Last published value for each property, stored as JSON text plus runtime type. Each
        /// update overwrites the entry.
        /// </summary>
        private readonly Dictionary<GlobalProperty,(string, Type)> _initialValues = new Dictionary<GlobalProperty, (string, Type)>();
        /// <summary>
        /// True once a collection for the property has been started or a value has been published
        /// for it. CollectInitialValuesAsync sets it back to false on failure, so the next retry
        /// collects again.
        /// </summary>
        private readonly Dictionary<GlobalProperty, bool> _initialValueTriggered = new Dictionary<GlobalProperty, bool>();

        private InitializationState _initializationState = InitializationState.Uninitialized;

        /// <summary>
        /// Data manager subscriptions keyed by the (datatype, item) pair, so each pair is
        /// subscribed at most once. OnStopPlugin disposes and clears them.
        /// </summary>
        private Dictionary<(DatatypeId, ItemId), IMarshalableDisposable> _subscriptions = new Dictionary<(DatatypeId, ItemId), IMarshalableDisposable>();
        /// <summary>
        /// Passed to subscriptions, collections and semaphore waits so that OnStopPlugin can cancel
        /// any pending work.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// Client id under which every subscription and collection here is made.
        /// </summary>
        private readonly ClientAppId _systemGlobalsAppId = new ClientAppId("{91d84f5b-1691-459d-817e-7ddc311a9d05}");

        private readonly IAgent _agent;
        private readonly IDtpLog _log;

        /// <summary>
        /// Updated from data manager initialization notifications; it is true only after an
        /// Initialized state has been reported.
        /// </summary>
        private bool _dataManagerInitialized;
        private IDataManager? _dataManager;
        private bool _collectionManagerInitialized;
        private ICollectionManager? _collectionManager;

        /// <summary>
        /// Wires up plugin-start handling and builds _parserMap. A failure during the scan is
        /// logged rather than thrown out of the constructor, which leaves the map holding only the
        /// entries added before the failure.
        /// </summary>
        public SystemGlobalsSupport(IAgent agent)
        {
            _agent = agent;
            _log = DtpLog.Create(LogId);

            // Every PluginsStarted batch is offered to both handlers, because either manager can
            // appear in any batch.
            _agent.PluginManager.PluginsStarted += (s, e) =>
            {
                OnDataManagerStarted(s, e);
                OnCollectionManagerStarted(s, e);
            };

            try
            {
                // Reflection over this type's instance methods, public and non-public, finds every
                // method marked with PropertyParserAttribute, including the private parsers in
                // DatatypeParsers.cs.
                var parsers = GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    .Select(m => (m, attr: m.GetCustomAttribute<PropertyParserAttribute>()))
                    .Where(p => p.attr != null);

                foreach (var (method, attr) in parsers)
                {
                    // A property with no entry in SupportedProperties.PropertyTypes throws, and
                    // the catch below ends the whole scan, so parsers visited after it are never
                    // registered.
                    if (!SupportedProperties.PropertyTypes.TryGetValue(attr!.Property, out var _))
                    {
                        throw new DtpException($"{nameof(ISystemGlobalsProvider)} does not contain a type mapping for {attr.Property}");
                    }

                    // Creates an instance of the datatype class only to read its metadata's
                    // DatatypeId, which becomes the map key. This needs a parameterless
                    // constructor, and a type that lacks the metadata interface throws here.
                    var datatypeMetadata = Activator.CreateInstance(attr.DatatypeType) as IMetadataProvider<Metadata.ICollectionDatatypeMetadata>;
                    var id = datatypeMetadata!.Metadata.DatatypeId;
                    if (!_parserMap.ContainsKey(id))
                    {
                        _parserMap.Add(id, new List<PropertyConfig>());
                    }

                    // Entries for the same datatype keep the order in which reflection returned
                    // their methods.
                    _parserMap[id].Add(new PropertyConfig(attr!.Property, method, attr.ItemId));
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to initialize SystemGlobalsSupport").Debug(ex);
            }
        }

        public void OnStartPlugin()
        {
            _log.Trace("Started SystemGlobalsSupport.");
        }
        
        /// <summary>
        /// Disposes every subscription, logging and continuing past any that throws, then clears
        /// the map. It then cancels and disposes the token source, so a pending subscribe, collect
        /// or semaphore wait that uses its token ends.
        /// </summary>
        public void OnStopPlugin()
        {
            // The exit trace is written on every way out of the method, including an exception.
            using var scope = new Sdk.Common.Disposable(() => { _log.Trace("Exiting OnStopPlugin"); });
            _log.Trace("Entering OnStopPlugin");

            // Unsubscribe from data manager
            foreach(var subscription in _subscriptions)
            {
                try
                {
                    subscription.Value.Dispose();
                }
                catch(Exception ex)
                {
                    _log.Warning(ex, $"Subscription of DatatypeId: {subscription.Key} threw while disposing.");
                }
            }
            _subscriptions.Clear();

            // Cancel work completion of an CollectionManager and DataManager discovery
            _cts.Cancel();
            _cts.Dispose();
            _cts = null;
        }

        /// <summary>
        /// Returns the cached JSON value and type. It throws InvalidOperationException until
        /// OnDatatypeAvailable has published the property at least once. The semaphore wait can be
        /// cancelled through ct.
        /// </summary>
        public async Task<(string, Type)> GetInitialValueAsync(GlobalProperty property, CancellationToken ct)
        {
            using var scope = await _initialValuesAccess.DisposableWaitAsync(ct);
            if(!_initialValues.TryGetValue(property, out var value))
            {
                // This means that we have not existing data collection across all datatypes, which we should be able
                // to complete in a fairly short period of time.
                throw new InvalidOperationException($"Property {property} has not been collected yet");
            }

            return value;
        }

        #region Data Manager Handling

        /// <summary>
        /// Shared sink for streamed and collected data. Each extracted property is published first
        /// and recorded under the semaphore afterwards, so subscribers are notified before
        /// GetInitialValueAsync can return that value.
        /// </summary>
        private void OnDatatypeAvailable(object? sender, DatatypeStreamingArg e)
        {
            try
            {
                _log.Verbose($"Start extracting properties for Datatype {e.DatatypeId}");
                foreach (var (property, value) in ExtractProperties(e.DatatypeId, e.Data))
                {
                    // The per-property try keeps one failing serialization or event handler from
                    // stopping the remaining properties of the same batch.
                    try
                    {
                        _log.Verbose($"Raising event for {property} with value {value}");
                        string data = JsonConvert.SerializeObject(value);
                        Type type = value.GetType();

                        var eventArg = new PropertyUpdateEventArgs(property, data, type);
                        PropertyUpdateEvent.SafeInvoke(this, eventArg);

                        // This method is synchronous, so it blocks on the semaphore instead of
                        // awaiting it. Both collection paths call it only after leaving their own
                        // locked block, which avoids waiting on a lock the same flow already
                        // holds.
                        using var scope = _initialValuesAccess.DisposableWait(_cts.Token);
                        // Marking the property here makes later initial-collection passes skip it,
                        // whether the value arrived by streaming or by collection.
                        if (!_initialValueTriggered.ContainsKey(property))
                        {
                            _initialValueTriggered[property] = true;
                        }

                        _initialValues[property] = (data, type);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Failed to raise a property update event").Debug(ex, $"for property {property} with value {value}");
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to extract properties").Debug(ex, $"Failure extracting properties and raising event for {e.DatatypeId}");
            }
        }

        /// <summary>
        /// For each parser registered for the datatype, it takes the first item whose ItemId
        /// matches, invokes the parser through SafeInvoke and keeps the non-null results. For
        /// example, a SystemInformation batch holding item System yields form factor, manufacturer
        /// and service tag. A datatype with no parsers yields an empty list and a warning.
        /// </summary>
        private List<(GlobalProperty Property, object Value)> ExtractProperties(DatatypeId datatypeId, IEnumerable<IDatatypeItem> data)
        {
            var results = new List<(GlobalProperty, object)>();
            if (!_parserMap.TryGetValue(datatypeId, out var potentialParsers))
            {
                _log.Warning(datatypeId, "No Property Parsers defined.");
                return results;
            }

            foreach (var (property, parser, itemId) in potentialParsers)
            {
                // Callers pass one item id's group at a time, so parsers for the datatype's other
                // items find nothing in this batch and are skipped with a warning.
                var instance = data.Where(x => x.ItemId == itemId).FirstOrDefault();

                if(instance == null)
                {
                    _log.Warning($"Expected item id {itemId} not found");
                    continue;
                }

                // A null result is dropped, so no event is raised and no value is cached for that
                // property.
                var result = parser.SafeInvoke(this, _log, instance);

                if (result != null)
                {
                    results.Add((property, result));
                }
            }

            return results;
        }

        /// <summary>
        /// Takes the first data manager among the newly started plugins; a later batch that
        /// contains one replaces the stored reference. The notification handler is hooked before
        /// the current state is queried, so an earlier initialization is caught by the query and a
        /// later one by the event. If both fire, SubscribeToDatatypesAsync's TryAdd check discards
        /// the duplicate subscriptions.
        /// </summary>
        private void OnDataManagerStarted(object? sender, PluginsStartedEventArgs e)
        {
            var dataManager = e.ChangedPlugins.FirstOrDefault(o => o is IDataManager) as IDataManager;
            if (dataManager == null)
            {
                // Warns only while no data manager has been found in any batch so far.
                if (_dataManager == null)
                {
                    _log.Warning("No IDataManager plugins found yet");
                }
                return;
            }

            _dataManager = dataManager;
            _log.Debug("SystemGlobalsSupport: Found data manager!");

            Task.Run(async () =>
            {
                _dataManager.InitializationStateNotification += (s, isn) => OnDataManagerInitialized(isn.CurrentState);

                var dataManagerInitialized = await _dataManager.GetCurrentInitializationStateAsync();

                if(dataManagerInitialized == InitializationState.Initialized)
                {
                    OnDataManagerInitialized(InitializationState.Initialized);
                }
            });
        }

        /// <summary>
        /// Subscriptions are completed before the initial collection starts, so the collection runs
        /// with the subscriptions already in place. The collection task is not awaited, and its
        /// outcome shows only in the logs.
        /// </summary>
        private void OnDataManagerInitialized(InitializationState state) 
        {
            _dataManagerInitialized = state == InitializationState.Initialized;
            if (_dataManagerInitialized)
            {
                SubscribeToDatatypesAsync().Wait(_cts.Token);
                _ = CollectInitialValuesWithRetryAsync();
            }
        }
        #endregion Data Manager Handling

        #region Collection Manager Handling
        /// <summary>
        /// Same discovery pattern as for the data manager. DatatypeStateChanged is hooked
        /// immediately, so snapshot changes can trigger collection before the manager reports
        /// itself initialized.
        /// </summary>
        private void OnCollectionManagerStarted(object? sender, PluginsStartedEventArgs e)
        {
            var collectionManager = e.ChangedPlugins.FirstOrDefault(o => o is ICollectionManager) as ICollectionManager;
            if (collectionManager == null)
            {
                if (_collectionManager == null)
                {
                    _log.Warning("No ICollectionManager plugins found yet");
                }
                return;
            }

            _collectionManager = collectionManager;
            _collectionManager.DatatypeStateChanged += OnDatatypeStateChanged;
            _log.Debug("SystemGlobalsSupport: Found collection manager!");

            Task.Run(async () =>
            {
                _collectionManager.InitializationStateNotification += (s, isn) => OnCollectionManagerInitialized(isn.CurrentState);

                var collectionManagerInitialized = await _collectionManager.GetCurrentInitializationStateAsync();

                if (collectionManagerInitialized == InitializationState.Initialized)
                {
                    OnCollectionManagerInitialized(InitializationState.Initialized);
                }
            });
        }

        private void OnCollectionManagerInitialized(InitializationState state)
            => _collectionManagerInitialized = state == InitializationState.Initialized;
        
        // Gets notifications based on the current CollectionManager snapshot state.
        private async void OnDatatypeStateChanged(object? sender, Common.PluginInterfaces.DatatypeStateChangedEventArgs e)
        {
            // Acts only on a mapped datatype that moves from an invalid, uninitialized or
            // not-found state to HasValidSnapshot. For each of the datatype's properties not yet
            // triggered, it collects all items once, marks the property, and feeds each item group
            // to OnDatatypeAvailable.
            try
            {
                if(!_parserMap.TryGetValue(e.DatatypeId, out var configs))
                {
                    return;
                }

                if(!e.OldState.IsValid() || e.OldState == DatatypeState.Uninitialized || e.OldState == DatatypeState.DatatypeNotFound)
                {
                    if(e.NewState == DatatypeState.HasValidSnapshot)
                    {
                        foreach (var config in configs)
                        {
                            try
                            {
                                List<ICollectionDatatypeItem>? items = null;
                                // The check, the collection and the marking all happen under the
                                // semaphore, so this path and CollectInitialValuesAsync cannot
                                // both start a collection for the same property. For
                                // SystemInformation, the first config's collection publishes all
                                // three properties and marks them, so the remaining two configs
                                // skip.
                                using (var scope = await _initialValuesAccess.DisposableWaitAsync(_cts.Token))
                                {
                                    if (_initialValueTriggered.TryGetValue(config.Property, out var triggered) && triggered)
                                    {
                                        continue;
                                    }

                                    items = await _collectionManager.CollectDatatypeUsingDefaultAgeAsync(_systemGlobalsAppId, e.DatatypeId, ItemId.All, _cts.Token);
                                    _initialValueTriggered[config.Property] = true;
                                }

                                _log.Verbose(e.DatatypeId, $"Successfully triggered collecting initial value for {e.DatatypeId}");

                                // A null collection result is treated as an empty list of groups,
                                // so nothing is published.
                                var groupedItems = items?
                                    .GroupBy(x => x.ItemId, x => x, (ItemId, Items) => (ItemId, Items));

                                if (groupedItems == null)
                                {
                                    groupedItems = Enumerable.Empty<(ItemId ItemId, IEnumerable<ICollectionDatatypeItem> Items)>();
                                }

                                foreach (var (ItemId, Items) in groupedItems)
                                {
                                    OnDatatypeAvailable(this, new DatatypeStreamingArg(e.DatatypeId, ItemId, Items));
                                }
                            }
                            catch (Exception ex)
                            {
                                // If the collection itself threw, the property's flag is left
                                // unset, so a later state change or retry pass can try it again.
                                _log.Error($"Failed to collect an initial value for {config.Property}: {ex}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error($"An exception occurred while processing datatype state change for {e.DatatypeId}: {ex}");
                return;
            }
        }

        #endregion Collection Manager Handling


        // This function subscribes to the Datatypes containing properties of interest
        private async Task SubscribeToDatatypesAsync()
        {
            try
            {
                // Creates one subscription per (datatype, item) pair, each with its own observer
                // that forwards to OnDatatypeAvailable. If the pair is already present, for
                // example after a second initialization notification, the new subscription is
                // disposed at once.
                foreach (var datatypeId in _parserMap.Keys)
                {
                    foreach (var (property, parser, itemId) in _parserMap[datatypeId])
                    {
                        try
                        {
                            var observer = new SystemGlobalsObserver(this);
                            var sub = await _dataManager.SubscribeToDatatypeAsync(_systemGlobalsAppId, datatypeId, itemId, observer, _cts.Token);

                            if (!_subscriptions.TryAdd((datatypeId, itemId), sub))
                            {
                                _log.Info($"Subscription already exists for datatype: {datatypeId}");
                                sub.Dispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            _log.Error("Failed to subscribe SystemGlobals to a datatype").Debug(ex, $"Failed datatype: {datatypeId} on itemId {itemId}");
                        }
                    }
                }
            }
            finally
            {
                // This runs on every exit from the try, so the plugin reports Initialized even if
                // some or all subscriptions failed.
                _initializationState = InitializationState.Initialized;
                InitializationStateNotification?.Invoke(this, new InitializationStateEventArgs(_initializationState));
            }
        }

        /// <summary>
        /// Makes up to five passes, waiting 30 seconds after each failed one, including the fifth.
        /// Properties collected in a pass stay marked, so later passes retry only the ones that
        /// failed. After five failures the method simply ends.
        /// </summary>
        private async Task CollectInitialValuesWithRetryAsync()
        {
            int numRetries = 5;
            for (int i = 0; i < numRetries; ++i)
            {
                var res = await CollectInitialValuesAsync();
                if(res == true)
                {
                    break;
                }

                _log.Trace($"Failed to collect initial values - retrying {i+1}/{numRetries}");
                await Task.Delay(TimeSpan.FromSeconds(30));

            }
        }

        // As we subscribe to the datatype, but before we start receiving data bits, we attempt to trigger collection.
        private async Task<bool> CollectInitialValuesAsync()
        {
            // Success is recorded per property, and the pass succeeds only if every entry is true.
            // An empty parser map gives true, since All over no elements is true.
            var collectionResult = new List<bool>();
            foreach (var datatypeId in _parserMap.Keys)
            {
                foreach (var (property, parser, itemId) in _parserMap[datatypeId])
                {
                    try
                    {
                        List<ICollectionDatatypeItem> items;
                        using (var scope = await _initialValuesAccess.DisposableWaitAsync(_cts.Token))
                        {
                            // A property already triggered, whether by this pass, an earlier pass,
                            // a state-change collection or a streamed update, counts as a success.
                            if(_initialValueTriggered.TryGetValue(property, out var triggered) && triggered)
                            {
                                collectionResult.Add(true);
                                continue;
                            }

                            // Collects every item of the datatype rather than only the parser's
                            // item, so one call can publish all of the datatype's properties.
                            // Later properties of the same datatype then find their flag already
                            // set by OnDatatypeAvailable and skip.
                            items = await _collectionManager.CollectDatatypeUsingDefaultAgeAsync(_systemGlobalsAppId, datatypeId, ItemId.All, _cts.Token);
                            collectionResult.Add(true);
                            _initialValueTriggered[property] = true;
                        }

                        _log.Verbose(datatypeId, $"Successfully triggered collection initial value for {datatypeId}");

                        var groupedItems = items
                            .GroupBy(x => x.ItemId, x => x, (ItemId, Items) => (ItemId, Items));

                        foreach (var (ItemId, Items) in groupedItems)
                        {
                            OnDatatypeAvailable(this, new DatatypeStreamingArg(datatypeId, ItemId, Items));
                        }
                    }
                    catch
                    {
                        // Any failure, including cancellation, marks this pass as failed and
                        // clears the flag so the next retry collects again. The wait uses
                        // CancellationToken.None, so the reset still happens after the token
                        // source has been cancelled.
                        var message = $"Failed to collect initial value for {DatatypeNameResolver.GetName(datatypeId)} with item \"{itemId}\".";
                        _log.Debug(datatypeId, message);
                        collectionResult.Add(false);
                        using var scope = await _initialValuesAccess.DisposableWaitAsync(CancellationToken.None);
                        _initialValueTriggered[property] = false;
                    }
                }
            }

            return collectionResult.All(x => x);
        }

        #region ISystemGlobalsProvider
        /// <summary>
        /// Reports Uninitialized until SubscribeToDatatypesAsync has finished at least once.
        /// </summary>
        public async ValueTask<InitializationState> GetCurrentInitializationStateAsync() => await ValueTask.FromResult(_initializationState);

        [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
        private class PropertyParserAttribute : Attribute
        {
            public GlobalProperty Property { get; init; }
            public Type DatatypeType { get; init; }
            public ItemId ItemId { get; init; }
            /// <summary>
            /// A null or empty item id is rejected when the attribute is constructed, so every
            /// parser targets one specific item. The property is passed through Validate before it
            /// is stored.
            /// </summary>
            public PropertyParserAttribute(GlobalProperty property, Type datatypeType, string itemId)
            {
                if(string.IsNullOrEmpty(itemId))
                {
                    throw new ArgumentException($"A property must select a specific itemId for updates", nameof(itemId));
                }

                this.Property = property.Validate();
                this.DatatypeType = datatypeType;
                this.ItemId = new ItemId(itemId);
            }
        }

        /// <summary>
        /// Deconstructed positionally as (property, parser, itemId) in the parsing, subscription
        /// and collection loops.
        /// </summary>
        private record PropertyConfig(GlobalProperty Property, MethodInfo Parser, ItemId itemId);

        /// <summary>
        /// Forwards each streamed item batch from one data manager subscription to
        /// OnDatatypeAvailable. Completion and error notifications are ignored.
        /// </summary>
        private class SystemGlobalsObserver : IObserver<DatatypeStreamingArg>
        {
            private SystemGlobalsSupport _systemGlobalsSupport;
            public SystemGlobalsObserver(SystemGlobalsSupport systemGlobalsSupport)
            {
                _systemGlobalsSupport = systemGlobalsSupport;
            }

            public void OnCompleted()
            {
            }

            public void OnError(Exception error)
            {
            }

            public void OnNext(DatatypeStreamingArg value)
            {
                _systemGlobalsSupport.OnDatatypeAvailable(this, value);
            }
        }        
        #endregion ISystemGlobalsProvider
    }
}
