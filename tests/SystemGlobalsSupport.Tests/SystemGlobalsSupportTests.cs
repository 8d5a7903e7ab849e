using Google.Protobuf;
using Google.Protobuf.Reflection;
using Newtonsoft.Json;
using TechHubAgent;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Metadata;
using Xunit;

namespace Torritix.TechHub.Plugins.Tests
{
    public class SystemGlobalsSupportTests
    {
        /// <summary>
        /// Bounds every wait on the plug-in's events, so a missing update fails the test with a
        /// TimeoutException instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// One SystemInformation message whose three fields are expected to yield FormFactor,
        /// Manufacturer and ServiceTag.
        /// </summary>
        private static readonly SystemInformation Laptop = new() { ChassisType = SystemInformation.Types.SystemChassisType.Laptop, Manufacturer = "Torritix Inc.", ServiceTag = "7XK2Q93" };

        // Loads the plug-in as the stand-in agent does and records what it publishes.
        private sealed class Host
        {
            public readonly Agent Agent = new();
            public readonly DataManager DataManager = new();
            public readonly CollectionManager CollectionManager = new();
            public readonly SystemGlobalsSupport Plugin;
            public readonly List<PropertyUpdateEventArgs> Published = new();
            /// <summary>
            /// Completes on the first initialization notification of any state.
            /// RunContinuationsAsynchronously keeps the awaiting test off the thread that raises
            /// the event.
            /// </summary>
            private readonly TaskCompletionSource _initialized = new(TaskCreationOptions.RunContinuationsAsynchronously);

            public Host()
            {
                Plugin = new SystemGlobalsSupport(Agent);
                Plugin.OnStartPlugin();
                // The handler runs on whichever thread raises the event, so additions to Published
                // are locked.
                Plugin.PropertyUpdateEvent += (_, e) => { lock (Published) Published.Add(e); };
                Plugin.InitializationStateNotification += (_, e) => _initialized.TrySetResult();
            }

            public async Task StartAsync()
            {
                // StartPlugins hands both managers to the plug-in through PluginsStarted. The
                // collection manager is initialized before the data manager, and each Initialize
                // raises that manager's notification.
                Agent.StartPlugins(DataManager, CollectionManager);
                CollectionManager.Initialize();
                DataManager.Initialize();
                await _initialized.Task.WaitAsync(Timeout);
            }

            /// <summary>
            /// Must be called before the step that publishes the property, or the update is missed.
            /// The handler stays attached afterwards, but TrySetResult ignores later matches.
            /// </summary>
            public Task<PropertyUpdateEventArgs> NextAsync(GlobalProperty property)
            {
                var next = new TaskCompletionSource<PropertyUpdateEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
                Plugin.PropertyUpdateEvent += (_, e) => { if (e.Property == property) next.TrySetResult(e); };
                return next.Task.WaitAsync(Timeout);
            }

            /// <summary>
            /// Push stores nothing, so a later collection cannot see the item. Hold stores the
            /// item, and only the first item of a datatype raises DatatypeStateChanged from
            /// Uninitialized to HasValidSnapshot.
            /// </summary>
            public void Push(IMessage message, string itemId) => DataManager.Publish(Id(message), new DatatypeItem(new ItemId(itemId), message.ToByteArray()));

            public void Hold(IMessage message, string itemId) => CollectionManager.Add(Id(message), new DatatypeItem(new ItemId(itemId), message.ToByteArray()));

            /// <summary>
            /// The id is the message descriptor's name, for example SystemInformation for Laptop.
            /// </summary>
            public static DatatypeId Id(IMessage message) => ((IMetadataProvider<ICollectionDatatypeMetadata>)message).Metadata.DatatypeId;
        }

        /// <summary>
        /// For example, Data "\"7XK2Q93\"" with typeof(string) gives 7XK2Q93.
        /// </summary>
        private static object? Value(PropertyUpdateEventArgs e) => JsonConvert.DeserializeObject(e.Data, e.Type);

        [Fact]
        public void DescribesItself()
        {
            var info = new Host().Plugin.GetAgentPluginInfo();

            Assert.Equal("System Globals Support Plugin", info.PluginName);
            Assert.Equal(SystemGlobalsPluginInfo.Guid, info.PluginGuid);
            Assert.True(info.PluginEnabled);
        }

        [Fact]
        public async Task InitializesOnceTheDataManagerIs()
        {
            var host = new Host();
            Assert.Equal(InitializationState.Uninitialized, await host.Plugin.GetCurrentInitializationStateAsync());

            await host.StartAsync();

            Assert.Equal(InitializationState.Initialized, await host.Plugin.GetCurrentInitializationStateAsync());
        }

        [Fact]
        public async Task PushedItemPublishesEachPropertyOnce()
        {
            var host = new Host();
            await host.StartAsync();

            // Publish calls the observers synchronously, so Published is checked right away
            // without awaiting.
            host.Push(Laptop, "System");

            // Expects exactly these three updates in this order. A SystemInformation item gives no
            // AcPowerState or MsbAcpiState.
            Assert.Equal(new[] { GlobalProperty.FormFactor, GlobalProperty.Manufacturer, GlobalProperty.ServiceTag }, host.Published.Select(e => e.Property));
            Assert.Equal(FormFactor.LAPTOP, Value(host.Published[0]));
            Assert.Equal(typeof(Manufacturer), host.Published[1].Type);
            // Data is JSON text, so a string value arrives quoted.
            Assert.Equal("\"7XK2Q93\"", host.Published[2].Data);
        }

