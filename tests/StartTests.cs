/*
 * Checks what loading the resource alone does, without the LeoTest Init: the spawn and handshake
 * events each go out once, the log records a refused start, and the radial menu still registers
 * its commands, F1 mapping and NUI callbacks.
 */
using CitizenFX.Core.Stub;

public class StartTests : ResourceTest
{
    [Fact]
    public void LoadingSendsPlayerSpawnedAndTheRefusedHandshakeRegistersNoLeoCommand()
    {
        Host.Run(3000);
        Assert.Single(Sent("TelleRen-LEO:PlayerSpawned"));
        Assert.Single(Sent("TelleRen-LEO:DesyncProtector"));
        Assert.Contains("script: Not started", Host.Log);
        Assert.DoesNotContain("script: Started", Host.Log);
        // Cuff and grab belong to the LEO part, which stays unregistered when the start is
        // refused.
        Assert.False(Host.Commands.ContainsKey("cuff"));
        Assert.False(Host.Commands.ContainsKey("grab"));
    }

    [Fact]
    public void TheRadialMenuRegistersItsCommandsKeyMappingAndNuiCallbacks()
    {
        Host.Run(1500);
        Assert.True(Host.Commands.ContainsKey("TelleRen-LEO:OpenMenu"));
        Assert.True(Host.Commands.ContainsKey("TelleRen-LEO:CloseMenu"));
        Assert.Equal("F1", Host.KeyMappings["TelleRen-LEO:OpenMenu"]);
        Assert.Subset(new HashSet<string> { "MenuClosed", "ItemClick", "Back" }, Host.NuiCallbacks);
        Assert.Contains(Host.NuiMessages, m => m.Contains("\"SetKey\"") && m.Contains("\"F1\""));
    }
}
