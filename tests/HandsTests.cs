/*
 * Covers hands up, kneeling, weapon drop and pickup, frisking, nearby chat messages, BAC and drug
 * tests. Assertions read the server events recorded by Sent, weapons and animations, marker state
 * bag values, the chat log and notifications. The drug-test test also drives the UnderTheInfluence
 * replacement, which answers only after Start has registered its export.
 */
using CitizenFX.Core;
using CitizenFX.Core.Native;
using CitizenFX.Core.Stub;

public class HandsTests : LeoTest
{
    /// <summary>
    /// Twelve rounds are given, the ammo count the drop test expects in DroppingWeapon.
    /// </summary>
    static void GivePistol() => API.GiveWeaponToPed(Me.Handle, (uint)WeaponHash.Pistol, 12, false, true);

    [Fact]
    public void HandsUpDropsTheWeaponTogglesAndFollowsTheKey()
    {
        // /hu with a pistol first sends DroppingWeapon and removes the pistol, then plays the
        // hands-up clip.
        GivePistol();
        Command("/hu");
        Host.Run(300);
        Assert.Single(Sent("TelleRen-LEO:DroppingWeapon"));
        Assert.False(Me.Weapons.ContainsKey((uint)WeaponHash.Pistol));
        Assert.True(Me.PlayingAnim("missminuteman_1ig_2", "handsup_base"));
        Command("/hu");
        Host.Run(200);
        Assert.False(Me.PlayingAnyAnim);
        // Pressing and holding 303 for 800 ms and then releasing leaves the hands-up clip playing.
        Host.Press(303);
        Host.Hold(303, true);
        Host.Run(800);
        Host.Hold(303, false);
        Host.Run(300);
        Assert.True(Me.PlayingAnim("missminuteman_1ig_2", "handsup_base"));
    }

    [Fact]
    public void KneelEndsInBustedIdleAndTheKeysWithTheActivatorToggleIt()
    {
        // The kneel sequence needs about six seconds to end in the busted idle; 303 pressed while
        // 19 is held ends it.
        Command("/huk");
        Host.Run(6000);
        Assert.True(Me.PlayingAnim("random@arrests@busted", "idle_a"));
        Host.Hold(19, true);
        Host.Press(303);
        Host.Run(300);
        Assert.False(Me.PlayingAnyAnim);
    }

    [Fact]
    public void DropSendsTheArmedWeaponAndLeavesThePedUnarmed()
    {
        // Unarmed, /drop sends nothing.
        Command("/drop");
        Assert.Empty(Sent("TelleRen-LEO:DroppingWeapon"));
        GivePistol();
        Command("/drop");
        var args = Sent("TelleRen-LEO:DroppingWeapon").Single().Args;
        // Arguments are the network id, the weapon hash, a point 0.5 below the ped at the origin,
        // the current Host.Now and the ammo.
        Assert.Equal(new object[] { Me.NetId, (uint)WeaponHash.Pistol, new Vector3(0, 0, -0.5f), Host.Now, 12 }, args);
        Assert.Equal((uint)WeaponHash.Unarmed, Me.CurrentWeapon);
        GivePistol();
        Host.Event("TelleRen-LEO:DropWeapon_cl");
        Assert.Equal(2, Sent("TelleRen-LEO:DroppingWeapon").Count);
    }

    [Fact]
    public void HandleDropLeavesAMarkerThatPickupTakesBack()
    {
        Command("/pickup");
        Host.Run(4000);
        Assert.Empty(Sent("TelleRen-LEO:RemoveDrop"));
        // HandleDrop takes a network id, weapon hash, position, owner 7 and ammo 12; the marker's
        // state bag keeps them, with itemId pointing at the spawned weapon entity.
        Host.Event("TelleRen-LEO:HandleDrop", Me.NetId, (uint)WeaponHash.Pistol, new Vector3(0, 2, 0), 7, 12);
        Host.Run(600);
        var marker = Host.Entities.Values.Single(e => e.Model == 400375711);
        Assert.Equal(12, (int)marker.State.Get("ammo"));
        Assert.Equal(7, (int)marker.State.Get("ownerId"));
        Assert.Equal((int)WeaponHash.Pistol, (int)marker.State.Get("modelHash"));
        var weapon = Host.Entity((int)marker.State.Get("itemId"));
        Assert.Equal((uint)WeaponHash.Pistol, weapon.Model);
        // Near the marker, /pickup restores the pistol with its 12 rounds, sends RemoveDrop for
        // owner 7 and deletes the weapon; HandlePickup 7 then removes the marker.
        Command("/pickup");
        Host.Run(3500);
        Assert.Equal(12, Me.Weapons[(uint)WeaponHash.Pistol]);
        Assert.Equal(7, Sent("TelleRen-LEO:RemoveDrop").Single().Args[0]);
        Assert.Null(Host.Entity(weapon.Handle));
        Host.Event("TelleRen-LEO:HandlePickup", 7);
        Assert.Null(Host.Entity(marker.Handle));
    }

