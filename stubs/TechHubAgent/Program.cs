// Stands in for the TechHub agent: loads the plug-in, feeds it the datatype items read from the input
// (lines of "<Datatype> <ItemId> <JSON>") and prints what it publishes.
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

var agent = new Agent();
var dataManager = new DataManager();
var collectionManager = new CollectionManager();

var plugin = new SystemGlobalsSupport(agent);
var info = plugin.GetAgentPluginInfo();
Console.WriteLine($"{info.PluginName} {info.PluginVersion} {info.PluginGuid}");
plugin.OnStartPlugin();

plugin.PropertyUpdateEvent += (_, e) => Console.WriteLine($"{e.Property} = {JsonConvert.DeserializeObject(e.Data, e.Type)} ({e.Type.Name})");
var initialized = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
plugin.InitializationStateNotification += (_, e) =>
{
    if (e.CurrentState == InitializationState.Initialized)
    {
        initialized.TrySetResult();
    }
};

agent.StartPlugins(dataManager, collectionManager);
collectionManager.Initialize();
dataManager.Initialize();
await initialized.Task;

using TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
while (input.ReadLine() is { } line)
{
    if (string.IsNullOrWhiteSpace(line))
    {
        continue;
    }

    try
    {
        var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        var descriptor = parts.Length == 3 ? DatatypesReflection.Descriptor.FindTypeByName<MessageDescriptor>(parts[0]) : null;
        if (descriptor == null)
        {
            throw new FormatException("expected <Datatype> <ItemId> <JSON> naming a datatype");
        }

        var message = JsonParser.Default.Parse(parts[2], descriptor);
        var datatypeId = ((IMetadataProvider<ICollectionDatatypeMetadata>)message).Metadata.DatatypeId;
        var item = new DatatypeItem(new ItemId(parts[1]), message.ToByteArray());
        collectionManager.Add(datatypeId, item);
        dataManager.Publish(datatypeId, item);
    }
    catch (Exception ex)
    {
        Console.WriteLine($"error in line \"{line}\": {ex.Message}");
    }
}

foreach (var property in Enum.GetValues<GlobalProperty>())
{
    try
    {
        var (data, type) = await plugin.GetInitialValueAsync(property, CancellationToken.None);
        Console.WriteLine($"initial {property} = {JsonConvert.DeserializeObject(data, type)}");
    }
    catch (Exception ex)
    {
        Console.WriteLine($"initial {property}: {ex.Message}");
    }
}

plugin.OnStopPlugin();
return 0;
