using System.Runtime.CompilerServices;
using NextVscPdaConnector;
using NextVscService;
using Xunit;

namespace Tests;

/// <summary>
/// The connector against the NextVSC service stand-in. The pipe name is fixed, so these tests
/// share one class (xunit runs them one after another).
/// </summary>
public class NextVscPdaConnectorTests
{
    /// <summary>
    /// Off Windows .NET puts a named pipe in the temp folder; a folder of this run's own keeps the
    /// fixed pipe name from meeting another test run's.
    /// </summary>
    [ModuleInitializer]
    internal static void PrivatePipeFolder() =>
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateTempSubdirectory("pipes").FullName);

    private static readonly string CompatibleVersion = Connector.Version.ToString(3);

    [Fact]
    public async Task ConnectorCreatesListsAndDeletesCard()
    {
        using var service = new Service(CompatibleVersion);
        Guid tokenId;
        using (var connector = await Connector.CreateAndConnect())
        {
            tokenId = await connector.CreateToken(new byte[4], new byte[24], "Alice");
            await Assert.ThrowsAsync<ResponseException>(() => connector.CreateToken(new byte[4], null, "Bob"));
        }

        using (var connector = await Connector.CreateAndConnect())
        {
            Assert.True(await connector.TokenExists(tokenId));
            Assert.StartsWith(@"ROOT\SMARTCARDREADER\", await connector.FetchReaderDeviceInstanceId(tokenId));
            await connector.DeleteToken(tokenId);
            Assert.False(await connector.TokenExists(tokenId));
            await Assert.ThrowsAsync<UnknownTokenIdException>(() => connector.DeleteToken(tokenId));
            await Assert.ThrowsAsync<UnknownTokenIdException>(() => connector.FetchReaderDeviceInstanceId(tokenId));
        }
    }

    [Fact]
    public async Task VersionCheckRefusesIncompatibleService()
    {
        using (new Service($"{Connector.Version.Major + 1}.0.0"))
        {
            await Assert.ThrowsAsync<ConnectorException>(Connector.CreateAndConnect);
        }
        Assert.True(Connector.IsCompatibleProtocolVersion(new Version(2, 3), new Version(2, 5)));
        Assert.False(Connector.IsCompatibleProtocolVersion(new Version(2, 3), new Version(2, 1)));
    }
}
