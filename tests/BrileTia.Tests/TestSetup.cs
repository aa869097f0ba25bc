using System.Runtime.CompilerServices;

// The program keeps its login session, box link and serial port in process-wide singletons, as it does
// at run time: the test classes take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrileTia.Tests;

static class TestSetup
{
    /// <summary>Pages wait on the server and box stand-ins; a loaded 2-core machine needs more than bunit's default second.</summary>
    [ModuleInitializer]
    internal static void Init() => BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(15);
}
