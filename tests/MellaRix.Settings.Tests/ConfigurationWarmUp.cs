using System;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using Xunit;

// Mono 6.8 races when test classes load and compile the same assemblies on parallel threads: a
// run can fail every test with "Method has zero rva" or crash the test host. The tests run one
// at a time; this also keeps the one test that writes the per-user config file apart from the
// shells of other tests, which read it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MellaRix.Settings.Tests
{
    /// <summary>
    /// Mono's configuration system is not safe to load from two threads at once: the first
    /// JavaScriptSerializer that two threads build (each settings-center stand-in has one) can fail
    /// with "Item has already been added". Building one before any test runs keeps them apart.
    /// </summary>
    internal static class ConfigurationWarmUp
    {
        [ModuleInitializer]
        internal static void Load()
        {
            new JavaScriptSerializer();
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>net48 lacks this attribute; the compiler needs only its name.</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
