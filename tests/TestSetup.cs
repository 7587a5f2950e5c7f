/*
 * Points the app's data folder (AppPaths, under local application data) at a fresh temporary
 * folder before any test runs, so that tests never touch the real settings or sign-in.
 */
using System.Runtime.CompilerServices;

namespace BravaNo.Tests;

internal static class TestSetup
{
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("bravano-tests").FullName);
}
