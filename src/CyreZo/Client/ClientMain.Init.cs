/*
 * Sets up the client side of the police interaction features and runs a vehicle spotlight and a
 * flashlight cleanup. Init subscribes event handlers, adds an export, registers chat commands with
 * suggestions, adds tick loops and sets the player's replicated state flags. Spotlight checks the
 * player's seat and vehicle class, works out a fixed vehicle-relative light position beside the
 * windscreen bone, then adds SpotlightTick. That tick draws the light each frame, aims it along
 * the gameplay camera unless locked, and reports on/off through StateBagSave. The spotlightOn,
 * gVeh, spotlightOffset, rot and lockRot fields carry state between these calls.
 */
using CitizenFX.Core;
using System.Threading.Tasks;
using static CitizenFX.Core.Native.API;
using System;
using System.Collections.Generic;

namespace CyreZo.Client
{
    public partial class ClientMain: BaseScript
    {
        /// <summary>
        /// Handles two seats: the driver seat (index -1) of a non-helicopter, non-plane vehicle
        /// gets an offset of -1 on X, and seat 0 gets +1 on X with no class exclusion. When
        /// spotlightEmergencyVehiclesOnly is false (its default), any vehicle class qualifies;
        /// otherwise only Emergency.
        /// </summary>
        public async void Spotlight()
        {
            // Blocks a second SpotlightTick subscription; spotlightOn is set before the model
            // await, so a repeat call during loading also returns here.
            if (spotlightOn) return;
            if ((IsPedInAnyVehicle(Game.PlayerPed.Handle, true)
                && GetPedInVehicleSeat(Game.PlayerPed.CurrentVehicle.Handle, -1) == Game.PlayerPed.Handle
                && Game.PlayerPed.CurrentVehicle.ClassType != VehicleClass.Helicopters
                && Game.PlayerPed.CurrentVehicle.ClassType != VehicleClass.Planes)
                && (Game.PlayerPed.CurrentVehicle.ClassType == VehicleClass.Emergency || !config.GetBoolValue("settings", "spotlightEmergencyVehiclesOnly", false)))
            {
                spotlightOn = true;
                int vehicle = Game.PlayerPed.CurrentVehicle.Handle;
                int bone = GetEntityBoneIndexByName(vehicle, "windscreen");
                Vector3 bonePosition = GetWorldPositionOfEntityBone(vehicle, bone);

                // The model must be loaded before CreateObject can spawn it.
                await LoadModel(GetHashKey("prompt_sandy_train_ticketprop"));

                spotobj = CreateObject(GetHashKey("prompt_sandy_train_ticketprop"), bonePosition.X, bonePosition.Y, bonePosition.Z, true, true, false);
                // Alpha 0 keeps the temporary prop invisible during its brief existence.
                SetEntityAlpha(spotobj, 0, 1);
                // Attaching at (-1, 0.2, 0) from the windscreen bone lets the engine place a point
                // relative to that bone in the vehicle's frame.
                AttachEntityToEntity(spotobj, vehicle, GetEntityBoneIndexByName(vehicle, "windscreen"), -1f, 0.2f, 0f, 0f, 0f, 0f, false, false, false, false, 2, true);
                // The prop's world position is read and the prop deleted right away, so the result
                // is kept as a vehicle-relative offset and SpotlightTick can rebuild the world
                // position as the vehicle moves.
                Vector3 objectPosition = GetEntityCoords(spotobj, false);
                DeleteEntity(ref spotobj);
                spotlightOffset = GetOffsetFromEntityGivenWorldCoords(vehicle, objectPosition.X, objectPosition.Y, objectPosition.Z);
                Tick += SpotlightTick;
            }
            else if ((IsPedInAnyVehicle(Game.PlayerPed.Handle, true)
                && GetPedInVehicleSeat(Game.PlayerPed.CurrentVehicle.Handle, 0) == Game.PlayerPed.Handle)
                && (Game.PlayerPed.CurrentVehicle.ClassType == VehicleClass.Emergency || !config.GetBoolValue("settings", "spotlightEmergencyVehiclesOnly", false)))
            {
                spotlightOn = true;
                int vehicle = Game.PlayerPed.CurrentVehicle.Handle;
                int bone = GetEntityBoneIndexByName(vehicle, "windscreen");
                Vector3 bonePosition = GetWorldPositionOfEntityBone(vehicle, bone);

                await LoadModel(GetHashKey("prompt_sandy_train_ticketprop"));

                spotobj = CreateObject(GetHashKey("prompt_sandy_train_ticketprop"), bonePosition.X, bonePosition.Y, bonePosition.Z, true, true, false);
                SetEntityAlpha(spotobj, 0, 1);
                // Same steps as the driver branch but mirrored to X = +1 on the windscreen bone.
                AttachEntityToEntity(spotobj, vehicle, GetEntityBoneIndexByName(vehicle, "windscreen"), 1f, 0.2f, 0f, 0f, 0f, 0f, false, false, false, false, 2, true);
                Vector3 objectPosition = GetEntityCoords(spotobj, false);
                DeleteEntity(ref spotobj);
                spotlightOffset = GetOffsetFromEntityGivenWorldCoords(vehicle, objectPosition.X, objectPosition.Y, objectPosition.Z);
                Tick += SpotlightTick;
            }
        }

