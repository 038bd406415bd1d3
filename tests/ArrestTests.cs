/*
 * Exercises the cuffing, arrest and resist flows through commands and events, asserting the server
 * events recorded by Sent, the animations played, props, disabled controls and the isCuffed state
 * bag key. Each test places a second player at a chosen distance along the Y axis, issues a
 * command or fires an event, then advances simulated time with Host.Run. The waits matter:
 * animations, sounds and state changes only appear after the scripted delays have run, so
 * shortening a Run can turn a passing assertion into a failing one.
 */
using CitizenFX.Core;
using CitizenFX.Core.Native;
using CitizenFX.Core.Stub;

public class ArrestTests : LeoTest
{
    [Fact]
    public void CuffWalksBehindSendsGetCuffedAndPlaysTheCuffing()
    {
        // At 1.5 units the target is within /cuff reach, and the cuffing player is moved to Y 0.5,
        // one unit short of it.
        Other(1.5f);
        Command("/cuff");
        Host.Run(500);
        Assert.Equal(2, Sent("TelleRen-LEO:GetCuffed").Single().Args[0]);
        Assert.Equal(0.5f, Me.Position.Y, 2);
        Assert.True(Me.PlayingAnim("mp_arresting", "a_uncuff"));
        // handcuffsOn is the fifth argument of the sound request, which is only sent after the
        // further 1.5 seconds of the cuffing sequence.
        Host.Run(1500);
        Assert.Equal("handcuffsOn", Sent("TelleRen-LEO-Server:SoundToCoords").Single().Args[4]);
    }

    [Fact]
    public void CuffReachesOnlyNearPlayersAndUncuffsACuffedOne()
    {
        // At 5 units the target is out of reach, so three seconds pass with no GetCuffed.
        var other = Other(5f);
        Command("/cuff");
        Host.Run(3000);
        Assert.Empty(Sent("TelleRen-LEO:GetCuffed"));
        PedOf(other).Position = new CitizenFX.Core.Vector3(0, 0.8f, 0);
        // Moved to 0.8 units and marked cuffed through its replicated state bag, the same /cuff
        // now sends GetUnCuffed instead of cuffing again.
        other.State.Set("isCuffed", true, true);
        Command("/cuff");
        Host.Run(3000);
        Assert.Empty(Sent("TelleRen-LEO:GetCuffed"));
        Assert.Single(Sent("TelleRen-LEO:GetUnCuffed"));
    }

    [Fact]
    public void CuffhSendsGetCuffedRoughAndPlaysThePairedAnim()
    {
        Other(1.5f);
        Command("/cuffh");
        Host.Run(500);
        Assert.Equal(2, Sent("TelleRen-LEO:GetCuffedRough").Single().Args[0]);
        Assert.True(Me.PlayingAnim("mp_arrest_paired", "cop_p2_back_left"));
    }

    [Fact]
    public void UncuffReachesACuffedPlayerWithinOneMetre()
    {
        var other = Other(1.5f);
        other.State.Set("isCuffed", true, true);
        Command("/uncuff");
        Host.Run(2000);
        // At 1.5 units the target is close enough for /cuff but not for /uncuff, which only
        // reaches it at the 0.8-unit position below.
        Assert.Empty(Sent("TelleRen-LEO:GetUnCuffed"));
        PedOf(other).Position = new CitizenFX.Core.Vector3(0, 0.8f, 0);
        Command("/uncuff");
        Host.Run(1600);
        Assert.Equal(2, Sent("TelleRen-LEO:GetUnCuffed").Single().Args[0]);
        Assert.True(Me.PlayingAnim("mp_arresting", "a_uncuff"));
        Host.Run(1500);
        Assert.Equal("handcuffsOff", Sent("TelleRen-LEO-Server:SoundToCoords").Single().Args[4]);
        PedOf(other).Position = new Vector3(0, 5, 0);
        // With the first target moved away and a third player placed 0.8 units behind who was
        // never marked cuffed, /uncuff must finish without logging a script error.
        Host.AddPlayer(3, new Vector3(0, -0.8f, 0));
        Command("/uncuff");
        Assert.DoesNotContain(Host.Log, l => l.StartsWith("script error"));
    }

