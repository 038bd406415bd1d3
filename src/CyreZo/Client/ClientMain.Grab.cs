/*
 * Client-side grab feature for two players: the grabber walks up behind the nearest player, holds
 * a pose and relays its own movement state through server events, while the grabbed player is
 * attached to the grabber and mirrors that movement with matching animations. GrabPed runs on the
 * grabber, HandleGrabbed, HandleUngrab and SetGrabWalk run on the grabbed player's client. The
 * shared fields grabbed, walking, running and playerGrabbed link these methods. The replicated
 * "isGrabbed" state bag value keeps HandleGrabbed's loop running.
 */
using CitizenFX.Core;
using System;
using System.Threading.Tasks;
using TelleRen.Utilities.Client;
using CitizenFX.Core.UI;
using Newtonsoft.Json;
using static CitizenFX.Core.Native.API;

namespace CyreZo.Client
{
    public partial class ClientMain : BaseScript
    {
        /// <summary>
        /// Toggles grabbing. A second call while a grab is active releases it, which also ends the
        /// per-frame loop started by the first call.
        /// </summary>
        private async void GrabPed()
        {
            // A cuffed player can neither start nor end a grab.
            if (Game.Player.State.Get("isCuffed") == true) return;
            if (grabbed)
            {
                var target = playerGrabbed;
                // With no target, or a target seated in a vehicle, only the local flags are
                // cleared and no ungrab event is sent.
                if (target != null && !target.Character.IsInVehicle())
                {
                    TriggerServerEvent("TelleRen-LEO:GetUngrabbed", target.ServerId);
                    DetachEntity(Game.PlayerPed.Handle, true, true);
                    grabbed = false;
                    walking = false;
                    running = false;
                    playerGrabbed = null;
                }
                else
                {
                    grabbed = false;
                    running = false;
                    walking = false;
                }
            } else
            {
                // The flag is raised before the distance check so the loop below can run, and it
                // is lowered again if no player qualifies.
                grabbed = true;
                var target = GetClosestPlayer();
                // The nearest player must be under 2 units away and on foot.
                if (target.Item1 != null && target.Item2 < 2 && !target.Item1.Character.IsInVehicle())
                {
                    var player = target.Item1;
                    playerGrabbed = player;
                    // Standing point behind the target. Against a cuffed target it moves 0.2
                    // closer (-0.27 instead of -0.47 on the Y offset).
                    var pos = GetOffsetFromEntityInWorldCoords(player.Character.Handle, -0.25f, -0.47f, 0.0f);

                    if (Players[player.ServerId].State.Get("isCuffed") == true)
                    {
                        pos = GetOffsetFromEntityInWorldCoords(player.Character.Handle, -0.25f, -0.27f, 0.0f);
                    }

                    TaskGoStraightToCoord(Game.PlayerPed.Handle, pos.X, pos.Y, pos.Z, 0.7f, -1, player.Character.Heading, 0.33f);
                    var timer = GetGameTimer();

                    // Polls every 100 ms until the walk task's status reaches 3. If the ped gets
                    // stuck, it gives up after 8000 ms so the grab still goes ahead.
                    while (GetScriptTaskStatus(Game.PlayerPed.Handle, 0x55966344) < 3)
                    {
                        await Delay(100);
                        if (GetGameTimer() - timer > 8000)
                        {
                            break;
                        }  
                    }
                    Game.PlayerPed.Task.ClearAll();

                    await LoadAnim("amb@world_human_drinking@coffee@male@base");
                    TaskPlayAnim(Game.PlayerPed.Handle, "amb@world_human_drinking@coffee@male@base", "base", 8f, -8f, -1, 51, 0f, false, false, false);

                    // Only after this event does the server start HandleGrabbed on the target's
                    // client.
                    TriggerServerEvent("TelleRen-LEO:GetGrabbed", player.ServerId);
                    // Runs every frame until grabbed is cleared by another GrabPed call or by
                    // HandleUngrab. A SetGrabWalk event goes out only when the movement state
                    // changes (for example walking to running), not once per frame.
                    while (grabbed)
                    {
                        if (Game.PlayerPed.IsWalking)
                        {
                            if (!walking)
                            {
                                walking = true;
                                running = false;
                                TriggerServerEvent("TelleRen-LEO:SetGrabWalk", player.ServerId, true, false);
                            }
                        }
                        else if (Game.PlayerPed.IsRunning || Game.PlayerPed.IsSprinting)
                        {
                            if (!running)
                            {
                                running = true;
                                walking = false;
                                TriggerServerEvent("TelleRen-LEO:SetGrabWalk", player.ServerId, false, true);
                            }
                        }
                        else
                        {
                            if (walking || running)
                            {
                                walking = false;
                                running = false;
                                TriggerServerEvent("TelleRen-LEO:SetGrabWalk", player.ServerId, false, false);
                            }
                        }
                        await Delay(0);
                    }

                    // Clears the holding animation once the grab ends.
                    Game.PlayerPed.Task.ClearAll();
                } else
                {
                    //not close enough!
                    grabbed = false;
                }
            }
        }

