/*
 * Checks how ParseArgs tokenizes flags and how SyncCommandLineArgs maps them to options.
 */
using Xunit;

namespace Zenlatro.PeopleSync.Tests;

public class ArgumentTests
{
    [Fact]
    public void FlagValueIsSplitAtTheFirstColonAndLooseArgumentsComeLast()
    {
        // Only the first colon splits, so "c:\x" stays whole.
        var tokens = ParseArgs.GetTokens(new[] { "loose1", "/ViewPersonaField:c:\\x", "/SyncBackup", "loose2" }).ToList();

        Assert.Equal(new[] { "/ViewPersonaField", "/SyncBackup", null }, tokens.Select(t => t.Flag));
        Assert.Equal("c:\\x", tokens[0].Args.Single());
        Assert.Null(tokens[1].Args);
        Assert.Equal(new[] { "loose1", "loose2" }, tokens[2].Args);
    }

    [Fact]
    public void FlagsSetTheirOptions()
    {
        // The lowercase flag still sets CheckDotNetProcesses. A valueless
        // /ForceExportPersonaFields yields an empty string, while an unset flag stays null.
        var args = new SyncCommandLineArgs(new[] { "/checkdotnetprocesses:3", "/ForceUserPersonaUpdate", "/Tenant:t1", "/BootstrapAll:false", "/ForceExportPersonaFields" });

        Assert.Equal(3, args.CheckDotNetProcesses);
        Assert.True(args.ForceUserPersonaUpdate);
        Assert.Equal("t1", args.Tenant);
        Assert.False(args.BootstrapAll);
        Assert.Equal(string.Empty, args.ForceExportPersonaFields);
        Assert.Null(args.ViewPersonaField);
    }
}