        /// <summary>
        /// Runs every frame while the spotlight is on and removes itself from Tick when switched
        /// off or when this client no longer controls it.
        /// </summary>
        public async Task SpotlightTick()
        {
            // Picks the current vehicle, then the last vehicle, then the one being entered, or -1
            // if none applies.
            int vehicle = Game.PlayerPed.CurrentVehicle != null
                ? Game.PlayerPed.CurrentVehicle.Handle
                : Game.PlayerPed.LastVehicle != null
                    ? Game.PlayerPed.LastVehicle.Handle
                    : Game.PlayerPed.IsGettingIntoAVehicle
                        ? GetVehiclePedIsTryingToEnter(Game.PlayerPed.Handle)
                        : -1;

            // gVeh keeps the last positive handle so the light can stay on the vehicle for a frame
            // where the lookup gives nothing.
            if (vehicle > 0)
            {
                gVeh = vehicle;
            }

            if (!DoesEntityExist(vehicle) && DoesEntityExist(gVeh))
            {
                vehicle = gVeh;
            }

            int owner = -1;
            GetVehicleOwner(vehicle, ref owner);

            // Aim follows the camera only while seated and not locked; otherwise rot keeps its
            // last value.
            if (!lockRot && Game.PlayerPed.CurrentVehicle != null)
            {
                Vector3 camRot = GetGameplayCamRot(2);
                // Passes the camera's Z then X rotation to RotAnglesToVec; the result is used as
                // the spotlight's direction.
                rot = RotAnglesToVec(camRot.Z, camRot.X);
            }

            // Only the vehicle's network owner or the seat 0 occupant keeps the light on; anyone
            // else takes the else branch and switches it off.
            if (Game.Player.Handle == NetworkGetEntityOwner(vehicle) || GetPedInVehicleSeat(vehicle, 0) == Game.PlayerPed.Handle)
            {
                pos = GetOffsetFromEntityInWorldCoords(vehicle, spotlightOffset.X, spotlightOffset.Y, spotlightOffset.Z);
                SetVehicleFullbeam(vehicle, true);
                // Draws from pos along rot in colour (255, 229, 173), with distance 150,
                // brightness 25, roundness 5, radius 10, falloff 100 and shadow id 0.
                DrawSpotLightWithShadow(pos.X, pos.Y, pos.Z, rot.X, rot.Y, rot.Z, 255, 229, 173, 150f, 25f, 5f, 10f, 100f, 0);

                // Control 73 or a dead vehicle turns the light off, but only while the player is
                // in a vehicle; otherwise the light keeps drawing.
                if (IsControlJustPressed(0, 73) || IsEntityDead(vehicle))
                {
                    if (Game.PlayerPed.CurrentVehicle != null)
                    {
                        // The off state is saved before the tick unsubscribes, so the last value
                        // other clients see is false.
                        await StateBagSave(vehicle, false);
                        spotlightOn = false;
                        SetVehicleFullbeam(vehicle, false);
                        gVeh = -1;
                        Tick -= SpotlightTick;
                        return;
                    }
                }

                // Control 48 toggles lockRot, freezing or releasing the aim.
                if (IsControlJustPressed(0, 48) && Game.PlayerPed.CurrentVehicle != null)
                {
                    lockRot = !lockRot;
                }

                // Saves true on every lit frame, not just once.
                await StateBagSave(vehicle, true);
            }
            else
            {
                await StateBagSave(vehicle, false);
                spotlightOn = false;
                SetVehicleFullbeam(vehicle, false);
                Tick -= SpotlightTick;
                gVeh = -1;
            }
        }

