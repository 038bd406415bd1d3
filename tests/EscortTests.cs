/*
 * Covers grabbing, escorting, seating, pulling and tackling, from both the acting player's
 * commands and the target's handlers. Assertions read the server events recorded by Sent,
 * attachment and seat fields, disabled controls and the replicated state bag keys isGrabbed and
 * inVehicle. Positions are placed along the Y axis so that distance and front or back decide what
 * a command reaches, and Host.Run advances time between steps because the scripts wait before
 * acting.
 */
using CitizenFX.Core;
using CitizenFX.Core.Native;
using CitizenFX.Core.Stub;

public class EscortTests : LeoTest
{
    [Fact]
    public void GrabSendsGetGrabbedThenTheWalkOnceAndGrabAgainReleases()
    {
        // With no other player present the first /grab finds nobody and sends nothing.
        Command("/grab");
        Host.Run(500);
        Assert.Empty(Sent("TelleRen-LEO:GetGrabbed"));
        // A second empty /grab shows that failed grabs leave nothing to release: the /grab after
        // player 2 appears still sends GetGrabbed rather than GetUngrabbed.
        Command("/grab");
        Host.AddPlayer(2, new Vector3(0, 1.5f, 0));
        Command("/grab");
        Host.Run(500);
        Assert.Equal(2, Sent("TelleRen-LEO:GetGrabbed").Single().Args[0]);
        // Switching the gait to walk makes the grabber report it through SetGrabWalk with 2, true,
        // false; Single fails if it is sent more than once during the 300 ms.
        Me.Gait = "walk";
        Host.Run(300);
        Assert.Equal(new object[] { 2, true, false }, Sent("TelleRen-LEO:SetGrabWalk").Single().Args);
        // A /grab while holding releases at once: GetUngrabbed and the cleared attachment are
        // checked without advancing time.
        Command("/grab");
        Assert.Equal(2, Sent("TelleRen-LEO:GetUngrabbed").Single().Args[0]);
        Assert.Equal(0, Me.AttachedTo);
    }

    [Fact]
    public void HandleGrabbedAttachesWalksAlongAndHandleUngrabReleases()
    {
        var cop = Other(1f);
        Host.Event("TelleRen-LEO:HandleGrabbed", 2);
        Host.Run(600);
        Assert.Equal(cop.Ped, Me.AttachedTo);
        Assert.True((bool)MyState("isGrabbed"));
        Assert.Contains(Host.DrawnText, t => t.StartsWith("Press [E] to fight the hold"));
        // SetGrabWalk_cl with true, false makes the grabbed ped play the generic walk clip.
        Host.Event("TelleRen-LEO:SetGrabWalk_cl", true, false);
        Host.Run(300);
        Assert.True(Me.PlayingAnim("move_m@generic", "walk"));
        Host.Event("TelleRen-LEO:HandleUngrab", 2);
        Assert.False((bool)MyState("isGrabbed"));
        Assert.Equal(0, Me.AttachedTo);
    }

    [Fact]
    public void ACuffedGrabbedPlayerWalksCuffed()
    {
        Other(1f);
        // Marking the first player cuffed before the grab makes the escorted walk use the
        // arresting walk clip instead of the generic one.
        Host.Players[0].State.Set("isCuffed", true, true);
        Host.Event("TelleRen-LEO:HandleGrabbed", 2);
        Host.Event("TelleRen-LEO:SetGrabWalk_cl", true, false);
        Host.Run(800);
        Assert.True(Me.PlayingAnim("mp_arresting", "walk"));
    }

    [Fact]
    public void ResistingTheGrabWithXFreesThePedOnAHighRoll()
    {
        Other(1f);
        Roll(high: true);
        Host.Event("TelleRen-LEO:HandleGrabbed", 2);
        Host.Run(600);
        // With a high roll, pressing 73 while held sends Resisted naming the cop, detaches the ped
        // and notifies success within 500 ms.
        Host.Press(73);
        Host.Run(500);
        Assert.Equal(2, Sent("TelleRen-LEO:Resisted").Single().Args[0]);
        Assert.Equal(0, Me.AttachedTo);
        Assert.True(Notified("Successfully Resisted"));
    }

    [Fact]
    public void SeatPutsTheGrabbedPlayerInTheNearerFreeRearSeat()
    {
        // The car sits 3 units to the side; after the grab, /seat first releases the hold with
        // GetUngrabbed and then asks the server to seat player 2 in seat 2 of the car's network
        // id.
        var car = Host.AddVehicle(new Vector3(-3, 0, 0));
        Other(1.5f);
        Command("/grab");
        Host.Run(500);
        Command("/seat");
        Host.Run(1500);
        Assert.Single(Sent("TelleRen-LEO:GetUngrabbed"));
        Assert.Equal(new object[] { 2, car.NetId, 2 }, Sent("TelleRen-LEO:EnterVehicle").Single().Args);
    }

    [Fact]
    public void SeatNotifiesWhenTheNearerRearSeatIsTaken()
    {
        var car = Host.AddVehicle(new Vector3(-3, 0, 0));
        var third = Host.AddPlayer(3, new Vector3(-3, 0, 0));
        // A third player entering seat 2 takes the nearer rear seat, so /seat notifies at once and
        // no EnterVehicle follows.
        API.TaskEnterVehicle(third.Ped, car.Handle, -1, 2, 1f, 0, 0);
        Other(1.5f);
        Command("/grab");
        Host.Run(500);
        Command("/seat");
        Assert.True(Notified("Seat is occupied"));
        Host.Run(1500);
        Assert.Empty(Sent("TelleRen-LEO:EnterVehicle"));
    }

