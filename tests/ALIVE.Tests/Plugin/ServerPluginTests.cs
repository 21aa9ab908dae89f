/*
 * Declares the xUnit collection that shares one ServerPluginFixture across every class tagged
 * "server plug-in". It checks from the fixture's log and data folder that the plug-in started,
 * created alive.db and began listening.
 */
using Xunit;

namespace ALIVE.Tests.Plugin;

[CollectionDefinition("server plug-in")]
public class ServerPluginCollection : ICollectionFixture<ServerPluginFixture>
{
}

[Collection("server plug-in")]
public class ServerPluginTests(ServerPluginFixture server)
{
    [Fact]
    public void Starts_in_the_host_opens_its_store_and_says_it_is_ready()
    {
        Assert.Contains("ALIVE ready: 0.61.0, schema 1, 7 definitions published", server.Log);
        Assert.DoesNotContain("NOT ready", server.Log);
        Assert.True(File.Exists(Path.Combine(server.Data, "alive.db")));
        Assert.Contains("listening on http://127.0.0.1:" + server.WebPort + "/", server.Log);
    }
}
