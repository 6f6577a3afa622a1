using Zenlatro.PeopleSync.Core.Entities;
using Xunit;

namespace Zenlatro.PeopleSync.Tests;

/// <summary>
/// The jobs TaskFactory starts for each option. The storage plug-in named here does not exist,
/// so the started jobs end at once; only their number is looked at.
/// </summary>
public class TaskFactoryTests
{
    private static Configuration Config(int preferenceRequests)
    {
        return new Configuration
        {
            SyncConfiguration = new SyncConfiguration { StorageAssemblyType = "NoSuch.Assembly, NoSuch.Assembly.Storage" },
            Environments = new List<EnvironmentConfiguration>
            {
                new EnvironmentConfiguration { Name = "a", TenantConfigurations = new List<TenantConfiguration>() },
                new EnvironmentConfiguration { Name = "b", TenantConfigurations = new List<TenantConfiguration>() }
            },
            GraphPreferencesSettings = new GraphPreferencesSettings { SyncRequests = Enumerable.Range(0, preferenceRequests).Select(_ => new SyncRequest()).ToList() }
        };
    }

    private static int JobCount(Configuration config, params string[] args)
    {
        var jobs = new TaskFactory().Create(config, new SyncCommandLineArgs(args), null);
        Task.WhenAll(jobs).ContinueWith(_ => { }).Wait();
        return jobs.Count;
    }

    [Theory]
    [InlineData(1, 4)]                                  // a sync and a preference job per environment
    [InlineData(2, 2, "/SyncPersonaFieldsOnly")]        // the sync only
    [InlineData(2, 4, "/ProcessUserPreferencesOnly")]   // the preference jobs only
    [InlineData(2, 0, "/BootstrapAll")]                 // left to ParallelLibrary
    [InlineData(2, 2, "/ForceExportPersonaFields:department", "/ProcessUserPreferencesOnly")] // first option wins
    [InlineData(2, 6, "/ForceUserPersonaUpdate")]       // without a tenant the flag is passed over
    public void CreatesTheJobsOfTheFirstMatchingOption(int preferenceRequests, int expected, params string[] args)
    {
        Assert.Equal(expected, JobCount(Config(preferenceRequests), args));
    }
}
