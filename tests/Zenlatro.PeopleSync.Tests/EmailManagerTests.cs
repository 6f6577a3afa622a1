using Xunit;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;

namespace Zenlatro.PeopleSync.Tests;

public class EmailManagerTests
{
    [Fact]
    public void UnsetSenderAndNoAppManagerUrlStillSendThroughSmtp()
    {
        var config = new Zenlatro.PeopleSync.Core.Entities.Configuration
        {
            EmailSettings = new EmailSettings { SmtpHost = "127.0.0.1", SmtpPort = "2525", SendUsingAppManager = true, NotifyTo = "admin@zenlatro.example" },
            Environments = [new EnvironmentConfiguration { TenantConfigurations = [new TenantConfiguration { ZenlatroUrls = [new Dictionary<string, string>()] }] }]
        };

        Assert.True(EmailManager.Send(config, "Sync completed", null));
    }
}
