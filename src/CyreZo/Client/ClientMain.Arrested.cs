/*
 * Runs the local player's side of being arrested. HandleCuffed attaches the player to the
 * arresting ped and plays a two-second cuffing animation. During that window it registers
 * ResistArrestTick, which can break the arrest on a random roll; the two share the resisting,
 * cuffing, cuffed and targetId fields to pass the outcome back. OnPlayerSpawned and PosUpdate are
 * tick handlers that remove themselves once their work is done.
 */
using CitizenFX.Core;
using CitizenFX.Core.Native;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using static CitizenFX.Core.Native.API;
using static CitizenFX.Core.Game;

namespace CyreZo.Client
{
    public partial class ClientMain : BaseScript
    {
        /// <summary>
        /// Runs as fire-and-forget async void, so callers never await it. target is the arresting
        /// player's server id and rough selects the back-grab animation over the standing one. The
        /// resisting flag is reset before the tick is added so a previous arrest cannot leak into
        /// this one.
        /// </summary>
        private async void HandleCuffed(int target, bool rough)
        {
            {
                var cuffObject = -1;
                cuffing = true;
                var targetPed = GetPlayerPed(GetPlayerFromServerId(target));
                targetId = target;
                resisting = false;
                await LoadAnim("mp_arrest_paired");
                await DropWeapon();
                Tick += ResistArrestTick;
                var resisted = false;
                if (!rough)
                {
                    await LoadAnim("mp_arresting");
                    // Bone id 11816 and the offsets are as given; the gentle path stands the
                    // player 0.65 in front, the rough one 0.45.
                    AttachEntityToEntity(PlayerPed.Handle, targetPed, 11816, -0.1f, 0.65f, 0.00f, 0.0f, 0.0f, 20.0f, false, false, false, false, 20, false);
                    TaskPlayAnim(PlayerPed.Handle, "mp_arresting", "idle", 8.0f, -8, -1, 49, 0, false, false, false);
                    // Polls once per frame for 2000 ms of game time, leaving the loop early as
                    // soon as the tick reports a successful resist.
                    var cuffTime = GetGameTimer() + 2000;
                    while (GetGameTimer() < cuffTime)
                    {
                        if (resisting)
                        {
                            cuffed = false;
                            Game.Player.State.Set("isCuffed", false, true);
                            resisted = true;
                            break;
                        }
                        await Delay(0);
                    }
                    // Only detaches here when not resisted, because a successful resist already
                    // detached the ped inside ResistArrestTick.
                    if (!resisted)
                        DetachEntity(PlayerPed.Handle, true, false);
                }
                else
                {
                    AttachEntityToEntity(PlayerPed.Handle, targetPed, 11816, -0.1f, 0.45f, 0.0f, 0.0f, 0.0f, 20.0f, false, false, false, false, 20, false);
                    // The rough animation is capped at 5500 ms while the wait below is still 2000
                    // ms.
                    TaskPlayAnim(PlayerPed.Handle, "mp_arrest_paired", "crook_p2_back_left", 8.0f, -8, 5500, 12, 0, false, false, false);
                    var cuffTime = GetGameTimer() + 2000;
                    while (GetGameTimer() < cuffTime)
                    {
                        if (resisting)
                        {
                            cuffed = false;
                            Game.Player.State.Set("isCuffed", false, true);
                            resisted = true;
                            break;
                        }
                        await Delay(0);
                    }
                    if (!resisted)
                        DetachEntity(PlayerPed.Handle, true, false);
                }
                // The cuff prop is created only when no resist happened in the window; otherwise
                // cuffObject stays -1.
                if (!resisted)
                {
                    await LoadModel(GetHashKey("p_cs_cuffs_02_s"));
                    var playerPos = PlayerPed.Position;
                    cuffObject = CitizenFX.Core.Native.API.CreateObject(GetHashKey("p_cs_cuffs_02_s"), playerPos.X, playerPos.Y, playerPos.Z, true, true, true);
                    var netId = ObjToNet(cuffObject);
                    // The prop is networked, pinned to this client (no migration) and made visible
                    // to every machine so others see the cuffs.
                    SetNetworkIdExistsOnAllMachines(netId, true);
                    SetNetworkIdCanMigrate(netId, false);
                    NetworkSetNetworkIdDynamic(netId, true);
                    TaskPlayAnim(PlayerPed.Handle, "mp_arresting", "idle", 8.0f, -8, -1, 49, 8.0f, false, false, false);
                    AttachEntityToEntity(cuffObject, PlayerPed.Handle, GetPedBoneIndex(GetPlayerPed(PlayerId()), 60309), -0.055f, 0.06f, 0.04f, 265.0f, 155.0f, 80.0f, true, false, false, false, 0, true);
                    // The resist tick stays registered through this extra second, so a resist can
                    // still land after the prop is attached.
                    await Delay(1000);
                    Tick -= ResistArrestTick;
                    cuffing = false;
                }
                // Checks resisting rather than resisted, so a late resist during the one-second
                // delay also takes the release branch.
                if (!resisting)
                {
                    cuffed = true;
                    Game.Player.State.Set("isCuffed", true, true);
                    API.SetEnableHandcuffs(PlayerPed.Handle, true);
                    API.SetPedCanPlayGestureAnims(PlayerPed.Handle, false);
                    API.SetPedPathCanUseLadders(PlayerPed.Handle, false);
                    cuffing = false;
                }
                else
                {
                    // Reports the resist with the arresting officer's id; the fight branch of
                    // ResistArrestTick has already sent this event too.
                    TriggerServerEvent("TelleRen-LEO:Resisted", target);
                    // cuffObject may still be -1 here when the resist came before any prop was
                    // made.
                    DeleteObject(ref cuffObject);
                    DetachEntity(PlayerPed.Handle, true, true);
                    // Waits 3000 ms before clearing tasks and restoring gestures, ladders and the
                    // handcuff flag.
                    await Delay(3000);
                    CitizenFX.Core.Native.API.ClearPedTasks(PlayerPed.Handle);
                    CitizenFX.Core.Native.API.SetPedCanPlayGestureAnims(PlayerPed.Handle, true);
                    CitizenFX.Core.Native.API.SetPedPathCanUseLadders(PlayerPed.Handle, true);
                    CitizenFX.Core.Native.API.SetEnableHandcuffs(PlayerPed.Handle, false);
                }
            }
        }

