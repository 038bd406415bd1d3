/*
 * Client-side police restraint actions: cuffing, uncuffing, frisking, pulling an occupant from a
 * vehicle, and tackling. The acting methods pick the nearest player through GetClosestPlayer and
 * walk the local ped to a spot behind them. They poll the script task status with an 8-second cap,
 * raise a server event carrying the target's id, and then play the local animation. UnCuffed,
 * Resisted, HandleResisted and PulledFromVehicle change the local ped's own state instead. State
 * is shared through the replicated "isCuffed" and "inVehicle" player state entries and the
 * grabbed, cuffing, resisting, cuffed, inVehicle and tackling fields.
 */
using System;
using CitizenFX.Core;
using CitizenFX.Core.UI;
using static CitizenFX.Core.Native.API;
using System.Threading.Tasks;

namespace CyreZo.Client
{
    public partial class ClientMain : BaseScript
    {
        /// <summary>
        /// Cuffs the nearest player if they are within 2 units, on foot and not cuffed, and hands
        /// an already cuffed target to UnCuff instead. Nothing happens while grabbed is set.
        /// </summary>
        private async void StartCuff()
        {
            if (grabbed)
            {
                return;
            }

            // Item1 is the nearest player, or null when there is none, and Item2 is its distance,
            // which is tested below.
            var p = GetClosestPlayer();
            if (p.Item1 != null && p.Item2 < 2.0 && !p.Item1.Character.IsInVehicle())
            {
                var target = p.Item1;
                // A missing state entry counts as not cuffed. The null test must come before the
                // cast, because casting a null dynamic to bool throws.
                if (target.State.Get("isCuffed") == null || !(bool)target.State.Get("isCuffed"))
                {
                    // The negative Y offset is in the target's own frame, so the spot is 1 unit
                    // behind them, and the ped arrives facing the target's heading.
                    Vector3 pos = GetOffsetFromEntityInWorldCoords(target.Character.Handle, 0f, -1f, 0f);
                    TaskGoStraightToCoord(Game.PlayerPed.Handle, pos.X, pos.Y, pos.Z, 0.7f, -1, target.Character.Heading, 0.33f);
                    int timer = GetGameTimer();
                    // Polls every 100 ms until the task status is 3 or more. The timer cap lets
                    // cuffing go ahead if the walk stalls; for example, a loop started at 10000 ms
                    // breaks on the first check after 18000 ms.
                    while (GetScriptTaskStatus(Game.PlayerPed.Handle, 1435919172) < 3)
                    {
                        await Delay(100);
                        if (GetGameTimer() - timer > 8000)
                        {
                            // Took too long so we'll just break out of the loop.
                            break;
                        }
                    }
                    // The server gets the target's server id first, and the 250 ms pause comes
                    // before the local animation starts.
                    TriggerServerEvent("TelleRen-LEO:GetCuffed", target.ServerId);
                    await Delay(250);
                    HandleCuffing(false);
                }
                else
                {
                    UnCuff();
                }
            }
            else
            {
            }
        }
        /// <summary>
        /// Plays the officer's 4000 ms cuffing clip: rough chooses the paired arrest clip,
        /// otherwise a_uncuff. The waits place the handcuffsOn cue at 1500 ms and end the routine
        /// at 3750 ms, when tasks are cleared unless resisting is set, and cuffing is reset.
        /// </summary>
        private async void HandleCuffing(bool rough)
        {
            int ped = Game.PlayerPed.Handle;
            if (!rough)
            {
                await LoadAnim("mp_arresting");
                TaskPlayAnim(ped, "mp_arresting", "a_uncuff", 8f, -8f, 4000, 32, -1, false, false, false);
            }
            else
            {
                await LoadAnim("mp_arrest_paired");
                TaskPlayAnim(ped, "mp_arrest_paired", "cop_p2_back_left", 8f, -8f, 4000, 32, 0, false, false, false);
            }

            await Delay(1500);
            // The request carries the officer's position, 20f and 0.75f alongside the sound name.
            TriggerServerEvent("TelleRen-LEO-Server:SoundToCoords", Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y, Game.PlayerPed.Position.Z, 20f, "handcuffsOn", 0.75f);
            await Delay(2250);
            // Skipping the clear while resisting keeps HandleResisted's takedown clip from being
            // cut off.
            if (!resisting)
            {
                Game.PlayerPed.Task.ClearAllImmediately();
            }
            cuffing = false;
        }
        /// <summary>
        /// Control disabling only holds for the frame it is set in, so this must be called every
        /// frame to keep the listed actions blocked while cuffed.
        /// </summary>
        private async Task CuffedTick()
        {
            // Comparing the dynamic value to true is false when the entry is missing, so a player
            // without the entry takes the uncuffed branch.
            if (Game.Player.State.Get("isCuffed") == true)
            {
                DisableControlAction(0, 140, true);
                DisableControlAction(0, 141, true);
                DisableControlAction(0, 257, true);
                DisableControlAction(0, 142, true);
                DisableControlAction(0, 25, true);
                DisableControlAction(0, 24, true);
                DisableControlAction(0, 69, true);
                DisableControlAction(0, 92, true);
                DisableControlAction(0, 114, true);
                // The clip is reissued only when it has stopped or the ped is ragdolling, which
                // avoids restarting it on every call.
                if (!IsEntityPlayingAnim(Game.PlayerPed.Handle, "mp_arresting", "idle", 49) || IsPedRagdoll(Game.PlayerPed.Handle))
                {
                    TaskPlayAnim(Game.PlayerPed.Handle, "mp_arresting", "idle", 8f, -8, -1, 49, 0, false, false, false);
                }
            }
            else
            {
                // These resets repeat on every call while not cuffed, not only once after release.
                SetPedCanPlayGestureAnims(Game.PlayerPed.Handle, true);
                SetPedPathCanUseLadders(Game.PlayerPed.Handle, true);
                SetEnableHandcuffs(Game.PlayerPed.Handle, false);
            }
        }
        /// <summary>
        /// Ends a grab on the local ped by clearing grabbed, stopping its tasks and detaching it if
        /// attached. It does nothing when grabbed is false.
        /// </summary>
        private async void Resisted()
        {
            if (grabbed)
            {
                grabbed = false;
                Game.PlayerPed.Task.ClearAll();
                if (Game.PlayerPed.IsAttached()) Game.PlayerPed.Detach();
            }
        }
        /// <summary>
        /// Plays a takedown-victim clip for 3 s and then ragdolls the ped. It sets resisting, which
        /// HandleCuffing checks, and never clears it.
        /// </summary>
        private async void HandleResisted()
        {
            resisting = true;
            Game.PlayerPed.Task.ClearAll();
            await LoadAnim("melee@unarmed@streamed_core");
            TaskPlayAnim(Game.PlayerPed.Handle, "melee@unarmed@streamed_core", "victim_takedown_front_elbow", 8f, 1f, -1, 2, 0, false, false, false);
            await Delay(3000);
            SetPedToRagdoll(Game.PlayerPed.Handle, 500, 500, 0, false, false, false);
            Game.PlayerPed.Task.ClearAll();
        }
        /// <summary>
        /// Like StartCuff but stricter: the target must be within 1 unit, on foot and cuffed, and
        /// the ped stops 0.7 units behind. When StartCuff calls this with a cuffed target at 1.5
        /// units, nothing happens.
        /// </summary>
        private async void UnCuff()
        {
            var p = GetClosestPlayer();
            if (p.Item1 != null && p.Item2 < 1.0 && !p.Item1.Character.IsInVehicle())
            {
                var target = p.Item1;
                if (target.State.Get("isCuffed") == true)
                {
                    Vector3 pos = GetOffsetFromEntityInWorldCoords(target.Character.Handle, 0f, -0.7f, 0f);
                    TaskGoStraightToCoord(Game.PlayerPed.Handle, pos.X, pos.Y, pos.Z, 0.7f, -1, target.Character.Heading, 0.33f);
                    int timer = GetGameTimer();
                    while (GetScriptTaskStatus(Game.PlayerPed.Handle, 1435919172) < 3)
                    {
                        await Delay(100);
                        if (GetGameTimer() - timer > 8000)
                        {
                            // Took too long so we'll just break out of the loop.
                            break;
                        }
                    }
                    // The server is told first. The two waits add up to 1350 ms before the clip,
                    // and the handcuffsOff cue plays 1500 ms into it.
                    TriggerServerEvent("TelleRen-LEO:GetUnCuffed", target.ServerId);
                    await Delay(1000);
                    await Delay(350);
                    await LoadAnim("mp_arresting");
                    TaskPlayAnim(Game.PlayerPed.Handle, "mp_arresting", "a_uncuff", 8f, -8f, -1, 0, 0, false, false, false);
                    await Delay(1500);
                    TriggerServerEvent("TelleRen-LEO-Server:SoundToCoords", Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y, Game.PlayerPed.Position.Z, 20f, "handcuffsOff", 0.75f);
                }
                else
                {
                }
            }
            else
            {
            }
        }
        /// <summary>
        /// Releases the local ped from cuffs. target is the server id of the player whose ped the
        /// local ped is attached to for 3.75 s, after a 2 s freeze.
        /// </summary>
        private async void UnCuffed(int target)
        {
            // Turns the server id into a local player index and then into that player's ped
            // handle.
            int ped = GetPlayerPed(GetPlayerFromServerId(target));
            FreezeEntityPosition(Game.PlayerPed.Handle, true);
            await Delay(2000);
            cuffed = false;
            AttachEntityToEntity(Game.PlayerPed.Handle, ped, 11816, -0.1f, 0.65f, 0f, 0f, 0f, 20f, false, false, false, false, 20, false);
            await Delay(3750);
            DetachEntity(Game.PlayerPed.Handle, true, true);
            // Deletes handcuff props within 1 unit, one per pass. A handle of 0 or less, or an
            // entity that does not exist, ends the loop. count breaks on the 11th pass, so at most
            // 10 props are deleted.
            int count = 0;
            while (true)
            {
                count++;
                int i = GetClosestObjectOfType(Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y, Game.PlayerPed.Position.Z, 1.0f, (uint)GetHashKey("p_cs_cuffs_02_s"), false, false, false);
                if (i <= 0 || count > 10)
                {
                    break;
                }
                else
                {
                    if (DoesEntityExist(i))
                    {
                        DeleteEntity(ref i);
                    }
                    else
                    {
                        break;
                    }
                }
            }
            FreezeEntityPosition(Game.PlayerPed.Handle, false);
            ClearPedTasks(Game.PlayerPed.Handle);
            // The true argument replicates the change, and CuffedTick's next check then takes its
            // uncuffed branch.
            Game.Player.State.Set("isCuffed", false, true);
            SetPedCanPlayGestureAnims(Game.PlayerPed.Handle, true);
            SetPedPathCanUseLadders(Game.PlayerPed.Handle, true);
            SetEnableHandcuffs(Game.PlayerPed.Handle, false);
        }

