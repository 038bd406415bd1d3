/*
 * Drives the LEO client's vehicle features through the host: spotlights for driver, passenger and
 * other players via the spotlight state bag, vehicle and bomb searches with their broadcasts,
 * leaving with the engine on, siren barriers and speed zones, kept wheel angle and the trunk menu
 * request. Each test builds a vehicle with Car or Host.AddVehicle, advances the host with Run,
 * Frame, Press or Hold, then asserts on host state.
 */
using CitizenFX.Core;
using CitizenFX.Core.Native;
using CitizenFX.Core.Stub;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Leo = CyreZo.Client.ClientMain;

public class VehicleTests : LeoTest
{
    /// <summary>
    /// Seats the local ped through the game's native, where seat -1 is the driver and 0 the front
    /// passenger.
    /// </summary>
    static EntityData Car(int seat = -1)
    {
        var car = Host.AddVehicle(Vector3.Zero);
        API.TaskEnterVehicle(Me.Handle, car.Handle, -1, seat, 1f, 0, 0);
        return car;
    }

    [Fact]
    public void SpotlightAsDriverDrawsSavesLocksAndTurnsOff()
    {
        // With no vehicle yet the first toggle draws nothing.
        Command("/spotlight");
        Host.Run(200);
        Assert.Empty(Host.Lights);
        var car = Car();
        // The beam follows camera yaw at switch-on: with yaw 90 the direction is (-sin 90, cos
        // 90), so X is -1 as asserted.
        Host.CamRot = new Vector3(0, 0, 90);
        Command("/spotlight");
        Host.Run(200);
        Assert.True(car.Fullbeam);
        var light = Assert.Single(Host.Lights);
        // Origin X of -1 is the driver's side; the passenger test expects +1.
        Assert.Equal(new[] { -1f, 0.8f, 0.9f }, new[] { light[0].X, light[0].Y, light[0].Z }.Select(v => MathF.Round(v, 2)));
        Assert.Equal(-1f, light[1].X, 2);
        // The state bag carries a JSON object whose state flag mirrors on and off for other
        // clients.
        Assert.True((bool)JObject.Parse((string)car.State.Get("spotlight"))["state"]!);
        // After control 48, turning the camera back to 0 leaves direction X at -1, so the aim
        // stays locked.
        Host.Press(48);
        Host.Frame();
        Host.CamRot = Vector3.Zero;
        Host.Frame();
        Assert.Equal(-1f, Host.Lights.Single()[1].X, 2);
        // Control 73 clears fullbeam and the saved state at once, but the drawn light is gone only
        // a frame later.
        Host.Press(73);
        Host.Frame();
        Assert.False(car.Fullbeam);
        Assert.False((bool)JObject.Parse((string)car.State.Get("spotlight"))["state"]!);
        Host.Frame();
        Assert.Empty(Host.Lights);
    }

    [Fact]
    public void SpotlightAsFrontPassengerShinesFromTheOtherSide()
    {
        // Player 2 drives and owns the car, so the local ped is only the passenger.
        var driver = Host.AddPlayer(2, Vector3.Zero);
        var car = Car(0);
        car.Owner = driver.Index;
        API.TaskEnterVehicle(driver.Ped, car.Handle, -1, -1, 1f, 0, 0);
        Command("/spotlight");
        Host.Run(200);
        Assert.Equal(1f, Host.Lights.Single()[0].X, 2);
        API.TaskLeaveVehicle(Me.Handle, car.Handle, 0);
        Host.Run(100);
        Assert.False(car.Fullbeam);
        Assert.Empty(Host.Lights);
        Assert.DoesNotContain(Host.Log, l => l.StartsWith("script error"));
    }

    [Fact]
    public void OtherPlayersSpotlightsAreDrawnAndTheHandlerKeepsTheList()
    {
        // The list is public client state, cleared so earlier tests cannot leave entries behind.
        Leo.spotlights.Clear();
        var other = Other(5f);
        var car = Host.AddVehicle(new Vector3(0, 10, 0));
        car.Owner = other.Index;
        // Same shape as a client writes: net id, on flag, direction, position and sender server id
        // 2.
        var json = JsonConvert.SerializeObject(new { entity = car.NetId, state = true, rotation = new Vector3(0, 1, 0), position = new Vector3(0, 10, 1), source = 2 });
        car.State.Set("spotlight", json, true);
        Host.Frame();
        Assert.Equal(10f, Host.Lights.Single()[0].Y);
        Assert.True(car.Fullbeam);
        Assert.Equal(car.NetId, Leo.spotlights.Single().entity);
        // Only the on flag contains true, so this turns the same entry off and the handler drops
        // it.
        car.State.Set("spotlight", json.Replace("true", "false"), true);
        Host.Frame();
        Assert.Empty(Host.Lights);
        Assert.Empty(Leo.spotlights);
    }