        [Fact]
        public async Task NewSnapshotPublishesAfterAFailedInitialCollection()
        {
            var host = new Host();
            var power = host.NextAsync(GlobalProperty.AcPowerState);
            // Held before start: the plug-in can only find this snapshot by collecting during
            // StartAsync.
            host.Hold(new PowerSource { State = PowerSource.Types.PowerState.Connected }, "AdapterPlug");
            await host.StartAsync();
            await power; // the collection at subscription has found no SystemInformation by now

            var formFactor = host.NextAsync(GlobalProperty.FormFactor);
            // This is the first SystemInformation item, so it raises DatatypeStateChanged. The
            // test expects the plug-in to collect again on that event and publish FormFactor.
            host.Hold(Laptop, "System");

            Assert.Equal(FormFactor.LAPTOP, Value(await formFactor));
        }

        [Fact]
        public async Task CollectsWhatTheCollectionManagerHoldsAtSubscription()
        {
            var host = new Host();
            var serviceTag = host.NextAsync(GlobalProperty.ServiceTag);
            // Stored before the plug-in has managers, so only a collection during start can
            // produce the ServiceTag update.
            host.Hold(Laptop, "System");

            await host.StartAsync();

            Assert.Equal("7XK2Q93", Value(await serviceTag));
        }

        [Fact]
        public async Task InitialValueIsTheLastPublished()
        {
            var host = new Host();
            await host.StartAsync();
            // Both pushes use the same item, so the second, Disconnected, must be the value
            // returned as initial.
            host.Push(new PowerSource { State = PowerSource.Types.PowerState.Connected }, "AdapterPlug");
            host.Push(new PowerSource { State = PowerSource.Types.PowerState.Disconnected }, "AdapterPlug");

            var (data, type) = await host.Plugin.GetInitialValueAsync(GlobalProperty.AcPowerState, CancellationToken.None);

            Assert.Equal(PowerSource.Types.PowerState.Disconnected, JsonConvert.DeserializeObject(data, type));
            // ServiceTag was never published here, and the query is expected to throw
            // InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => host.Plugin.GetInitialValueAsync(GlobalProperty.ServiceTag, CancellationToken.None));
        }

        [Fact]
        public async Task PublishesNothingAfterStop()
        {
            var host = new Host();
            await host.StartAsync();

            host.Plugin.OnStopPlugin();
            // After OnStopPlugin a push must produce no update at all.
            host.Push(Laptop, "System");

            Assert.Empty(host.Published);
        }

        /// <summary>
        /// Expected mappings: TABLET gives LAPTOP, and TOWER or the numeric value 13 gives DESKTOP.
        /// The manufacturer names torritix ltd and CyBeReL match regardless of case, while Built
        /// for Torritix gives Other.
        /// </summary>
        [Theory]
        [InlineData("SystemInformation", "System", "{\"chassisType\":\"VM\"}", GlobalProperty.FormFactor, FormFactor.VM)]
        [InlineData("SystemInformation", "System", "{\"chassisType\":\"TABLET\"}", GlobalProperty.FormFactor, FormFactor.LAPTOP)]
        [InlineData("SystemInformation", "System", "{\"chassisType\":\"TOWER\"}", GlobalProperty.FormFactor, FormFactor.DESKTOP)]
        [InlineData("SystemInformation", "System", "{\"chassisType\":13}", GlobalProperty.FormFactor, FormFactor.DESKTOP)]
        [InlineData("SystemInformation", "System", "{\"manufacturer\":\"torritix ltd\"}", GlobalProperty.Manufacturer, Manufacturer.Torritix)]
        [InlineData("SystemInformation", "System", "{\"manufacturer\":\"CyBeReL\"}", GlobalProperty.Manufacturer, Manufacturer.Cyberel)]
        [InlineData("SystemInformation", "System", "{\"manufacturer\":\"Built for Torritix\"}", GlobalProperty.Manufacturer, Manufacturer.Other)]
        [InlineData("PowerSource", "AdapterPlug", "{\"state\":\"DISCONNECTED\"}", GlobalProperty.AcPowerState, PowerSource.Types.PowerState.Disconnected)]
        [InlineData("ModernStandbySupportStatus", "MsbAcpiEnabled", "{\"msbAcpiEnabled\":true}", GlobalProperty.MsbAcpiState, true)]
        public async Task ParsersPublishTheirProperty(string datatype, string itemId, string json, GlobalProperty property, object expected)
        {
            var host = new Host();
            await host.StartAsync();

            // Parses the case's JSON into the named message type before pushing it under the
            // case's item id.
            host.Push(JsonParser.Default.Parse(json, DatatypesReflection.Descriptor.FindTypeByName<MessageDescriptor>(datatype)), itemId);

            // Other properties may also be published; exactly one update for the tested property
            // is required.
            var published = Assert.Single(host.Published, e => e.Property == property);
            // Checks the reported Type as well as the value, for example bool for MsbAcpiState.
            Assert.Equal(expected.GetType(), published.Type);
            Assert.Equal(expected, Value(published));
        }

        [Theory]
        [InlineData("Other", false)]
        [InlineData("System", true)]
        public async Task ItemThatDoesNotParsePublishesNothing(string itemId, bool garbled)
        {
            var host = new Host();
            await host.StartAsync();

            // This is the first SystemInformation item, so it raises DatatypeStateChanged. It
            // holds either a valid message under item Other or a one-byte garbled blob under
            // System, and neither case may publish anything.
            host.CollectionManager.Add(Host.Id(Laptop), new DatatypeItem(new ItemId(itemId), garbled ? new byte[] { 0xFF } : Laptop.ToByteArray()));
            Assert.Empty(host.Published);

            host.Push(Laptop, "System");
            // A bad item must not stop later ones: a valid push still gives its three updates.
            Assert.Equal(3, host.Published.Count);
        }
    }
}
