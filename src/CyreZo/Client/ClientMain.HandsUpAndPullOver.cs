/*
 * Client-side player actions: being tackled, raising or kneeling with hands up, dropping and
 * picking up weapons, steering-angle hold and a pull-over zone around an emergency vehicle with
 * its siren on. KeyWatcher and PullOverSafetyTick run per tick and launch the toggles, which are
 * async void loops that poll shared fields (isHandsUp, isHandsUpKneel, tackling) every 100 ms
 * until another call clears them. Weapon drops go out as a server event; HandleDrop builds the
 * world object plus a marker prop whose replicated state PedPickupNearestWeapon reads later.
 * HandlePickup deletes a drop by its ownerId. PullOverSafetyTick, CreateOvalProps and
 * WheelPosition share avoidProps, speedZone, angle and lastAngle across ticks.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Runtime.Remoting.Messaging;
using System.Threading.Tasks;
using CitizenFX.Core;
using static CitizenFX.Core.Native.API;
using static TelleRen.Utilities.Client.CommonFunctions;
using Config.Reader;
using TelleRen.Utilities.Client;
using Newtonsoft.Json.Linq;




namespace CyreZo.Client
{
    public partial class ClientMain : BaseScript
    {

        private async void HandleTackled(int target)
        {
            // Vdist2 gives squared distances, which keep the same ordering as real distances, so
            // backDist and frontDist can be compared directly to tell whether the tackler is
            // behind or in front of this player.
            int targetPed = GetPlayerPed(GetPlayerFromServerId(target));
            Vector3 pos = GetOffsetFromEntityInWorldCoords(Game.PlayerPed.Handle, 0f, -1f, 0f);
            Vector3 enemyPos = GetEntityCoords(targetPed, false);
            double backDist = Vdist2(enemyPos.X, enemyPos.Y, enemyPos.Z, pos.X, pos.Y, pos.Z);
            pos = GetOffsetFromEntityInWorldCoords(Game.PlayerPed.Handle, 0f, 1f, 0f);
            double frontDist = Vdist2(enemyPos.X, enemyPos.Y, enemyPos.Z, pos.X, pos.Y, pos.Z);
            // Tackler nearer the point 1 m behind: fall after a short wait. Otherwise the player
            // is attached to the tackler and plays a 3 s intro animation before falling.
            if (backDist < frontDist)
            {
                await Delay(500);

                // Detach first so that a ragdoll left over from an earlier attach is not pinned to
                // the tackler.
                DetachEntity(Game.PlayerPed.Handle, true, false);
                SetPedToRagdoll(Game.PlayerPed.Handle, 3000, 3000, 0, false, false, false);
            }
            else
            {

                AttachEntityToEntity(Game.PlayerPed.Handle, targetPed, 11816, 0.25f, 0.5f, 0f, 0.5f, 0.5f, 180f, false, false, false, false, 2, false);
                await LoadAnim("missmic2ig_11");
                TaskPlayAnim(Game.PlayerPed.Handle, "missmic2ig_11", "mic_2_ig_11_intro_p_one", 8f, -8f, 3000, 0, 0f, false, false, false);
                await Delay(3000);
                // The 3000 ms wait matches the animation duration passed above, so detaching
                // happens as the intro ends and the 2 s ragdoll follows it.
                DetachEntity(Game.PlayerPed.Handle, true, false);
                SetPedToRagdoll(Game.PlayerPed.Handle, 2000, 2000, 0, false, false, false);

            }

        }

        private async void HandsUpToggle()
        {
            // Either active pose switches both off, so one key press cancels standing or kneeling
            // hands up. Clearing the flags also ends the polling loop of whichever toggle call
            // started the pose.
            if (isHandsUp || isHandsUpKneel)
            {
                isHandsUp = false;
                isHandsUpKneel = false;
                Game.PlayerPed.Task.ClearAll();
            }
            else
            {
                isHandsUp = true;
                if (Game.PlayerPed.Weapons.Current != null && Game.PlayerPed.Weapons.Current.Hash != WeaponHash.Unarmed)
                {
                    // DropWeapon has to finish first so the weapon is removed before the hands-up
                    // animation starts.
                    await DropWeapon();
                }
                FreezeEntityPosition(Game.PlayerPed.Handle, false);
                await LoadAnim("missminuteman_1ig_2");
                TaskPlayAnim(Game.PlayerPed.Handle, "missminuteman_1ig_2", "handsup_base", 2f, 2f, -1, 51, 0f, false, false, false);
                // The controls are disabled every 100 ms for as long as the flag stays true. When
                // a later toggle call sets it false, this loop exits and clears the ped's tasks.
                while (isHandsUp)
                {
                    DisableControlAction(1, 140, true);
                    DisableControlAction(1, 141, true);
                    DisableControlAction(1, 142, true);

                    SetPedPathCanUseLadders(Game.PlayerPed.Handle, false); // Crash nuisance fix

                    if (IsPedInAnyVehicle(Game.PlayerPed.Handle, false))
                    {
                        DisableControlAction(0, 59, true); // VehicleMoveLeftRight
                    }

                    await Delay(100);

                }
                Game.PlayerPed.Task.ClearAll();
            }
        }

        private async void HandsUpKneelToggle()
        {
            if (isHandsUpKneel || isHandsUp)
            {
                isHandsUpKneel = false;
                isHandsUp = false;
                Game.PlayerPed.Task.ClearAll();
            }
            else
            {
                isHandsUpKneel = true;
            }
            // Both dictionaries are loaded on every call, including the one that switches the pose
            // off.
            await LoadAnim("random@arrests");
            await LoadAnim("random@arrests@busted");

            if (isHandsUpKneel)
            {
                if (Game.PlayerPed.Weapons.Current != null && Game.PlayerPed.Weapons.Current.Hash != WeaponHash.Unarmed)
                {
                    await DropWeapon();
                }
                // Timed sequence: raise hands, wait 4 s, then kneel, after 0.5 s the busted enter,
                // and after 1 s the final idle. That is about 5.5 s before the looping idle_a, and
                // the pose keeps running even if the flag is cleared in the meantime.
                TaskPlayAnim(Game.PlayerPed.Handle, "random@arrests", "idle_2_hands_up", 8f, 3f, -1, 2, 0f, false, false, false);
                await Delay(4000);
                TaskPlayAnim(Game.PlayerPed.Handle, "random@arrests", "kneeling_arrest_idle", 8f, 3f, -1, 2, 0f, false, false, false);
                await Delay(500);
                TaskPlayAnim(Game.PlayerPed.Handle, "random@arrests@busted", "enter", 8f, 3f, -1, 2, 0f, false, false, false);
                await Delay(1000);
                TaskPlayAnim(Game.PlayerPed.Handle, "random@arrests@busted", "idle_a", 8f, 3f, -1, 9, 0f, false, false, false);

            }
            else
            {
                Game.PlayerPed.Task.ClearAll();

            }
            // Same control-blocking loop as HandsUpToggle. When the toggle is switching the pose
            // off, the flag is already false and this loop does not run.
            while (isHandsUpKneel)
            {
                DisableControlAction(1, 140, true);
                DisableControlAction(1, 141, true);
                DisableControlAction(1, 142, true);

                SetPedPathCanUseLadders(Game.PlayerPed.Handle, false); // Crash nuisance fix

                if (IsPedInAnyVehicle(Game.PlayerPed.Handle, false))
                {
                    DisableControlAction(0, 59, true); // VehicleMoveLeftRight
                }

                await Delay(100);

            }

        }

        private void DropWeaponStart()
        {
            // DropWeapon is called without await, so the caller returns before the drop completes.
            DropWeapon();
        }

        private async Task DropWeapon()
        {
            uint cweap = new uint();
            GetCurrentPedWeapon(Game.PlayerPed.Handle, ref cweap, true);
            // The current weapon hash is compared as a signed int because GetHashKey returns int
            // while GetCurrentPedWeapon fills a uint.
            if ((int)cweap == GetHashKey("WEAPON_UNARMED")) return;
            Vector3 droppos = GetOffsetFromEntityInWorldCoords(Game.PlayerPed.Handle, 0f, 0f, -0.5f);
            // Ammo is read before the weapon is removed, because afterwards the ped no longer
            // holds it and the count would be lost.
            int ammo = GetAmmoInPedWeapon(Game.PlayerPed.Handle, cweap);
            SetCurrentPedWeapon(Game.PlayerPed.Handle, (uint)GetHashKey("WEAPON_UNARMED"), true);
            RemoveWeaponFromPed(Game.PlayerPed.Handle, cweap);
            // The server event carries the ped network id, weapon hash, a drop point 0.5 m below
            // the player, the current game timer and the ammo count.
            TriggerServerEvent("TelleRen-LEO:DroppingWeapon", Game.PlayerPed.NetworkId, cweap, droppos, GetGameTimer(), ammo);

        }

        private async void PedPickupNearestWeapon()
        {
            Ped playerPed = Game.PlayerPed;
            // Looks for the nearest object of this model hash within 7 m. HandleDrop spawns marker
            // props of the same model, so that is what this finds. Only a prop whose state has
            // modelHash is treated as a drop.
            int handle = GetClosestObjectOfType(playerPed.Position.X, playerPed.Position.Y, playerPed.Position.Z, 7.0f, 400375711, false, false, false);
            Prop playerProp = new Prop(handle);
            if (playerProp.State.Get("modelHash") != null)
            {
                SetCurrentPedWeapon(Game.PlayerPed.Handle, (uint)WeaponHash.Unarmed, true);
                playerPed.Task.ClearAllImmediately();
                // Run to a point 0.6 m behind the marker, then turn to face it and play the pickup
                // animation. The one-second waits give each task time to finish.
                Game.PlayerPed.Task.RunTo(GetOffsetFromEntityInWorldCoords(handle, 0f, -0.6f, 0f), false);
                await Delay(1000);
                Game.PlayerPed.Task.TurnTo(new Prop(handle));
                await Delay(1000);
                await Game.PlayerPed.Task.PlayAnimation("pickup_object", "pickup_low", 8f, 8f, -1, 0, 0f);
                await Delay(1000);
                // The weapon is given with -1 ammo, and the clip is then set from the ammo value
                // stored on the marker.
                GiveWeaponToPed(Game.PlayerPed.Handle, (uint)playerProp.State.Get("modelHash"), -1, false, true);
                SetAmmoInClip(Game.PlayerPed.Handle, (uint)playerProp.State.Get("modelHash"), (int)playerProp.State.Get("ammo"));
                // Sends the marker's ownerId, the same key HandlePickup searches dropped by, then
                // deletes the weapon object named in itemId.
                TriggerServerEvent("TelleRen-LEO:RemoveDrop", (int)playerProp.State.Get("ownerId"));
                int pickItem = (int)playerProp.State.Get("itemId");
                SetEntityCoords(pickItem, 0f, 0f, -2f, false, false, false, false);
                DeleteObject(ref pickItem);

            }
        }

        private async void HandleDrop(int ownerNetId, uint cweap, Vector3 droppos, int netId, int ammo)
        {
            int ownerPed = NetToPed(ownerNetId);
            // The weapon object is attached to the owner ped at an offset and rotation and then
            // detached right away. This places it beside the owner at that angle, and after 500 ms
            // it is frozen in place.
            int weap = CreateWeaponObject(cweap, -1, droppos.X, droppos.Y, droppos.Z, true, 1f, 0);
            AttachEntityToEntity(weap, ownerPed, -1, 0.6f, 0.5f, -0.5f, 90f, 20f, 0f, false, true, true, true, 2, false);
            DetachEntity(weap, true, true);
            await Delay(500);
            FreezeEntityPosition(weap, true);
            Vector3 wepPos = GetEntityCoords(weap, false);
            // The marker sits 0.2 m below the weapon. Its state-bag entries are set with
            // replication on, so other clients can read them when picking up.
            int marker = CreateObject(400375711, wepPos.X, wepPos.Y, wepPos.Z - 0.2f, false, true, false);
            Prop prop = new Prop(marker);
            prop.State.Set("ammo", ammo, true);
            prop.State.Set("modelHash", (int)cweap, true);
            prop.State.Set("itemId", weap, true);
            prop.State.Set("ownerId", netId, true);
            // The local record keeps both handles so HandlePickup can delete the weapon object and
            // the marker together.
            DroppedWeapon drop = new DroppedWeapon();
            drop.modelHash = cweap;
            drop.itemId = weap;
            drop.ownerId = netId;
            drop.markerId = marker;
            drop.ammo = ammo;
            dropped.Add(drop);
        }
        private async void HandlePickup(int ownerId)
        {
            // Only the first drop with this ownerId is removed; if no drop matches, nothing
            // happens.
            DroppedWeapon item = dropped.Find(x => x.ownerId == ownerId);
            if (item == null) return;
            // The object is moved below the map origin before it is deleted.
            SetEntityCoords(item.itemId, 0f, 0f, -2f, false, false, false, false);
            int pickItem = item.itemId;
            int pickMark = item.markerId;
            DeleteObject(ref pickItem);
            DeleteObject(ref pickMark);
            dropped.Remove(item);
        }

        private async Task PullOverSafetyTick()
        {
            // Uses the current vehicle, or the last vehicle once the player has left it, so the
            // zone survives the officer stepping out.
            if ((Game.PlayerPed.CurrentVehicle != null) || (Game.PlayerPed.LastVehicle != null))
            {
                Vehicle vehicle = Game.PlayerPed.CurrentVehicle != null ? Game.PlayerPed.CurrentVehicle : Game.PlayerPed.LastVehicle;
                if (vehicle != null)
                {
                    if (vehicle.ClassType == VehicleClass.Emergency)
                    {
                        if (vehicle.IsSirenActive)
                        {
                            await utils.LoadModel("prop_barrier_wat_03a");
                            // Props are created once and then repositioned on every frame that
                            // follows. A speed zone of radius 25 and speed 6.0 is kept only while
                            // the vehicle stands still; speedZone holds -1 whenever no zone
                            // exists.
                            CreateOvalProps(vehicle.Handle, 50, 3.0F, 10.0F);
                            if (speedZone == -1)
                            {
                                speedZone = AddSpeedZoneForCoord(vehicle.Position.X, vehicle.Position.Y, vehicle.Position.Z, 25, 6.0f, false);
                            }

                            // Delay(0) yields once per frame, so the oval follows the vehicle each
                            // frame until the siren stops.
                            while (vehicle.IsSirenActive)
                            {
                                CreateOvalProps(vehicle.Handle, 50, 3.0F, 10.0F);
                                if (vehicle.Speed == 0.0F)
                                {
                                    if (speedZone == -1)
                                    {
                                        speedZone = AddSpeedZoneForCoord(vehicle.Position.X, vehicle.Position.Y, vehicle.Position.Z, 25, 6.0f, false);
                                    }
                                }
                                else if(vehicle.Speed > 0.0F)
                                {
                                    if (speedZone > -1)
                                    {
                                        RemoveSpeedZone(speedZone);
                                        speedZone = -1;
                                    }
                                }
                                await Delay(0);
                            }
                        }
                        // Reached after the siren loop ends, and also on every tick for an
                        // emergency vehicle whose siren is off. Each prop is deleted, the list is
                        // emptied and speedZone goes back to -1.
                        foreach (int prop in avoidProps)
                        {
                            int pullProps = prop;
                            DeleteObject(ref pullProps);
                        }
                        avoidProps.Clear();
                        RemoveSpeedZone(speedZone);
                        speedZone = -1;
                    }
                }
            }
        }

        /// <summary>
        /// Places numProps invisible, non-colliding barrier props on an ellipse around the vehicle,
        /// 2.2 m below it. With 50 props the angle step is 2π/50 ≈ 0.126 rad. At i = 0 the prop
        /// sits 3 m to the side (radiusX); near i = 12 it sits about 10 m ahead (radiusY). The
        /// first call creates the props and later calls move them, so avoidProps must already hold
        /// at least numProps handles, meaning the same count as the first call.
        /// </summary>
        public void CreateOvalProps(int veh, int numProps, float radiusX, float radiusY)
        {
            if (avoidProps.Count == 0)
            {
                double increment = (Math.PI * 2.0f) / numProps;
                for (int i = 0; i < numProps; i++)
                {
                    double angle = i * increment;
                    float x = (float)Math.Cos(angle) * radiusX;
                    float z = (float)Math.Sin(angle) * radiusY;
                    Vector3 newCoords = GetOffsetFromEntityInWorldCoords(veh, x, z, 0);
                    int handle = CreateObject(GetHashKey("prop_barrier_wat_03a"), newCoords.X, newCoords.Y, newCoords.Z + -2.2f, false, true, false);
                    SetEntityAsMissionEntity(handle, true, true);
                    SetEntityCollision(handle, false, false);
                    SetEntityCanBeDamaged(handle, false);
                    SetEntityHealth(handle, 200);
                    SetEntityAlpha(handle, 0, 0);
                    avoidProps.Add(handle);
                }
            }
            else
            {
                double increment = (Math.PI * 2.0f) / numProps;
                for (int i = 0; i < numProps; i++)
                {
                    double angle = i * increment;
                    float x = (float)Math.Cos(angle) * radiusX;
                    float z = (float)Math.Sin(angle) * radiusY;
                    Vector3 newCoords = GetOffsetFromEntityInWorldCoords(veh, x, z, 0);
                    SetEntityCoords(avoidProps[i], newCoords.X, newCoords.Y, newCoords.Z + -2.2f, false, false, false, false);
                    SetEntityCollision(avoidProps[i], false, false);
                    SetEntityCanBeDamaged(avoidProps[i], false);
                    SetEntityHealth(avoidProps[i], 200);
                    SetEntityAlpha(avoidProps[i], 0, 0);
                }
            }
        }
        /// <summary>
        /// While the vehicle is stationary, this re-applies a steering angle every tick so the
        /// wheels stay turned. Any exception is swallowed.
        /// </summary>
        private async Task WheelPosition()
        {
            try
            {
                if ((Game.PlayerPed.CurrentVehicle != null) || (Game.PlayerPed.LastVehicle != null))
                {
                    string seat = Game.PlayerPed.CurrentVehicle != null ? "c" : "l";
                    Vehicle vehicle = Game.PlayerPed.CurrentVehicle != null ? Game.PlayerPed.CurrentVehicle : Game.PlayerPed.LastVehicle;
                    if (vehicle != null)
                    {
                        if (vehicle.Speed == 0.0F)
                        {
                            if (seat == "l")
                            {
                                angle = lastAngle;
                            }
                            else
                            {
                                // Steering beyond ±20 is pushed to full ±40; for example 25
                                // becomes 40, while 15 stays 15.
                                if (vehicle.SteeringAngle > 20.0)
                                {
                                    angle = 40.0F;
                                }
                                else if (vehicle.SteeringAngle < -20.0)
                                {
                                    angle = -40.0F;
                                }
                                else
                                {
                                    angle = vehicle.SteeringAngle;
                                }
                            }
                            vehicle.SteeringAngle = angle;
                            // lastAngle only records non-zero angles, so a straight wheel does not
                            // erase the angle to restore after leaving the car.
                            if (angle != 0.0F)
                                lastAngle = angle;
                        }
                    }
                    else
                    {
                        lastAngle = 0.0F;
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        private async Task KeyWatcher()
        {
            //TackleRagdoll
            //https://forum.cfx.re/t/control-action-identifiers-for-native-disablecontrolaction/799080
            if (IsUsingKeyboard(0) && IsControlPressed(0, config.GetIntValue("settings", "tackleActivatorKey", 19)) && IsControlJustPressed(0, config.GetIntValue("settings", "tackleKey", 38)) && tackling == false)
            {
                if (tackling == false) StartTackle();
                await Delay(500);
            }
            // HandsUp
            if (IsUsingKeyboard(0) && IsControlJustPressed(0, config.GetIntValue("settings", "handsUpKey", 303)) && IsControlPressed(0, config.GetIntValue("settings", "kneelActivatorKey", 19)))
            {
                HandsUpKneelToggle();
                await Delay(500);
            }
            else if (IsUsingKeyboard(0) && IsControlJustPressed(0, config.GetIntValue("settings", "handsUpKey", 303)) && !IsControlPressed(0, config.GetIntValue("settings", "kneelActivatorKey", 19)))
            {
                HandsUpToggle();
                await Delay(500);
            }
        }

        /// <summary>
        /// The ped is frozen and unfrozen around TaskPlayAnim within the same call, with no wait in
        /// between.
        /// </summary>
        private async void StartAnim(string dict, string anim, int flags)
        {

            await LoadAnim(dict);
            FreezeEntityPosition(Game.PlayerPed.Handle, true);
            TaskPlayAnim(Game.PlayerPed.Handle, dict, anim, 8f, 2f, -1, flags, 0f, false, false, false);
            FreezeEntityPosition(Game.PlayerPed.Handle, false);

        }
        private void StopAnim()
        {
            Game.PlayerPed.Task.ClearAll();
        }
        private Tuple<Player, double> GetClosestPlayer()
        {
            // Returns (null, -1) when no other active player is found. Distances are floored and
            // must be under 10000; for example 3.7 m and 5.2 m become 3 and 5, and the 3 m player
            // wins. On a tie the first player found is kept.
            Tuple<Player, double> closest = new Tuple<Player, double>(null, -1);
            double closestDistance = 10000;
            Player closestPlayer = null;
            foreach (Player player in Players)
            {
                Ped ped = player.Character;

                if (!NetworkIsPlayerActive(player.Handle) ||
                    ped.Handle == Game.PlayerPed.Handle)
                    continue;
                double distance = Math.Floor(GetDistanceBetweenEntities(Game.PlayerPed, ped));

                if (distance < closestDistance && ped.IsVisible && ped != Game.PlayerPed)
                {
                    closestDistance = distance;
                    closestPlayer = player;
                }
            }
            if (closestPlayer != null)
            {
                closest = new Tuple<Player, double>(closestPlayer, closestDistance);
            }
            return closest;
        }

        private async Task LoadModel(int model)
        {
            RequestModel((uint)model);
            // The model is requested once and polled each frame for up to 3000 ms. A timeout only
            // logs and breaks, so callers carry on either way. The closing 100 ms wait also
            // applies after a timeout.
            int tries = (GetGameTimer() + 3000);
            while (!HasModelLoaded((uint)model))
            {
                if (GetGameTimer() > tries)
                {
                    Debug.WriteLine("Model load timed out");
                    break;
                }
                await Delay(0);
            }
            await Delay(100);
        }
        private async Task LoadAnim(string anim)
        {
            int tries = (GetGameTimer() + 3000);
            // Unlike LoadModel, the dictionary is requested again on every frame until it loads or
            // 3000 ms pass.
            while (!HasAnimDictLoaded(anim))
            {
                RequestAnimDict(anim);
                if (GetGameTimer() > tries)
                {
                    Debug.WriteLine("Anim Dict load timed out");
                    break;
                }
                await Delay(0);
            }
            await Delay(100);
        }

        /// <summary>
        /// Only the single nearest player is checked. The result is null when there is no such
        /// player or that player is not in this vehicle; otherwise it holds the ped handle and seat
        /// index.
        /// </summary>
        private CarJack GetClosestVehicleSeatOccupied(int vehicle)
        {
            CarJack ret = new CarJack();
            Tuple<Player, double> closestPlayer = GetClosestPlayer();
            Player player = closestPlayer.Item1;
            if (player == null || GetVehiclePedIsIn(player.Character.Handle, false) != vehicle) return null;
            ret.player = player.Character.Handle;
            ret.seat = (int)player.Character.SeatIndex;
            return ret;
        }
    }
}