        /// <summary>
        /// Must run once at startup; isStarted is set only after every handler, command and tick is
        /// registered.
        /// </summary>
        public async void Init()
        {
            // Each event name maps to a handler with matching parameter types; a mismatch in
            // argument count or type would break the call.
            EventHandlers["TelleRen-LEO:HandleArrested"] += new Action<int, bool>(HandleCuffed);
            EventHandlers["TelleRen-LEO:Resisted_c"] += new Action(Resisted);
            EventHandlers["TelleRen-LEO:UnCuffed"] += new Action<int>(UnCuffed);
            EventHandlers["TelleRen-LEO:HandleTackled"] += new Action<int>(HandleTackled);
            EventHandlers["TelleRen-LEO:DropWeapon_cl"] += new Action(DropWeaponStart);
            EventHandlers["TelleRen-LEO:HandleResisted"] += new Action(HandleResisted);
            EventHandlers["TelleRen-LEO:HandleGrabbed"] += new Action<int>(HandleGrabbed);
            EventHandlers["TelleRen-LEO:HandleUngrab"] += new Action<int>(HandleUngrab);
            EventHandlers["TelleRen-LEO:HandleDrop"] += new Action<int, uint, Vector3, int, int>(HandleDrop);
            EventHandlers["TelleRen-LEO:HandlePickup"] += new Action<int>(HandlePickup);
            EventHandlers["TelleRen-LEO:SetGrabWalk_cl"] += new Action<bool, bool>(SetGrabWalk);
            EventHandlers["TelleRen-LEO:StartAnim_cl"] += new Action<string, string, int>(StartAnim);
            EventHandlers["TelleRen-LEO:StopAnim_cl"] += new Action(StopAnim);
            EventHandlers["TelleRen-LEO:EnterVehicle_cl"] += new Action<int, int>(EnterVehicle);
            EventHandlers["TelleRen-LEO:ExitVehicle_cl"] += new Action(ExitVehicle);
            EventHandlers["TelleRen-LEO:PulledFromVehicle_cl"] += new Action(PulledFromVehicle);
            EventHandlers["TelleRen-LEO:SendMessage"] += new Action<Vector3, string>(SendMessage);
            EventHandlers["TelleRen-LEO:SendMessage2"] += new Action<int, string>(SendMessage2);
            EventHandlers["TelleRen-LEO:SoundToCoords"] += new Action<float, float, float, float, string, float>(SoundToCoords);
            // Toggles using voiceDistance < 0 as the off marker: the first call saves the current
            // talker proximity and sets input distance to 50, the next call restores the saved
            // value and sets voiceDistance back to -1.
            Exports.Add("UseMegaphone", new Action(() =>
            {
                if (voiceDistance < 0)
                {
                    voiceDistance = MumbleGetTalkerProximity();
                    MumbleSetAudioInputDistance(50f);
                }
                else
                {
                    MumbleSetAudioInputDistance(voiceDistance);
                    voiceDistance = -1f;
                }
            }));

            // The false argument leaves each command unrestricted; each suggestion text is only
            // for the chat box.
            RegisterCommand("cuffh", new Action(StartCuffRough), false);
            TriggerEvent("chat:addSuggestion", "/cuffh", "Handcuff the player roughly.");
            RegisterCommand("cuff", new Action(StartCuff), false);
            TriggerEvent("chat:addSuggestion", "/cuff", "Handcuff the player.");
            RegisterCommand("uncuff", new Action(UnCuff), false);
            TriggerEvent("chat:addSuggestion", "/uncuff", "Remove Handcuffs from the player.");
            RegisterCommand("tackle", new Action(StartTackle), false);
            TriggerEvent("chat:addSuggestion", "/tackle", "Tackle the player.");
            RegisterCommand("hu", new Action(HandsUpToggle), false);
            TriggerEvent("chat:addSuggestion", "/hu", "Hands Up (toggle).");
            RegisterCommand("huk", new Action(HandsUpKneelToggle), false);
            TriggerEvent("chat:addSuggestion", "/huk", "Hands up and kneel (toggle).");
            RegisterCommand("drop", new Action(DropWeaponStart), false);
            TriggerEvent("chat:addSuggestion", "/drop", "Drop current weapon.");
            RegisterCommand("pickup", new Action(PedPickupNearestWeapon), false);
            TriggerEvent("chat:addSuggestion", "/pickup", "Pickup cloest dropped weapon.");
            RegisterCommand("grab", new Action(GrabPed), false);
            TriggerEvent("chat:addSuggestion", "/grab", "Grab/Ungrab and guide cuffed player (toggle).");
            RegisterCommand("frisk", new Action(Frisking), false);
            TriggerEvent("chat:addSuggestion", "/frisk", "Frisk player.");
            RegisterCommand("seat", new Action(PutInCar), false);
            TriggerEvent("chat:addSuggestion", "/seat", "Put player into vehicle.");
            RegisterCommand("unseat", new Action(PutInCar), false);
            TriggerEvent("chat:addSuggestion", "/unseat", "Take seated player from vehicle.");
            RegisterCommand("megaphone", new Action(UseMegaphone), false);
            TriggerEvent("chat:addSuggestion", "/megaphone", "Use megaphone.");
            RegisterCommand("pull", new Action(PullFromVehicle), false);
            TriggerEvent("chat:addSuggestion", "/pull", "Pull from vehicle.");
            RegisterCommand("breath", new Action(Breathalyzer), false);
            TriggerEvent("chat:addSuggestion", "/breath", "Administer a breathalyer test.");
            RegisterCommand("spotlight", new Action(Spotlight), false);
            TriggerEvent("chat:addSuggestion", "/spotlight", "Turn on a spotlight in your vehicle.");

            // The trunk command exists only if that resource is started when Init runs; starting
            // it later does not add the command.
            if (GetResourceState("TelleRen-TrafficControl") == "started")
            {
                RegisterCommand("trunkitems", new Action(TrunkItems), false);
                TriggerEvent("chat:addSuggestion", "/trunkitems", "Get stuff from your trunk.");
            }

            RegisterCommand("copidle", new Action(CopIdleToggle), false);
            TriggerEvent("chat:addSuggestion", "/copidle", "Turn on cop idle animations (Toggle).");
            RegisterCommand("searchvehicle", new Action(SearchVehicle), false);
            TriggerEvent("chat:addSuggestion", "/searchvehicle", "Search Vehicle For Drugs/Weapons.");
            RegisterCommand("bombsearchvehicle", new Action(BombSearchVehicle), false);
            TriggerEvent("chat:addSuggestion", "/bombsearchvehicle", "Search Vehicle For Bombs.");

            // Mode comes from exactly one argument: "/flashlight 3" gives 3, while "/flashlight
            // abc", no argument or two arguments give 1.
            RegisterCommand("flashlight", new Action<int, List<object>, string>((source, arguments, raw) =>
            {
                if (arguments != null && arguments.Count == 1)
                {
                    FlashLightStart(int.TryParse(arguments[0].ToString(), out int view) ? view : 1);
                }
                else
                {
                    FlashLightStart(1);
                }
            }), false);
            TriggerEvent("chat:addSuggestion", "/flashlight", "Use a flashlight", new[]
            {
                new { name = "Flashlight Position", help = "1= over shoulder; 2 = waist level; 3 = waist level pointable" }
            });

            // Exactly one argument is passed as typed; any other count tests "All".
            RegisterCommand("drugswab", new Action<int, List<object>, string>((source, arguments, raw) =>
            {
                if (arguments != null && arguments.Count == 1)
                {
                    DrugSwab(arguments[0].ToString());
                }
                else
                {
                    DrugSwab("All");
                }
            }), false);
            TriggerEvent("chat:addSuggestion", "/drugswab", "Do a swab drug test", new[]
            {
                new { name = "Test For", help = "Valid Tests: Weed, Meth, Opiates, MDMA, LSD, All" }
            });

            // Only the exact strings "0" and "0.0" store "~" and skip the notification; any other
            // first argument, such as "0.21", is stored as is and confirmed.
            RegisterCommand("setbac", new Action<int, List<object>, string>((source, arguments, raw) =>
            {
                if (arguments != null && arguments.Count > 0)
                {
                    string b = arguments[0].ToString().ToLower();
                    localbac = b;
                    if (b == "0" || b == "0.0")
                    {
                        // The true argument replicates the state bag value beyond this client.
                        Game.Player.State.Set("leobac", "~", true);
                    }
                    else
                    {
                        Game.Player.State.Set("leobac", b, true);
                        utils.Notify("BAC Level set to: " + localbac, "success");
                    }
                }
            }), false);
            TriggerEvent("chat:addSuggestion", "/setbac", "Set your Blood Alcohol level", new[]
            {
                new { name = "BAC LEVEL", help = "Valid Format: 0.0 (i.e. 0.21)" }
            });

            LoadCopAnims();
            Tick += KeyWatcher;
            // KeyWatcher, SpotlightNetwork and CuffedTick always run; the ticks below depend on
            // settings that default to true when missing.
            Tick += SpotlightNetwork;

            if (config.GetBoolValue("settings", "keepDoorOpen", true))
            {
                Tick += KeepDoorOpen;
            }
            if (config.GetBoolValue("settings", "safetyZoneOnStop", true))
            {
                Tick += PullOverSafetyTick;
            }
            if (config.GetBoolValue("settings", "wheelPositionSticksOnStop", true))
            {
                Tick += WheelPosition;
            }

            // Null as the bag name means changes to the "spotlight" key on any bag reach
            // OnStateBagChange.
            AddStateBagChangeHandler("spotlight", null, new Action<string, string, string>(OnStateBagChange));

            if (config.GetBoolValue("settings", "NoFightStance", true))
            {
                Tick += NoFightStance;
            }

            Tick += CuffedTick;
            Debug.WriteLine("LEO Interaction Started.");
            isStarted = true;
            // Resets the replicated flags so other clients start from a not-in-vehicle, uncuffed,
            // ungrabbed state.
            Game.Player.State.Set("inVehicle", false, true);
            Game.Player.State.Set("isCuffed", false, true);
            Game.Player.State.Set("isGrabbed", false, true);
        }

        /// <summary>
        /// Stops every flashlight tick and removes the flashlight prop and any matching props lying
        /// near the player.
        /// </summary>
        public async void FlashLightReset()
        {
            // The flag is set before cleanup begins.
            isFlashlightReset = true;
            Ped playerPed = Game.Player.Character;

            playerPed.Task.ClearSecondary();
            DeleteEntity(ref flashlightProp);
            Tick -= FlashLightTick;
            Tick -= PointTick;
            Tick -= AnimTick;
            int lastObject = 0;
            // Deletes matching props within 0.5 of the player one at a time; lastObject ends the
            // loop if the same handle comes back, so an object that survives deletion cannot loop
            // forever.
            while (true)
            {
                int flashlightObject = GetClosestObjectOfType(playerPed.Position.X, playerPed.Position.Y, playerPed.Position.Z, 0.5f, (uint)GetHashKey("prop_bd_flashlight_01"), false, false, false);
                if (flashlightObject > 0 && flashlightObject != lastObject && DoesEntityExist(flashlightObject))
                {
                    lastObject = flashlightObject;
                    DeleteEntity(ref flashlightObject);
                    continue;
                }
                break;
            }
        }
    }

}