    [Fact]
    public void UnseatAsksTheSeatedPlayerOut()
    {
        var car = Host.AddVehicle(new Vector3(0, 2, 0));
        var other = Other(2f);
        // The other player is tasked into seat 1, and /unseat sends ExitVehicle for player 2
        // without any wait.
        API.TaskEnterVehicle(other.Ped, car.Handle, -1, 1, 1f, 0, 0);
        Command("/unseat");
        Assert.Equal(2, Sent("TelleRen-LEO:ExitVehicle").Single().Args[0]);
    }

    [Fact]
    public void EnterVehicleClSeatsAndHoldsThePedUntilExitVehicleCl()
    {
        var car = Host.AddVehicle(new Vector3(0, 3, 0));
        // EnterVehicle_cl takes a network id and a seat; a single frame seats the ped, sets
        // inVehicle and disables controls 75 and 24, and ExitVehicle_cl undoes all of it
        // immediately.
        Host.Event("TelleRen-LEO:EnterVehicle_cl", car.NetId, 1);
        Host.Frame();
        Assert.Equal(car.Handle, Me.Vehicle);
        Assert.Equal(1, Me.Seat);
        Assert.True((bool)MyState("inVehicle"));
        Assert.Contains(75, Host.Disabled);
        Assert.Contains(24, Host.Disabled);
        Host.Event("TelleRen-LEO:ExitVehicle_cl");
        Assert.Equal(0, Me.Vehicle);
        Assert.False((bool)MyState("inVehicle"));
    }

    [Fact]
    public void PullTasksIntoTheVehicleThenReportsThePulledPed()
    {
        var car = Host.AddVehicle(new Vector3(0, 2, 0));
        // /pull and /unseat with an empty car must do nothing and log no script error.
        Command("/pull");
        Command("/unseat");
        Assert.DoesNotContain(Host.Log, l => l.StartsWith("script error"));
        var other = Other(2f);
        // Seat -1 puts the other player at the wheel; /pull puts this player in the car at once
        // and about five seconds later reports the pulled ped's network id.
        API.TaskEnterVehicle(other.Ped, car.Handle, -1, -1, 1f, 0, 0);
        Command("/pull");
        Assert.Equal(car.Handle, Me.Vehicle);
        Host.Run(5100);
        Assert.Equal(PedOf(other).NetId, Sent("TelleRen-LEO:PulledFromVehicle").Single().Args[0]);
        // inVehicle is set true first so that PulledFromVehicle_cl is seen to clear it.
        Host.Players[0].State.Set("inVehicle", true, true);
        Host.Event("TelleRen-LEO:PulledFromVehicle_cl");
        Assert.False((bool)MyState("inVehicle"));
    }

    [Fact]
    public void TacklePlacesBehindDivesAndRagdollsByCommandOrKeys()
    {
        Other(1.5f);
        Command("/tackle");
        // /tackle places the player at Y 0.5 and sends GetTackled at once; the dive clip follows
        // within 500 ms and the ragdoll two seconds after.
        Assert.Equal(0.5f, Me.Position.Y, 2);
        Assert.Single(Sent("TelleRen-LEO:GetTackled"));
        Host.Run(500);
        Assert.True(Me.PlayingAnim("mini@tennis", "dive_fh"));
        Host.Run(2000);
        Assert.True(API.IsPedRagdoll(Me.Handle));
        Host.Run(1000);
        // Once the tackle has settled, holding 19 while pressing 38 tackles again within one
        // frame, giving a second GetTackled.
        Host.Hold(19, true);
        Host.Press(38);
        Host.Frame();
        Assert.Equal(2, Sent("TelleRen-LEO:GetTackled").Count);
    }

    [Fact]
    public void TackledFromBehindRagdollsAndFromTheFrontIsHeldForTheIntro()
    {
        // A tackler one unit behind makes the tackled ped ragdoll with no attachment.
        var tackler = Host.AddPlayer(2, new Vector3(0, -1, 0));
        Host.Event("TelleRen-LEO:HandleTackled", 2);
        Host.Run(600);
        Assert.True(API.IsPedRagdoll(Me.Handle));
        Assert.Equal(0, Me.AttachedTo);
        Host.Run(3000);
        // Moved one unit in front, the tackler has the ped attached to it and the intro clip
        // played.
        PedOf(tackler).Position = new Vector3(0, 1, 0);
        Host.Event("TelleRen-LEO:HandleTackled", 2);
        Host.Run(300);
        Assert.Equal(tackler.Ped, Me.AttachedTo);
        Assert.True(Me.PlayingAnim("missmic2ig_11", "mic_2_ig_11_intro_p_one"));
        Host.Run(5000);
        // With the ped back at the origin and the tackler at (0, -1, -1), the event neither
        // attaches nor plays the intro.
        Me.Position = Vector3.Zero;
        PedOf(tackler).Position = new Vector3(0, -1, -1);
        Host.Event("TelleRen-LEO:HandleTackled", 2);
        Host.Run(100);
        Assert.Equal(0, Me.AttachedTo);
        Assert.False(Me.PlayingAnim("missmic2ig_11", "mic_2_ig_11_intro_p_one"));
    }
}