        /// <summary>
        /// Tick handler that waits 1200 ms, tells the server the player spawned, and unregisters
        /// itself so it fires once.
        /// </summary>
        private async Task OnPlayerSpawned()
        {
            await Delay(1200);
            TriggerServerEvent("TelleRen-LEO:PlayerSpawned");
            Tick -= OnPlayerSpawned;
        }

        /// <summary>
        /// Tick handler that, while a sound radius and position are set, sends the 3D distance to
        /// that position to the NUI page, then unregisters once GetGameTimer passes soundTimer. The
        /// 100 ms delay limits it to about ten updates a second.
        /// </summary>
        private async Task PosUpdate()
        {

            if (this.SoundRadius > 0 && this.SoundPos != Vector3.Zero)
            {
                var distance = Vdist(PlayerPed.Position.X, PlayerPed.Position.Y, PlayerPed.Position.Z, this.SoundPos.X, this.SoundPos.Y, this.SoundPos.Z);
                // Both branches send the same message, so the page gets the raw distance and
                // radius and decides itself how to treat being outside.
                if (distance <= SoundRadius)
                {
                    var message = new NuiMessage("updateDistance", 0.0f, "", 0.0f, SoundRadius, distance);
                    API.SendNuiMessage(JsonConvert.SerializeObject(message));
                }
                else
                {
                    var message = new NuiMessage("updateDistance", 0.0f, "", 0.0f, SoundRadius, distance);
                    API.SendNuiMessage(JsonConvert.SerializeObject(message));
                }
            }

            if (GetGameTimer() > this.soundTimer)
                Tick -= PosUpdate;
            await Delay(100);
        }

