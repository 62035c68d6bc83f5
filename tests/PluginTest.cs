using Xunit;

// Harmony patches are process-wide: one started plugin for the whole run, and no parallel tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BravaVan.TelviNix.Tests
{
    public abstract class PluginTest
    {
        static PluginTest()
        {
            // The example's host part starts the plugin the way the loader does.
            Program.StartHost();
        }
    }
}
