using System;
using System.IO;
using Xunit;

// Every test shares Settings.Dir through the environment, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralverio.Tests
{
    /// <summary>
    /// Gives each test an empty profile: Settings.Dir follows Mono's ApplicationData, which
    /// follows XDG_CONFIG_HOME.
    /// </summary>
    public abstract class ProfileTest
    {
        protected readonly string ProfileDir;

        protected ProfileTest()
        {
            ProfileDir = Path.Combine(Path.GetTempPath(), "ralverio-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ProfileDir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ProfileDir);
        }
    }
}
