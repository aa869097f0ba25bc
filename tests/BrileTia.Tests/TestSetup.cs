using System.Runtime.CompilerServices;

// The program keeps its login session, box link and serial port in process-wide singletons, as it does
// at run time: the test classes take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrileTia.Tests;

static class TestSetup
{
    /// <summary>Pages wait on the server and box stand-ins; a loaded 2-core machine needs more than bunit's default second.
    /// The program's background loops (session refresher, port status) each keep a pool thread asleep for good, and every
    /// test that logs in or opens a port starts more: the pool starts with room for them, so that the box's 100 ms
    /// replies are not left waiting for a thread.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(15);
        ThreadPool.SetMinThreads(64, 64);
    }
}