        /// <summary>
        /// Runs on the grabbed player's client with the grabber's server id. It attaches this ped
        /// to the grabber, offers a short window to resist, and plays walk, run or idle animations
        /// that follow the grabber's relayed movement until "isGrabbed" turns false.
        /// </summary>
        private async void HandleGrabbed(int target)
        {
            // Resets the animation latches so the first relayed movement state starts a fresh
            // animation.
            runninganim = false;
            walkinganim = false;
            var targetPed = GetPlayerPed(GetPlayerFromServerId(target));
            targetId = target;
            // The attach offset depends on cuffing: 0.27 on the Y axis when free, 0.47 when
            // cuffed.
            if (!(bool)Game.Player.State.Get("isCuffed"))
            {
                AttachEntityToEntity(Game.PlayerPed.Handle, targetPed, -1, 0.25f, 0.27f, 0f, 0f, 0f, 0f, false, false, true, true, 2, true);
            } else {
                AttachEntityToEntity(Game.PlayerPed.Handle, targetPed, -1, 0.25f, 0.47f, 0f, 0f, 0f, 0f, false, false, true, true, 2, true);
            }
            // The third argument replicates the value, and the loop below tests this same key to
            // decide when to stop.
            Game.Player.State.Set("isGrabbed", true, true);
            grabbed = true;
            var t = GetGameTimer();
            // The 4000 ms resist window is measured from t, which is taken before this 500 ms
            // delay, so only about 3.5 s of it lies inside the loop.
            await Delay(500);
            while (Game.Player.State.Get("isGrabbed") == true)
            {
                // While the window is open and the player is free, the prompt is redrawn and
                // controls 38 and 73 (named [E] and [X] in the prompt) are disabled. Disabling
                // them lets the presses be read through IsDisabledControlJustPressed without
                // triggering their normal actions.
                if (!(bool)Game.Player.State.Get("isCuffed") && GetGameTimer() < t + 4000)
                {
                    DisplayText("Press [E] to fight the hold on your arm or [X] to resist peacefully", new TextColor(255, 0, 0, 255), 4000);
                    DisableControlAction(0, 38, true);
                    DisableControlAction(0, 73, true);
                }
                if (IsDisabledControlJustPressed(0, 38) && !(bool)Game.Player.State.Get("isCuffed") && GetGameTimer() < t + 4000)
                {
                    // Resisting succeeds when the roll is above the configured failure chance,
                    // which defaults to 50. For example, a roll of 73 against 50 frees the player,
                    // while a roll of 50 fails.
                    var chance = GetRandomIntInRange(0, 100);
                    if (chance > config.GetIntValue("settings", "chanceResistingFails", 50))
                    {
                        DetachEntity(Game.PlayerPed.Handle, true, true);
                        ClearPedTasks(Game.PlayerPed.Handle);
                        SetPedCanPlayGestureAnims(Game.PlayerPed.Handle, true);
                        SetPedPathCanUseLadders(Game.PlayerPed.Handle, true);
                        Game.PlayerPed.Task.ClearAllImmediately();
                        // Moves the freed ped 0.75 to the side and 1.0 down from its current
                        // position.
                        Game.PlayerPed.Position = GetOffsetFromEntityInWorldCoords(Game.PlayerPed.Handle, -0.75f, 0.0f, -1.0f);
                        await Delay(100);
                        TriggerServerEvent("TelleRen-LEO:Resisted", targetId);
                        // Fighting the hold sends both Resisted and ResistArrest, while the
                        // peaceful branch below sends only Resisted.
                        TriggerServerEvent("TelleRen-LEO:ResistArrest", targetId);
                        await LoadAnim("melee@unarmed@streamed_core");
                        TaskPlayAnim(Game.PlayerPed.Handle, "melee@unarmed@streamed_core", "short_180_punch", 8f, 8f, -1, 0, 0f, false, false, false);
                        DisplayText("");
                        await utils.Notify("Successfully Resisted", "success", 4000);
                        break;
                    } else
                    {
                        DisplayText("");
                        // A failed attempt does not leave the loop, so the player can try again as
                        // long as the window is open.
                        await utils.Notify("Resisting failed.", "error", 4000);
                    }
                }
                else if (IsDisabledControlJustPressed(0, 73) && !(bool)Game.Player.State.Get("isCuffed") && GetGameTimer() < t + 4000)
                {
                    var chance = GetRandomIntInRange(0, 100);
                    if (chance > config.GetIntValue("settings", "chanceResistingFails", 50))
                    {
                        DetachEntity(Game.PlayerPed.Handle, true, true);
                        ClearPedTasks(Game.PlayerPed.Handle);
                        SetPedCanPlayGestureAnims(Game.PlayerPed.Handle, true);
                        SetPedPathCanUseLadders(Game.PlayerPed.Handle, true);
                        TriggerServerEvent("TelleRen-LEO:Resisted", targetId);
                        Game.PlayerPed.Task.ClearAllImmediately();
                        // The peaceful escape walks the ped to a point 1 unit right and 1 unit
                        // forward instead of teleporting it.
                        var newpos=GetOffsetFromEntityInWorldCoords(Game.PlayerPed.Handle, 1f, 1.0f, -1.0f);
                        await Delay(100);
                        TaskGoStraightToCoord(Game.PlayerPed.Handle, newpos.X, newpos.Y,newpos.Z, 1f, -1, Game.PlayerPed.Heading, 0.2f);
                        DisplayText("");
                        await utils.Notify("Successfully Resisted", "success", 4000);
                        // Leaving the loop here skips the "isGrabbed" test and goes straight to
                        // the cleanup below.
                        break;
                    } else
                    {
                        DisplayText("");
                        await utils.Notify("Resisting failed.", "error", 4000);
                    }
                }
                // walking and running come from SetGrabWalk. The walkinganim and runninganim
                // latches make each animation start once per state change rather than every frame.
                if (walking && !walkinganim)
                {
                    walkinganim = true;
                    runninganim = false;
                    Game.PlayerPed.Task.ClearAll();
                    if (!(bool)Game.Player.State.Get("isCuffed"))
                    {
                        await LoadAnim("move_m@generic");
                        TaskPlayAnim(Game.PlayerPed.Handle, "move_m@generic", "walk", 8.0f, 2.0f, -1, 1, -1f, false, false, false);
                    }
                    else {
                        await LoadAnim("mp_arresting");
                        TaskPlayAnim(Game.PlayerPed.Handle, "mp_arresting", "walk", 8.0f, 2.0f, -1, 1, -1f, false, false, false);
                    }
                }
                else if (running && !runninganim)
                {
                    walkinganim = false;
                    runninganim = true;
                    Game.PlayerPed.Task.ClearAll();
                    
                    if (!(bool)Game.Player.State.Get("isCuffed"))
                    {
                        await LoadAnim("move_m@multiplayer");
                        TaskPlayAnim(Game.PlayerPed.Handle, "move_m@multiplayer", "run", 8.0f, 2.0f, -1, 1, -1f, false, false, false);
                    }
                    else {
                        await LoadAnim("denz@arrest_run");
                        TaskPlayAnim(Game.PlayerPed.Handle, "denz@arrest_run", "arrest_run_clip", 8.0f, 2.0f, -1, 1, -1f, false, false, false);
                    }
                }
                else if ((walkinganim || runninganim) && !walking && !running)
                {
                    walkinganim = false;
                    runninganim = false;
                    Game.PlayerPed.Task.ClearAll();
                    if (!(bool)Game.Player.State.Get("isCuffed"))
                    {
                        Game.PlayerPed.Task.ClearAll();
                    }
                    else
                    {
                        await LoadAnim("mp_arresting");
                        TaskPlayAnim(Game.PlayerPed.Handle, "mp_arresting", "idle", 8f, 2f, -1, 49, -1f, false, false, false);
                    }
                }
                await Delay(0);
            }

            // Clears every movement and animation flag so a later grab starts from a clean state.
            grabbed = false;
            walking = false;
            running = false;
            walkinganim = false;
            runninganim = false;
            Game.PlayerPed.Task.ClearAll();
        }

        public async void HandleUngrab(int target)
        {
            // Setting the replicated value to false ends HandleGrabbed's loop on its next frame.
            Game.Player.State.Set("isGrabbed", false, true);
            walking = false;
            running = false;
            // Clearing grabbed also ends GrabPed's loop if this client is holding someone.
            grabbed = false;
            Game.PlayerPed.Detach();
        }

        /// <summary>
        /// Stores the grabber's relayed movement state. HandleGrabbed's loop reads these two flags
        /// each frame to choose which animation to play.
        /// </summary>
        public async void SetGrabWalk(bool isWalking, bool isRunning)
        {
            walking = isWalking;
            running = isRunning;
        }
    }
}
