using Zenlatro.Tests;

namespace Zenlatro.Ai.Tests;

/// <summary>Runs the embeddings stand-in (stubs/AiServices) in this process on a free loopback port.</summary>
public class AiServicesFixture
{
    public string Endpoint { get; }

    public AiServicesFixture()
    {
        Endpoint = StandIn.Start("AiServices", "http");
    }
}
