/*
 * Checks the NUI menu, sound NUI messages and INI number parsing. Menu tests read the last message
 * posted to NUI, parse its items field to list the shown ids, drive clicks through Host.PostNui as
 * the page would, and check NUI focus. Sound tests follow sendSound and updateDistance messages as
 * the player moves, and the settings test reads an INI file under a culture whose decimal
 * separator is a comma.
 */
using System.Globalization;
using CitizenFX.Core;
using CitizenFX.Core.Stub;
using Newtonsoft.Json.Linq;

public class MenuTests : ResourceTest
{
    /// <summary>
    /// Each menu test runs 1.5 seconds before acting, so the resource has loaded its menu before
    /// any command.
    /// </summary>
    public MenuTests() => Host.Run(1500);

    static JObject LastMenu() => JObject.Parse(Host.NuiMessages.Last());
    /// <summary>
    /// The items field is itself a JSON string, hence the second parse.
    /// </summary>
    static List<string> Shown(JObject m) => JObject.Parse((string)m["items"]!)["items"]!.Select(i => (string)i["id"]!).ToList();

    [Fact]
    public void OpenByCommandOrEventRendersMenuJsonsItemsWithFocus()
    {
        Command("/TelleRen-LEO:OpenMenu");
        var m = LastMenu();
        Assert.Equal("RenderMenu", (string)m["action"]!);
        // Top-level ids appear in the order of the menu definition, with close last.
        Assert.Equal(new[] { "cuff", "uncuff", "grab", "frisk", "hu", "vehicle", "breath", "close" }, Shown(m));
        Assert.True(Host.NuiFocus);
        Host.NuiMessages.Clear();
        Host.Event("TelleRen-LEO:OpenMenuCommand");
        Assert.Equal("RenderMenu", (string)LastMenu()["action"]!);
    }

    [Fact]
    public void SubmenuRendersWithBackAndBackReturnsAbove()
    {
        Command("/TelleRen-LEO:OpenMenu");
        // Clicking a submenu item answers "ok" and renders its children with back set, while the
        // top level renders with back false.
        Assert.Equal("\"ok\"", Host.PostNui("ItemClick", "{\"itemId\":\"vehicle\"}"));
        var m = LastMenu();
        Assert.True((bool)m["back"]!);
        Assert.Equal(new[] { "seat", "unseat", "pull", "searchvehicle", "spotlight" }, Shown(m));
        Host.PostNui("Back", "{}");
        Assert.False((bool)LastMenu()["back"]!);
        Assert.Contains("cuff", Shown(LastMenu()));
    }