    [Fact]
    public void FriskHoldsTheTargetBroadcastsTwiceThenReleases()
    {
        Other(1.5f);
        Command("/frisk");
        Host.Run(2000);
        // /frisk sends StartAnim to player 2 with dict, clip and flag 18, broadcasts the notice
        // twice over the next nine seconds, then sends StopAnim.
        Assert.Equal(new object[] { 2, "missfam5_yoga", "a2_pose", 18 }, Sent("TelleRen-LEO:StartAnim").Single().Args);
        Assert.True(Me.PlayingAnim("frisk@animation", "frisk_clip"));
        Host.Run(9000);
        var broadcasts = Sent("TelleRen-LEO:BroadcastMessage");
        Assert.Equal(2, broadcasts.Count);
        Assert.All(broadcasts, b => Assert.Equal("You are being searched, WDIF?", b.Args[0]));
        Assert.Equal(2, Sent("TelleRen-LEO:StopAnim").Single().Args[0]);

        // On the receiving side, StartAnim_cl plays the pose within 200 ms and StopAnim_cl stops
        // it at once.
        Host.Event("TelleRen-LEO:StartAnim_cl", "missfam5_yoga", "a2_pose", 18);
        Host.Run(200);
        Assert.True(Me.PlayingAnim("missfam5_yoga", "a2_pose"));
        Host.Event("TelleRen-LEO:StopAnim_cl");
        Assert.False(Me.PlayingAnyAnim);
    }

    [Fact]
    public void SendMessagesReachTheChatOnlyWithin25m()
    {
        // A message from 10 units reaches chat and one from 40 does not; SendMessage2 from player
        // 2 at 20 units also passes, giving two chat lines in that order.
        Host.Event("TelleRen-LEO:SendMessage", new Vector3(10, 0, 0), "near");
        Host.Event("TelleRen-LEO:SendMessage", new Vector3(40, 0, 0), "far");
        Other(20f);
        Host.Event("TelleRen-LEO:SendMessage2", 2, "by player");
        var chat = Host.Log.Where(l => l.StartsWith("event chat:addMessage")).ToList();
        Assert.Equal(2, chat.Count);
        Assert.Contains("near", chat[0]);
        Assert.Contains("by player", chat[1]);
    }

    [Fact]
    public void SetBacStoresTheLevelOrTildeForZero()
    {
        // 0.08 is stored as the string "0.08" and zero as "~".
        Command("/setbac 0.08");
        Assert.Equal("0.08", (string)MyState("leobac"));
        Assert.True(Notified("BAC Level set to: 0.08"));
        Command("/setbac 0");
        Assert.Equal("~", (string)MyState("leobac"));
    }

    [Fact]
    public void BreathReadsTheTargetsBacOrZero()
    {
        var other = Other(1.5f);
        // /breath reads the target's leobac and shows the inhaler prop; about 5.5 seconds later it
        // notifies and deletes the prop, and an unset leobac reads as 0.0.
        other.State.Set("leobac", "0.08", true);
        Command("/breath");
        Host.Run(1500);
        Assert.Equal(2, Sent("TelleRen-LEO:StartAnim").Single().Args[0]);
        Assert.Equal(Me.Handle, Single("prop_inhaler_01").AttachedTo);
        Host.Run(4000);
        Assert.True(Notified("BAC: 0.08"));
        Assert.DoesNotContain(Host.Entities.Values, e => e.Model == (uint)API.GetHashKey("prop_inhaler_01"));
        other.State.Set("leobac", null, true);
        Command("/breath");
        Host.Run(6000);
        Assert.True(Notified("BAC: 0.0"));
    }

    [Fact]
    public void DrugSwabAndBreathAskUnderTheInfluenceOnlyWhenStarted()
    {
        Other(1.5f);
        // Before Start, five seconds of /drugswab notify nothing.
        Command("/drugswab Weed");
        Host.Run(5000);
        Assert.DoesNotContain(Host.Log, l => l.StartsWith("notification:"));
        UnderTheInfluence.Start();
        // Take adds to player 2's levels; a Weed swab is positive, a swab with no argument lists
        // all five drugs in the replacement's order, and /breath now reports 0.12 from the export
        // instead of the unset leobac.
        UnderTheInfluence.Take(2, "Weed", 1);
        UnderTheInfluence.Take(2, "Alcohol", 0.12);
        Command("/drugswab Weed");
        Host.Run(5000);
        Assert.True(Notified("Weed: Positive"));
        Command("/drugswab");
        Host.Run(5000);
        Assert.True(Notified("Weed: Positive, Meth: Negative, Opiates: Negative, MDMA: Negative, LSD: Negative"));
        Command("/breath");
        Host.Run(6000);
        Assert.True(Notified("BAC: 0.12"));
    }
}