        /// <summary>
        /// Pulls an occupant out of the nearest vehicle within 10 units. Nothing happens when
        /// GetClosestVehicleSeatOccupied returns null.
        /// </summary>
        private async void PullFromVehicle()
        {
            int veh = GetClosestVehicle(10.0f);
            var o = GetClosestVehicleSeatOccupied(veh);
            if (o != null)
            {
                int rel = GetPedRelationshipGroupHash(o.player);
                // The PLAYER group's relation to itself and the occupant's drag-out flag are
                // changed only for the 5 s entry window. Afterwards they are set back, and the
                // occupant's group hash read above is reapplied.
                SetRelationshipBetweenGroups(5, (uint)GetHashKey("PLAYER"), (uint)GetHashKey("PLAYER"));
                SetPedCanBeDraggedOut(o.player, true);
                TaskEnterVehicle(Game.PlayerPed.Handle, veh, -1, o.seat + 1, 2.0f, 524288, 0);
                await Delay(5000);
                SetPedCanBeDraggedOut(o.player, false);
                SetRelationshipBetweenGroups(1, (uint)GetHashKey("PLAYER"), (uint)GetHashKey("PLAYER"));
                SetPedRelationshipGroupHash(o.player, (uint)rel);
                // Only the occupant's ped handle is known here, so it is sent to the server as a
                // network id.
                TriggerServerEvent("TelleRen-LEO:PulledFromVehicle", NetworkGetNetworkIdFromEntity(o.player));
            }
        }
        /// <summary>
        /// Clears the local flag and the replicated state entry together so they stay in step.
        /// </summary>
        private async void PulledFromVehicle()
        {
            inVehicle = false;
            Game.Player.State.Set("inVehicle", false, true);
        }

