// Every test reads and writes the one real config directory, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalvidex.PcClient.Tests;

/// <summary>The collection every test class joins: they share DeviceIdentity.ConfigDirectory.</summary>
[CollectionDefinition("Config", DisableParallelization = true)]
public sealed class ConfigCollection
{
}