    [Fact]
    public void HandleArrestedAttachesToTheCopThenCuffsAndCuffedTickHoldsThePed()
    {
        var cop = Other(1f);
        // The cop stands 1 unit away; within 300 ms the arrested ped is attached to it and the
        // fight prompt is drawn.
        Host.Event("TelleRen-LEO:HandleArrested", 2, false);
        Host.Run(300);
        Assert.Equal(cop.Ped, Me.AttachedTo);
        Assert.Contains(Host.DrawnText, t => t.StartsWith("Press [E] to fight arrest"));
        // About four seconds later the cuffing completes: isCuffed is set, handcuffs are on and
        // the cuff prop is attached to the ped.
        Host.Run(4000);
        Assert.True((bool)MyState("isCuffed"));
        Assert.True(Me.Handcuffs);
        Assert.Equal(Me.Handle, Single("p_cs_cuffs_02_s").AttachedTo);
        // Clearing the ped's tasks and running one frame shows the cuffed tick putting the idle
        // clip back and disabling controls 24 and 140 on that frame.
        API.ClearPedTasks(Me.Handle);
        Host.Frame();
        Assert.Contains(24, Host.Disabled);
        Assert.Contains(140, Host.Disabled);
        Assert.True(Me.PlayingAnim("mp_arresting", "idle"));
    }

    [Fact]
    public void FightingTheArrestWithEDependsOnTheRoll()
    {
        Other(1f);
        // Roll fixes the random outcome, so the same key press succeeds here and fails in the
        // second round below.
        Roll(high: true);
        Host.Event("TelleRen-LEO:HandleArrested", 2, true);
        Host.Run(500);
        Host.Press(38);
        Host.Run(4000);
        Assert.Single(Sent("TelleRen-LEO:ResistArrest"));
        Assert.NotEmpty(Sent("TelleRen-LEO:Resisted"));
        Assert.False((bool)MyState("isCuffed"));
        Assert.True(Notified("Successfully Resisted"));

        // The second round reuses the same cop, showing that a failed resist still ends with
        // isCuffed set.
        Roll(high: false);
        Host.Event("TelleRen-LEO:HandleArrested", 2, false);
        Host.Run(500);
        Host.Press(38);
        Host.Run(4000);
        Assert.True(Notified("Resisting failed."));
        Assert.True((bool)MyState("isCuffed"));
    }

    [Fact]
    public void UnCuffedFreesThePedAndRemovesTheCuffs()
    {
        Other(1f);
        Host.Event("TelleRen-LEO:HandleArrested", 2, false);
        Host.Run(4000);
        var cuffs = Single("p_cs_cuffs_02_s");
        // UnCuffed freezes the ped during the uncuffing; only after the later six seconds is
        // isCuffed cleared, the cuff prop deleted and the ped unfrozen.
        Host.Event("TelleRen-LEO:UnCuffed", 2);
        Host.Run(1000);
        Assert.True(Me.Frozen);
        Host.Run(6000);
        Assert.False((bool)MyState("isCuffed"));
        Assert.Null(Host.Entity(cuffs.Handle));
        Assert.False(Me.Frozen);
        Assert.False(Me.Handcuffs);
    }

    [Fact]
    public void ResistedReleasesTheCopsGrabAndHandleResistedElbowsThenRagdolls()
    {
        Other(1.5f);
        Command("/grab");
        Host.Run(500);
        // Resisted_c drops the cop's grab without sending GetUngrabbed, so the next /grab grabs
        // again and a second GetGrabbed is sent instead of a release.
        Host.Event("TelleRen-LEO:Resisted_c");
        Host.Run(100);
        Command("/grab");
        Host.Run(500);
        Assert.Equal(2, Sent("TelleRen-LEO:GetGrabbed").Count);
        Assert.Empty(Sent("TelleRen-LEO:GetUngrabbed"));

        Host.Event("TelleRen-LEO:HandleResisted");
        Host.Run(300);
        Assert.True(Me.PlayingAnim("melee@unarmed@streamed_core", "victim_takedown_front_elbow"));
        Host.Run(3000);
        Assert.True(API.IsPedRagdoll(Me.Handle));
    }
}