        /// <summary>
        /// Frisks the nearest on-foot player within 2 units. The server asks a cuffed target to
        /// hold the cuffed idle and any other target to hold a yoga pose, and isT records that the
        /// pose was used.
        /// </summary>
        private async void Frisking()
        {
            var p = GetClosestPlayer();
            if (p.Item1 != null && p.Item2 < 2.0 && !p.Item1.Character.IsInVehicle())
            {
                var target = p.Item1;
                bool isT = false;
                if (target.State.Get("isCuffed") == true)
                {
                    TriggerServerEvent("TelleRen-LEO:StartAnim", target.ServerId, "mp_arresting", "idle", 2);
                }
                else
                {
                    await LoadAnim("missfam5_yoga");
                    TriggerServerEvent("TelleRen-LEO:StartAnim", target.ServerId, "missfam5_yoga", "a2_pose", 18);
                    isT = true;
                }
                // The walk targets 0.6 units behind the target with the same 8 s polling cap, and
                // the ped then turns to the target's heading.
                await LoadAnim("frisk@animation");
                Vector3 os = GetOffsetFromEntityInWorldCoords(target.Character.Handle, 0f, -0.6f, 0f);
                Game.PlayerPed.Task.GoTo(os, false, 8000);
                int timer = GetGameTimer();
                while (GetScriptTaskStatus(Game.PlayerPed.Handle, 1435919172) < 3)
                {
                    await Delay(100);
                    if (GetGameTimer() - timer > 8000)
                    {
                        // Took too long so we'll just break out of the loop.
                        break;
                    }
                }
                Game.PlayerPed.Task.AchieveHeading(target.Character.Heading, 0);
                await Delay(1000);
                FreezeEntityPosition(Game.PlayerPed.Handle, true);
                TaskPlayAnim(Game.PlayerPed.Handle, "frisk@animation", "frisk_clip", 2f, 8f, 8000, 1, -1, false, false, false);
                FreezeEntityPosition(Game.PlayerPed.Handle, false);
                // The locale text is broadcast at the start of the 8000 ms frisk clip and again 7
                // s later.
                TriggerServerEvent("TelleRen-LEO:BroadcastMessage", config.GetStringValue("locales","frisk","You are being searched, WDIF?"));
                await Delay(7000);
                TriggerServerEvent("TelleRen-LEO:BroadcastMessage", config.GetStringValue("locales", "frisk", "You are being searched, WDIF?"));
                await Delay(1000);
                // A cuffed target has its animation stopped and the cuffed idle restarted with
                // flag 49, the flag CuffedTick checks. A target in the pose is just stopped.
                if (!isT)
                {
                    TriggerServerEvent("TelleRen-LEO:StopAnim", target.ServerId);
                    TriggerServerEvent("TelleRen-LEO:StartAnim", target.ServerId, "mp_arresting", "idle", 49);
                }
                else
                {
                    TriggerServerEvent("TelleRen-LEO:StopAnim", target.ServerId);
                }
            }
        }
        /// <summary>
        /// Tackles the nearest player within 2 units, even one in a vehicle. The ped is moved 1
        /// unit behind and 1 unit below the target before the server is told, and tackling stays
        /// set until HandleTackling ends.
        /// </summary>
        private async void StartTackle()
        {
            var p = GetClosestPlayer();
            if (p.Item1 != null && p.Item2 < 2.0)
            {
                tackling = true;
                var target = p.Item1;
                Vector3 pos = GetOffsetFromEntityInWorldCoords(target.Character.Handle, 0f, -1f, -1f);
                Game.PlayerPed.Position = pos;
                TriggerServerEvent("TelleRen-LEO:GetTackled", target.ServerId);
                await Delay(250);
                HandleTackling(target);
            }
            else
            {
            }
        }
        /// <summary>
        /// Chooses the animation by which side of the target the ped is on: d1 and d2 are squared
        /// distances to points 1 unit behind and 1 unit ahead. Right after StartTackle's placement,
        /// d1 is about 1 and d2 about 5, so the tennis dive plays with the heading turned 90
        /// degrees.
        /// </summary>
        private async void HandleTackling(Player target)
        {
            Vector3 pos = GetOffsetFromEntityInWorldCoords(target.Character.Handle, 0f, -1f, 0f);
            float d1 = Vdist2(Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y, Game.PlayerPed.Position.Z, pos.X, pos.Y, pos.Z);
            pos = GetOffsetFromEntityInWorldCoords(target.Character.Handle, 0f, 1f, 0f);
            float d2 = Vdist2(Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y, Game.PlayerPed.Position.Z, pos.X, pos.Y, pos.Z);

            if (d1 < d2)
            {
                Game.PlayerPed.Heading = target.Character.Heading + 90;
                await LoadAnim("mini@tennis");
                TaskPlayAnim(Game.PlayerPed.Handle, "mini@tennis", "dive_fh", 8f, -8f, 3000, 0, 0, false, false, false);
            }
            else
            {
                await LoadAnim("missmic2ig_11");
                TaskPlayAnim(Game.PlayerPed.Handle, "missmic2ig_11", "mic_2_ig_11_intro_goon", 8f, -8f, 3000, 0, 0, false, false, false);
            }
            // The ragdoll starts 2 s into the 3 s clip, and tackling is cleared after it.
            await Delay(2000);
            SetPedToRagdoll(Game.PlayerPed.Handle, 500, 500, 0, false, false, false);
            tackling = false;
        }
    }
}