    [Fact]
    public void ItemsRunTheirActionByTypeAndCloseHoldsOpenForASecond()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // A three-item menu.json in a temporary folder, loaded after Host.Reset, covers each
        // actionType: command, client event, and server event with close set.
        File.WriteAllText(Path.Combine(dir, "menu.json"), "[{\"id\":\"c\",\"actionType\":\"command\",\"action\":\"TelleRen-LEO:CloseMenu\"}," +
            "{\"id\":\"e\",\"actionType\":\"client\",\"action\":\"my:client\"},{\"id\":\"s\",\"actionType\":\"server\",\"action\":\"my:server\",\"close\":true}]");
        Host.Reset();
        Host.Load("TelleRen-LEO", dir, typeof(CyreZo.Client.ClientMain).Assembly);
        Host.Run(1500);
        Command("/TelleRen-LEO:OpenMenu");
        Host.PostNui("ItemClick", "{\"itemId\":\"c\"}");
        Assert.False(Host.NuiFocus);
        Host.PostNui("ItemClick", "{\"itemId\":\"e\"}");
        Assert.Contains("event my:client []", Host.Log);
        Command("/TelleRen-LEO:OpenMenu");
        Host.PostNui("ItemClick", "{\"itemId\":\"s\"}");
        Assert.Single(Sent("my:server"));
        // close hides the menu, and OpenMenu within the next second renders nothing; after 1000 ms
        // it renders again.
        Assert.False((bool)LastMenu()["visible"]!);
        Host.NuiMessages.Clear();
        Command("/TelleRen-LEO:OpenMenu");
        Assert.Empty(Host.NuiMessages);
        Host.Run(1000);
        Command("/TelleRen-LEO:OpenMenu");
        Assert.Equal("RenderMenu", (string)LastMenu()["action"]!);
    }

    [Fact]
    public void ClickWithoutOrWithUnknownIdIsRefused()
    {
        // A missing itemId is answered with an error text, while an unknown id is only logged.
        Assert.Contains("Item ID not specified!", Host.PostNui("ItemClick", "{}"));
        Host.PostNui("ItemClick", "{\"itemId\":\"nope\"}");
        Assert.Contains("script: Could not find nope", Host.Log);
    }

    [Fact]
    public void MenuClosedAndCloseCommandHideAndReleaseFocus()
    {
        Command("/TelleRen-LEO:OpenMenu");
        Host.PostNui("MenuClosed", "{}");
        Assert.False((bool)LastMenu()["visible"]!);
        Assert.False(Host.NuiFocus);
        Command("/TelleRen-LEO:OpenMenu");
        Command("/TelleRen-LEO:CloseMenu");
        // CloseMenu posts a Visible action, whereas MenuClosed posts a message with visible false;
        // both release focus.
        Assert.Equal("Visible", (string)LastMenu()["action"]!);
        Assert.False(Host.NuiFocus);
    }
}

public class SoundTests : LeoTest
{
    [Fact]
    public void SoundToCoordsPlaysThenFollowsTheDistanceUntilItsEnd()
    {
        // The sound is at (3, 4, 0) with radius 20, so the first distance from the origin is 5;
        // after moving to (3, 14, 0) the update reports 10.
        Host.Event("TelleRen-LEO:SoundToCoords", 3f, 4f, 0f, 20f, "handcuffsOn", 0.75f);
        var first = JObject.Parse(Host.NuiMessages.Last());
        Assert.Equal("sendSound", (string)first["submissionType"]!);
        Assert.Equal(5f, (float)first["distance"]!, 2);
        Me.Position = new Vector3(3, 14, 0);
        Host.Run(200);
        var update = JObject.Parse(Host.NuiMessages.Last());
        Assert.Equal("updateDistance", (string)update["submissionType"]!);
        Assert.Equal(10f, (float)update["distance"]!, 2);
        // After two simulated minutes the sound has ended, so the next second adds no messages.
        Host.Run(120000);
        int count = Host.NuiMessages.Count;
        Host.Run(1000);
        Assert.Equal(count, Host.NuiMessages.Count);
    }

    [Fact]
    public void SoundFarBeyondTheRadiusSendsNothing()
    {
        Host.NuiMessages.Clear();
        // At 5000 units, far outside the 20-unit radius, nothing is posted at all.
        Host.Event("TelleRen-LEO:SoundToCoords", 5000f, 0f, 0f, 20f, "handcuffsOn", 0.75f);
        Host.Run(500);
        Assert.Empty(Host.NuiMessages);
    }
}

public class SettingsTests : ResourceTest
{
    [Fact]
    public void DottedFractionsReadTheSameInACommaCulture()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "settings.ini"), "[settings]\nradius = 1.5\n");
        Host.ResourceFolders["TelleRen-Settings"] = dir;
        var culture = CultureInfo.CurrentCulture;
        // de-DE reads a comma as the decimal separator, yet both getters must still return 1.5 for
        // the dotted value; the culture is restored in finally so other tests are unaffected.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var config = new Config.Reader.iniconfig("TelleRen-Settings", "settings.ini");
            Assert.Equal(1.5f, config.GetFloatValue("settings", "radius", 0f));
            Assert.Equal(1.5, config.GetDoubleValue("settings", "radius", 0));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