    [Fact]
    public void SearchVehicleOpensTheDoorSearchesAndBroadcastsUntilX()
    {
        // No vehicle nearby, so the command stops at a notification.
        Command("/searchvehicle");
        Assert.True(Notified("Not near enough to a vehicle to search"));
        var car = Host.AddVehicle(new Vector3(3, 3, 0));
        Command("/searchvehicle");
        Host.Run(1200);
        Assert.Contains(0, car.OpenDoors);
        Assert.Equal("PROP_HUMAN_BUM_BIN", Me.Scenario);
        // By 15700 in total exactly two broadcasts with the search text have gone out.
        Host.Run(14500);
        Assert.All(Sent("TelleRen-LEO:BroadcastMessage"), b => Assert.Equal("Your vehicle is being searched, WDIF?", b.Args[0]));
        Assert.Equal(2, Sent("TelleRen-LEO:BroadcastMessage").Count);
        // Control 73 ends the search; a further 8000 adds no broadcast.
        Host.Press(73);
        Host.Frame();
        Assert.Null(Me.Scenario);
        Host.Run(8000);
        Assert.Equal(2, Sent("TelleRen-LEO:BroadcastMessage").Count);
    }

    [Fact]
    public void BombSearchWithTelleRenBombsChecksTheTrunk()
    {
        // With TelleRen-Bombs started the search opens door 5 and reads the bomb state: 1 reports
        // a find, -1 reports none, and no broadcast is sent.
        Host.ResourceStates["TelleRen-Bombs"] = "started";
        var car = Host.AddVehicle(new Vector3(3, 3, 0));
        car.State.Set("bomb", 1, true);
        Command("/bombsearchvehicle");
        Host.Run(20000);
        Assert.Contains(5, car.OpenDoors);
        Assert.True(Notified("A bomb has been found"));
        Assert.Empty(Sent("TelleRen-LEO:BroadcastMessage"));
        car.State.Set("bomb", -1, true);
        Command("/bombsearchvehicle");
        Host.Run(20000);
        Assert.True(Notified("No bomb found"));
    }

    [Fact]
    public void BombSearchWithoutTelleRenBombsEndsOnXWithTheBroadcastOnly()
    {
        var car = Host.AddVehicle(new Vector3(3, 3, 0));
        Command("/bombsearchvehicle");
        Host.Run(8500);
        Assert.Equal("Your vehicle is being searched for bombs, WDIF?", Sent("TelleRen-LEO:BroadcastMessage").Single().Args[0]);
        // Control 73 ends the search before any trunk door or result appears.
        Host.Press(73);
        Host.Run(20000);
        Assert.DoesNotContain(5, car.OpenDoors);
        Assert.DoesNotContain(Host.Log, l => l.Contains("bomb found") || l.Contains("bomb has been found"));
        // trunkitems is registered only when TelleRen-TrafficControl is started, as in TrunkTests.
        Assert.False(Host.Commands.ContainsKey("trunkitems"));
    }

    [Fact]
    public void HoldingFInAVehicleLeavesWithTheEngineOnAndTheDoorOpen()
    {
        var car = Car();
        Host.Hold(75, true);
        Host.Run(300);
        Assert.True(car.EngineOn);
        Assert.Equal(0, Me.Vehicle);
        Assert.Contains(0, car.OpenDoors);
    }

    [Fact]
    public void ASirenOnAStandingEmergencyVehicleRingsItWithBarriersAndASpeedZone()
    {
        // A standing car with its siren on gets 50 invisible, non-colliding barriers and one speed
        // zone; speed 5 drops the zone, siren off deletes the barriers.
        var car = Car();
        car.Siren = true;
        Host.Run(300);
        var barriers = Host.Entities.Values.Where(e => e.Model == (uint)API.GetHashKey("prop_barrier_wat_03a")).ToList();
        Assert.Equal(50, barriers.Count);
        Assert.All(barriers, b => Assert.True(b.Alpha == 0 && !b.Collision));
        Assert.Single(Host.SpeedZones);
        car.Speed = 5;
        Host.Frame();
        Assert.Empty(Host.SpeedZones);
        car.Siren = false;
        Host.Run(100);
        Assert.DoesNotContain(Host.Entities.Values, e => e.Model == (uint)API.GetHashKey("prop_barrier_wat_03a"));
    }

    [Fact]
    public void AStoppedVehicleKeepsItsWheelsTurnedAfterLeaving()
    {
        var car = Car();
        car.SteeringAngle = 30;
        Host.Frame();
        // An angle of 30 reads 40 after one frame and stays 40 after leaving, though the test sets
        // 0.
        Assert.Equal(40f, car.SteeringAngle);
        API.TaskLeaveVehicle(Me.Handle, car.Handle, 0);
        car.SteeringAngle = 0;
        Host.Frame();
        Assert.Equal(40f, car.SteeringAngle);
    }
}

public class TrunkTests : LeoTest
{
    /// <summary>
    /// Marks TelleRen-TrafficControl started before Init so trunkitems exists.
    /// </summary>
    public TrunkTests() : base("TelleRen-TrafficControl") { }

    [Fact]
    public void TrunkItemsOpensTheTrunkAndAsksTrafficControlForItsMenu()
    {
        var car = Host.AddVehicle(new Vector3(0, 5, 0));
        Command("/trunkitems");
        Host.Run(1500);
        Assert.Contains(5, car.OpenDoors);
        // The item-menu event is sent with an empty argument array.
        Assert.Contains("event TelleRen-TrafficControl:Client:ItemMenu []", Host.Log);
    }
}
