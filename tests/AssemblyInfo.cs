using System;
using System.Runtime.CompilerServices;

// The engine stand-in is static state, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Sytedex.Tests
{
    static class TestEnvironment
    {
        // No test reaches the LLM address the code names by default: the authored lines answer,
        // unless a test points SYTEDEX_LLM_ENDPOINT at the stand-in server it starts.
        [ModuleInitializer]
        internal static void Offline() => Environment.SetEnvironmentVariable("SYTEDEX_DIALOGUE_MODE", "offline");
    }
}
