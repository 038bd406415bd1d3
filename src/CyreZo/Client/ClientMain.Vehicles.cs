/*
 * Client-side police actions on the partial ClientMain class: idle animations, searching vehicles,
 * opening the trunk, a toggled megaphone, and moving a grabbed player into or out of a vehicle.
 * CopAnimTick and KeepDoorOpen do one check per call and are meant to be run repeatedly. The other
 * actions are async void routines that wait on task status, timers or shared flags. These flags
 * are grabbed, inVehicle and usingMegaphone; a later call or a server-triggered method clears them
 * to end a running loop. Server events carry network ids and server ids, not local handles.
 */
using TelleRen.Utilities.Client;
using CitizenFX.Core;
using CitizenFX.Core.Native;
using Config.Reader;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace CyreZo.Client
{
    public partial class ClientMain : BaseScript
    {
        /// <summary>
        /// Runs an idle cycle from idleTimer and cycleTime. The first idle tick back-dates
        /// idleTimer by 45000 ms so the next idle tick starts an animation at once. For example,
        /// idle at game time 100000 sets idleTimer to 55000, and with cycleTime 2000 the next tick
        /// passes 57000. After that, each animation lasts a random 15000–45000 ms.
        /// </summary>
        private async Task CopAnimTick()
        {

            if (!Game.PlayerPed.IsWalking && !Game.PlayerPed.IsRunning && !Game.PlayerPed.IsSprinting && !Game.PlayerPed.IsJumping && !Game.PlayerPed.IsDead && Game.PlayerPed.CurrentVehicle == null && idleTimer == 0)
            {
                // Only set while idleTimer is 0, so a running idle cycle is not restarted on every
                // tick.
                idleTimer = API.GetGameTimer() - 45000;
            }
            else if (Game.PlayerPed.IsWalking || Game.PlayerPed.IsRunning || Game.PlayerPed.IsSprinting || Game.PlayerPed.IsJumping || Game.PlayerPed.IsDead || Game.PlayerPed.CurrentVehicle != null)
            {
                // Any movement, death or vehicle resets the cycle. The short 1500–3500 ms
                // cycleTime is what lets the next idle period begin quickly.
                idleTimer = 0;
                if (currentCopAnim != null && API.IsEntityPlayingAnim(Game.PlayerPed.Handle, currentCopAnim.dict, currentCopAnim.anim, 51))
                {
                    API.StopAnimTask(Game.PlayerPed.Handle, currentCopAnim.dict, currentCopAnim.anim, 1.5f);
                }
                cycleTime = API.GetRandomIntInRange(1500, 3500);
                currentAnim = "";
                currentCopAnim = null;
            }
            else
            {
                if (API.GetGameTimer() > (idleTimer + cycleTime))
                {
                    cycleTime = API.GetRandomIntInRange(15000, 45000);
                    idleTimer = API.GetGameTimer();
                    // CopAnims must be loaded and non-empty here, because an entry is picked by
                    // random index.
                    currentCopAnim = CopAnims[API.GetRandomIntInRange(0, CopAnims.Count)];
                    Game.PlayerPed.Task.ClearAll();
                    // The random pause after clearing tasks staggers the start of the new
                    // animation.
                    await Delay(API.GetRandomIntInRange(1500, 3500));
                    // For scenario entries the dict field holds the scenario name, and anim is not
                    // used.
                    if (currentCopAnim.isScenario)
                    {
                        API.TaskStartScenarioInPlace(Game.PlayerPed.Handle, currentCopAnim.dict, 0, true);
                    }
                    else
                    {
                        await LoadAnim(currentCopAnim.dict);
                        API.TaskPlayAnim(Game.PlayerPed.Handle, currentCopAnim.dict, currentCopAnim.anim, 1.5f, 1.5f, -1, 51, 0f, false, false, false);
                        API.RemoveAnimDict(currentCopAnim.dict);
                    }
                }
                else
                {
                    // Between changes, if the chosen scenario or animation is no longer playing,
                    // CopIdleToggle is called. The check uses the same name and flag that started
                    // it.
                    if (currentCopAnim != null && !(currentCopAnim.isScenario ? API.IsPedUsingScenario(Game.PlayerPed.Handle, currentCopAnim.dict) : API.IsEntityPlayingAnim(Game.PlayerPed.Handle, currentCopAnim.dict, currentCopAnim.anim, 51))) { CopIdleToggle(); }
                }
            }
        }


        private void LoadCopAnims()
        {
            // The list is cleared first, so if reading or parsing throws, CopAnims stays empty.
            CopAnims.Clear();

            try
            {
                string json = "";
                // Reads CopAnims.json from the named resource and deserializes it as a JSON array
                // of CopAnim.
                string text = API.LoadResourceFile("TelleRen-LEO", "CopAnims.json");
                if (text != null && text != "")
                {
                    using (StringReader stringReader = new StringReader(text))
                    {
                        json = stringReader.ReadToEnd();
                    }
                }

                List<CopAnim> deserializedModelArray = JsonConvert.DeserializeObject<List<CopAnim>>(json);
                CopAnims = deserializedModelArray;
            }
            catch (Exception ee)
            {
                Debug.WriteLine(ee.Message + ee.StackTrace);
            }
        }

        /// <summary>
        /// Walks to the nearest vehicle within the radius of 10 and plays a searching scenario. It
        /// then waits each frame until the checked control is pressed.
        /// </summary>
        private async void SearchVehicle()
        {
            int veh = GetClosestVehicle(10);
            if (veh > -1)
            {
                API.TaskOpenVehicleDoor(Game.PlayerPed.Handle, veh, -1, -1, 1.0f);
                // Polls every 10 ms until the script task status for the given hash reaches 3 or
                // above.
                while (API.GetScriptTaskStatus(Game.PlayerPed.Handle, 1435919172u) < 3) { await Delay(10); }
                Game.PlayerPed.Task.TurnTo(new Vehicle(veh));
                await Delay(1000);
                API.TaskStartScenarioInPlace(Game.PlayerPed.Handle, "PROP_HUMAN_BUM_BIN", -1, true);
                int time = API.GetGameTimer();
                while (true)
                {
                    await Delay(0);
                    if (API.IsControlJustPressed(0, 73))
                    {
                        Game.PlayerPed.Task.ClearAll();
                        break;
                    }
                    // Every 7 s of searching, a server broadcast is sent with the configured
                    // locale text, or the inline fallback if that is missing.
                    if (API.GetGameTimer() - time > 7000)
                    {
                        TriggerServerEvent("TelleRen-LEO:BroadcastMessage", config.GetStringValue("locales", "vehicleSearch", "Your vehicle is being searched, WDIF?"));
                        time = API.GetGameTimer();
                    }
                }
            }
            else
            {
                utils.Notify("Not near enough to a vehicle to search", "error");
            }
        }

        /// <summary>
        /// Same search flow as SearchVehicle. If the bombs resource is started, the first 7 s mark
        /// ends the loop and a close inspection and bomb check follow. Otherwise the loop only ends
        /// on the control press, and the broadcast repeats.
        /// </summary>
        private async void BombSearchVehicle()
        {
            int veh = GetClosestVehicle(10);
            if (veh > -1)
            {
                API.TaskOpenVehicleDoor(Game.PlayerPed.Handle, veh, -1, -1, 1.0f);
                while (API.GetScriptTaskStatus(Game.PlayerPed.Handle, 1435919172u) < 3) { await Delay(10); }
                Vehicle v = new Vehicle(veh);
                Game.PlayerPed.Task.TurnTo(v);
                await Delay(1000);
                API.TaskStartScenarioInPlace(Game.PlayerPed.Handle, "PROP_HUMAN_BUM_BIN", -1, true);
                int time = API.GetGameTimer();
                while (true)
                {
                    await Delay(0);
                    if (API.IsControlJustPressed(0, 73))
                    {
                        Game.PlayerPed.Task.ClearAll();
                        break;
                    }
                    if (API.GetGameTimer() - time > 7000)
                    {
                        if (API.GetResourceState("TelleRen-Bombs") == "started")
                        {
                            break;
                        }
                        TriggerServerEvent("TelleRen-LEO:BroadcastMessage", config.GetStringValue("locales", "vehicleSearch", "Your vehicle is being searched for bombs, WDIF?"));
                        time = API.GetGameTimer();
                    }
                }
                // Also reached when the control is pressed, so the check runs whenever the
                // resource is started.
                if (API.GetResourceState("TelleRen-Bombs") == "started")
                {
                    Game.PlayerPed.Task.ClearAll();
                    Vector3 min = Vector3.Zero;
                    Vector3 max = Vector3.Zero;
                    API.GetModelDimensions((uint)v.Model.Hash, ref min, ref max);
                    float length = 0;
                    // Both branches give max.Y - min.Y. For min.Y -2.4 and max.Y 2.6, length is
                    // 5.0, and halving gives 2.5.
                    if (min.Y < 0 && max.Y > 0)
                    {
                        length = Math.Abs(min.Y) + max.Y;
                    }
                    else
                    {
                        length = max.Y - min.Y;
                    }
                    length /= 2f;

                    // Target point is half the length plus 0.7 m along the vehicle's negative Y
                    // axis. With the example above, that is 3.2 m from the entity origin.
                    Vector3 SafeGoTo = API.GetOffsetFromEntityInWorldCoords(v.Handle, 0f, (length * -1) - 0.7f, 0f);
                    // The walk and inspection only happen within 20 m of that point; the bomb
                    // result is reported either way.
                    if (utils.GetDistanceBetweenPoints(SafeGoTo, Game.PlayerPed.Position, true) < 20f)
                    {
                        API.TaskGoStraightToCoord(Game.PlayerPed.Handle, SafeGoTo.X, SafeGoTo.Y, SafeGoTo.Z, 1.0f, -1, v.Heading, 0);
                        time = API.GetGameTimer();
                        // Walking is capped at 10 s, and network control of the vehicle is awaited
                        // for at most 1 s. After that the door is opened regardless.
                        while (API.GetScriptTaskStatus(Game.PlayerPed.Handle, 1435919172u) < 3 && API.GetGameTimer() < (time + 10000)) { await Delay(100); }
                        API.NetworkRequestControlOfEntity(veh);
                        time = API.GetGameTimer();
                        while (API.GetGameTimer() < (time + 1000) && !API.NetworkHasControlOfEntity(veh)) { await Delay(0); }
                        API.SetVehicleDoorOpen(veh, 5, false, false);
                        API.TaskStartScenarioInPlace(Game.PlayerPed.Handle, "PROP_HUMAN_BUM_BIN", -1, true);
                        await Delay(8000);
                        Game.PlayerPed.Task.ClearAll();
                        await Delay(1000);
                    }
                    // A bomb counts as found only when the vehicle's "bomb" state-bag value exists
                    // and is above -1.
                    if (v.State.Get("bomb") != null && v.State.Get("bomb") > -1)
                    {
                        utils.Notify("A bomb has been found", "success");
                    }
                    else
                    {
                        utils.Notify("No bomb found", "warning");
                    }
                }
            }
            else
            {
                utils.Notify("Not near enough to a vehicle to search", "error");
            }
        }

        /// <summary>
        /// Walks to a point 2 m along the nearest vehicle's negative Y axis and opens door index 5.
        /// If the traffic-control resource is running, it then raises that resource's item-menu
        /// client event.
        /// </summary>
        private async void TrunkItems()
        {
            int veh = GetClosestVehicle(10);
            API.NetworkRequestControlOfEntity(veh);
            if (veh > -1)
            {
                Game.PlayerPed.Task.GoTo(API.GetOffsetFromEntityInWorldCoords(veh, 0, -2f, 0), false, -1);
                while (API.GetScriptTaskStatus(Game.PlayerPed.Handle, 1435919172u) < 3) { await Delay(10); }
                Game.PlayerPed.Task.TurnTo(new Vehicle(veh));
                await Delay(1000);
                API.SetVehicleDoorOpen(veh, 5, false, false);
                Game.PlayerPed.Task.ClearAll();
                if (API.GetResourceState("TelleRen-TrafficControl") == "started")
                {
                    TriggerEvent("TelleRen-TrafficControl:Client:ItemMenu");
                }
            }
            else
            {
                utils.Notify("Not near enough to your trunk", "error");
            }
        }

        private async void UseMegaphone()
        {
            // Each call flips the flag. The call that turns it off also ends the loop still
            // running from the call that turned it on, because that loop rechecks usingMegaphone
            // every 100 ms.
            usingMegaphone = !usingMegaphone;
            Exports["TelleRen-LEO"].UseMegaphone();
            // Turning off deletes the prop through its stored handle and clears the ped's tasks.
            if (usingMegaphone == false)
            {
                API.DeleteEntity(ref megaphoneObject);
                API.ClearPedTasks(Game.PlayerPed.Handle);
            }
            else
            {
                while (usingMegaphone)
                {
                    // The prop and clip are only set up on foot. In a vehicle the loop just waits.
                    if (!API.IsPedInAnyVehicle(Game.PlayerPed.Handle, true))
                    {
                        if (!API.IsEntityPlayingAnim(API.PlayerPedId(), "telleren@megaphone", "megaphone_clip", 3))
                        {
                            // The networked prop is created only when missing, so repeated clip
                            // restarts reuse one object.
                            if (!API.DoesEntityExist(megaphoneObject))
                            {
                                await LoadModel(API.GetHashKey("prop_megaphone_01"));
                                megaphoneObject = API.CreateObject(API.GetHashKey("prop_megaphone_01"), Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y, Game.PlayerPed.Position.Z, true, true, true);
                                API.SetEntityCollision(megaphoneObject, false, false);
                            }
                            API.AttachEntityToEntity(megaphoneObject, Game.PlayerPed.Handle, API.GetPedBoneIndex(Game.PlayerPed.Handle, 28422), 0.05f, 0.054f, -0.006f, -71.8855f, -13.0889f, -16.0242f, true, true, false, true, 1, true);
                            // The model is released after attaching, since the created object no
                            // longer needs the loaded model.
                            API.SetModelAsNoLongerNeeded((uint)API.GetHashKey("prop_megaphone_01"));
                            await LoadAnim("telleren@megaphone");

                            API.TaskPlayAnim(Game.PlayerPed.Handle, "telleren@megaphone", "megaphone_clip", 2.0f, 2.0f, -1, 49, -1f, false, false, false);
                        }

                    }
                    await Delay(100);
                }
            }
        }

        /// <summary>
        /// One check per call: the control must still be held after 150 ms while in a vehicle. The
        /// ped then leaves with the engine forced on.
        /// </summary>
        private async Task KeepDoorOpen()
        {

            if (API.DoesEntityExist(Game.PlayerPed.Handle) && API.IsPedInAnyVehicle(Game.PlayerPed.Handle, false) && API.IsControlPressed(2, 75) && !API.IsEntityDead(Game.PlayerPed.Handle) && !API.IsPauseMenuActive())
            {
                await Delay(150);
                if (API.DoesEntityExist(Game.PlayerPed.Handle) && API.IsPedInAnyVehicle(Game.PlayerPed.Handle, false) && API.IsControlPressed(2, 75) && !API.IsEntityDead(Game.PlayerPed.Handle) && !API.IsPauseMenuActive())
                {
                    int veh = API.GetVehiclePedIsIn(Game.PlayerPed.Handle, false);
                    API.SetVehicleEngineOn(veh, true, true, false);
                    API.TaskLeaveVehicle(Game.PlayerPed.Handle, veh, 256);
                }
            }
        }

        private async void PutInCar()
        {
            // Does nothing while the local player's replicated "isCuffed" state is true.
            if (Game.Player.State.Get("isCuffed") == true) { return; }
            if (grabbed)
            {
                int veh = GetClosestVehicle(10);
                int door = GetClosestVehicleDoor(veh, true);
                Player p = this.playerGrabbed;
                // Needs a grabbed player who is not already seated, a vehicle within 10, and a
                // valid door from GetClosestVehicleDoor.
                if (p != null && veh > -1 && door > -1 && !p.Character.IsInVehicle())
                {
                    // grabbed is cleared and the ungrab event is sent before the walk, so a second
                    // call meanwhile takes the else branch.
                    grabbed = false;
                    TriggerServerEvent("TelleRen-LEO:GetUngrabbed", p.ServerId);
                    API.TaskOpenVehicleDoor(Game.PlayerPed.Handle, veh, -1, door, 1.0f);
                    while (API.GetScriptTaskStatus(Game.PlayerPed.Handle, 1435919172u) < 3) { await Delay(10); }
                    // Steps 1 m back from the ped's own position after the door opens. The server
                    // is then asked to seat the player, using the vehicle's network id and the
                    // chosen door.
                    Vector3 newpos = API.GetOffsetFromEntityInWorldCoords(Game.PlayerPed.Handle, 0, -1f, 0);
                    API.TaskGoStraightToCoord(Game.PlayerPed.Handle, newpos.X, newpos.Y, newpos.Z, 1.0f, -1, Game.PlayerPed.Heading, 0.33f);
                    await Delay(1000);
                    TriggerServerEvent("TelleRen-LEO:EnterVehicle", p.ServerId, API.VehToNet(veh), door);
                }
            }
            else
            {
                int vehn = GetClosestVehicle(10);
                // Without a grab, the nearest vehicle is searched for an occupied seat. The server
                // is asked to remove that occupant, identified by their player's server id.
                CarJack p = GetClosestVehicleSeatOccupied(vehn);
                if (p != null)
                {
                    inVehicle = false;
                    int door = GetClosestVehicleDoor(vehn, false);
                    TriggerServerEvent("TelleRen-LEO:ExitVehicle", API.GetPlayerServerId(API.NetworkGetPlayerIndexFromPed(p.player)));
                }
            }
        }

        /// <summary>
        /// Enters the vehicle given by network id into the given seat. The listed controls are then
        /// disabled every frame until ExitVehicle or PutInCar sets inVehicle to false.
        /// </summary>
        private async void EnterVehicle(int vehicle, int seat)
        {
            API.TaskEnterVehicle(Game.PlayerPed.Handle, API.NetToVeh(vehicle), -1, seat, 1.0f, 8, 0);
            inVehicle = true;
            // The state bag value is set with replication on, so others can see that this player
            // is being held in a vehicle.
            Game.Player.State.Set("inVehicle", true, true);
            while (inVehicle)
            {
                API.DisableControlAction(0, 23, true);
                API.DisableControlAction(0, 75, true);
                API.DisableControlAction(0, 140, true);
                API.DisableControlAction(0, 141, true);
                API.DisableControlAction(0, 257, true);
                API.DisableControlAction(0, 142, true);
                API.DisableControlAction(0, 25, true);
                API.DisableControlAction(0, 24, true);
                API.DisableControlAction(0, 69, true);
                API.DisableControlAction(0, 92, true);
                API.DisableControlAction(0, 114, true);

                await Delay(0);
            }
        }

        /// <summary>
        /// Clearing inVehicle ends the control-blocking loop in EnterVehicle. The replicated state
        /// is reset to match.
        /// </summary>
        private void ExitVehicle()
        {
            Game.PlayerPed.Task.LeaveVehicle();
            inVehicle = false;
            Game.Player.State.Set("inVehicle", false, true);
        }
    }
}
