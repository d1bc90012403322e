using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SyveRel.Tests;

/// <summary>
/// Points the user folders (XDG_CONFIG_HOME / XDG_DATA_HOME, where .NET finds them here) at a fresh
/// temporary folder before anything touches <c>Paths</c>, so no test reads or writes real SYVEREL data.
/// </summary>
internal static class TestEnvironment
{
    /// <summary>
    /// A module initializer runs before any test in this assembly can touch Paths.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var root = Directory.CreateTempSubdirectory("syverel-tests-").FullName;
        // Each variable gets its own subfolder under one fresh root per run.
        foreach (var name in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME" })
            Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(root, name)).FullName);
    }
}
