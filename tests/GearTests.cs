/*
 * Checks the gear commands, flashlight in its modes, megaphone and cop idle, plus the per-frame
 * clearing of action mode, through props attached or deleted, animations, voice distance and
 * scenarios. Random choices in cop idle are steered by SeedWhere with a lambda that replays the
 * expected sequence of draws.
 */
using CitizenFX.Core;
using CitizenFX.Core.Stub;
using Newtonsoft.Json.Linq;

public class GearTests : LeoTest
{
    [Fact]
    public void FlashlightTakesOutSwapsAndPutsAway()
    {
        // Mode 1 attaches the flashlight prop with the patrol torch clip; pressing 79 swaps to the
        // shine-torch pose in one frame and 73 puts it away, deleting the prop.
        Command("/flashlight 1");
        Host.Run(300);
        var flashlight = Single("prop_bd_flashlight_01");
        Assert.Equal(Me.Handle, flashlight.AttachedTo);
        Assert.True(Me.PlayingAnim("ambincarmalepatroltorchbase", "base"));
        Host.Press(79);
        Host.Frame();
        Assert.True(Me.PlayingAnim("amb@world_human_security_shine_torch@male@base", "base"));
        Host.Press(73);
        Host.Run(2000);
        Assert.Null(Host.Entity(flashlight.Handle));
        Assert.False(Me.PlayingAnyAnim);
        // A flashlight of the same model owned by another player stands nearby; putting away mode
        // 2 must finish within ten real seconds and leave that prop in place.
        var theirs = Host.Create("object", flashlight.Model, new Vector3(0, 0.3f, 0));
        theirs.Owner = Other(3f).Index;
        Command("/flashlight 2");
        Host.Run(300);
        Host.Press(73);
        Assert.True(Task.Run(() => Host.Run(2000)).Wait(10000));
        Assert.NotNull(Host.Entity(theirs.Handle));
    }

    [Fact]
    public void FlashlightPositionThreePoints()
    {
        Command("/flashlight 3");
        Host.Run(300);
        Assert.Equal("task_mp_pointing", Me.MoveNetwork);
        Assert.Equal(Me.Handle, Single("prop_bd_flashlight_01").AttachedTo);
    }

    [Fact]
    public void MegaphoneTogglesThePropTheAnimAndTheVoiceDistance()
    {
        Command("/megaphone");
        Host.Run(400);
        var megaphone = Single("prop_megaphone_01");
        Assert.Equal(Me.Handle, megaphone.AttachedTo);
        Assert.True(Me.PlayingAnim("telleren@megaphone", "megaphone_clip"));
        // Voice distance is 50 while the megaphone is out and 8 once it is put away.
        Assert.Equal(50f, Host.VoiceDistance);
        Command("/megaphone");
        Host.Run(200);
        Assert.Null(Host.Entity(megaphone.Handle));
        Assert.Equal(8f, Host.VoiceDistance);
    }

    [Fact]
    public void CopIdlePlaysAnEntryWhenStillStopsOnWalkingAndTogglesOff()
    {
        var entries = JArray.Parse(File.ReadAllText(Path.Combine(Root, "CopAnims.json")));
        // The lambda replays the draws in order, a delay in 15000–45000 and then an entry index,
        // accepting only seeds whose entry is not a scenario.
        SeedWhere(r => { r.Next(15000, 45000); return !(bool)entries[r.Next(0, entries.Count)]["isScenario"]!; });
        Command("/copidle");
        Host.Run(4000);
        Assert.Contains(entries, e => Me.PlayingAnim((string)e["dict"]!, (string)e["anim"]!));
        Me.Gait = "walk";
        Host.Frame();
        Assert.False(Me.PlayingAnyAnim);
        Command("/copidle");
        Me.Gait = "";
        // With /copidle toggled off, a minute of standing still must start neither a clip nor a
        // scenario.
        Host.Run(60000);
        Assert.False(Me.PlayingAnyAnim);
        Assert.Null(Me.Scenario);
    }

    [Fact]
    public void CopIdleGoesOnAfterAScenarioEntry()
    {
        // Accepted seeds pick entry 0 first and, after the further draws, entry 1; the asserts
        // below expect the scenario and then the idle_a clip.
        SeedWhere(r => { r.Next(15000, 45000); if (r.Next(0, 6) != 0) return false; r.Next(1500, 3500); r.Next(15000, 45000); return r.Next(0, 6) == 1; });
        Command("/copidle");
        Host.Run(4000);
        Assert.Equal("WORLD_HUMAN_COP_IDLES", Me.Scenario);
        // Frames run until the scenario ends, capped at 50 simulated seconds, so the wait for the
        // next entry counts from that end.
        for (int end = Host.Now + 50000; Me.Scenario != null && Host.Now < end;) Host.Frame();
        Host.Run(3600);
        Assert.True(Me.PlayingAnim("amb@world_human_cop_idles@male@idle_a", "idle_a"));
    }

    [Fact]
    public void NoFightStanceClearsActionMode()
    {
        Me.ActionMode = true;
        Host.Frame();
        Assert.False(Me.ActionMode);
    }
}