        /// <summary>
        /// Per-frame resist prompt. The two controls are disabled so their normal game actions
        /// don't fire, yet IsDisabledControlJustPressed still sees the press.
        /// </summary>
        private async Task ResistArrestTick()
        {
            API.DisableControlAction(0, 38, true);
            API.DisableControlAction(0, 73, true);
            DisplayText("Press [E] to fight arrest or [X] to resist peacefully", new TextColor(255, 0, 0, 255), 4000);

            if (API.IsDisabledControlJustPressed(0, 38))
            {
                var ran = API.GetRandomIntInRange(0, 100);
                // Succeeds only when the roll exceeds the configured failure chance. With the
                // default 50, a roll of 51 breaks free and 50 fails, so a higher setting means
                // fewer successes.
                if (ran > config.GetIntValue("settings", "chanceResistingFails", 50))
                {
                    resisting = true;
                    API.DetachEntity(PlayerPed.Handle, true, true);
                    API.ClearPedTasks(PlayerPed.Handle);
                    API.SetPedCanPlayGestureAnims(PlayerPed.Handle, true);
                    API.SetPedPathCanUseLadders(PlayerPed.Handle, true);
                    API.SetEnableHandcuffs(PlayerPed.Handle, false);
                    PlayerPed.Task.ClearAllImmediately();
                    // Moves the freed ped by the offset (-0.75, 0, -1) from itself to clear it
                    // from the officer.
                    PlayerPed.Position = API.GetOffsetFromEntityInWorldCoords(PlayerPed.Handle, -0.75f, 0.0f, -1.0f);
                    await BaseScript.Delay(100);
                    TriggerServerEvent("TelleRen-LEO:Resisted", targetId);
                    Tick -= ResistArrestTick;
                    // The fight branch also sends ResistArrest and plays a punch; the peaceful
                    // branch sends neither event.
                    TriggerServerEvent("TelleRen-LEO:ResistArrest", targetId);
                    await LoadAnim("melee@unarmed@streamed_core");
                    API.TaskPlayAnim(PlayerPed.Handle, "melee@unarmed@streamed_core", "short_180_punch", 8.0f, 8.0f, -1, 0, 0.0f, false, false, false);
                    DisplayText("");
                    await utils.Notify("Successfully Resisted", "success", 4000);
                }
                else
                {
                    // A failed roll removes the tick, so each arrest allows only one attempt and
                    // HandleCuffed goes on to cuff.
                    Tick -= ResistArrestTick;
                    DisplayText("");
                    await utils.Notify("Resisting failed.", "error", 4000);
                }
            }
            else if (API.IsDisabledControlJustPressed(0, 73))
            {
                var ran = API.GetRandomIntInRange(0, 100);
                if (ran > config.GetIntValue("settings", "chanceResistingFails", 50))
                {
                    resisting = true;
                    API.DetachEntity(PlayerPed.Handle, true, true);
                    API.ClearPedTasks(PlayerPed.Handle);
                    API.SetPedCanPlayGestureAnims(PlayerPed.Handle, true);
                    API.SetPedPathCanUseLadders(PlayerPed.Handle, true);
                    API.SetEnableHandcuffs(PlayerPed.Handle, false);
                    PlayerPed.Task.ClearAllImmediately();
                    PlayerPed.Position = API.GetOffsetFromEntityInWorldCoords(PlayerPed.Handle, -0.75f, 0.0f, -1.0f);
                    await Delay(100);
                    Tick -= ResistArrestTick;
                    DisplayText("");
                    await utils.Notify("Successfully Resisted", "success", 4000);
                }
                else
                {
                    Tick -= ResistArrestTick;
                    DisplayText("");
                    await utils.Notify("Resisting failed.", "error", 4000);
                }
            }
        }
    }
}
