/*
 * Client-side gameplay script: StartScript sends a configured key to the server and calls Init
 * only if the key the server returns matches the one the start event carried. FlashLightStart
 * attaches a prop to the player ped and adds the FlashLightTick, AnimTick and PointTick handlers,
 * which keep one of three poses running. Those handlers share flashlightView, aiming, ragdolled
 * and isFlashlightReset, and StopFlashLight ends the sequence. Spotlights are replicated through a
 * JSON "spotlight" entry in each vehicle's state bag: StateBagSave writes it, SpotlightNetwork
 * draws other players' lights from it, and OnStateBagChange keeps the spotlights list in step.
 * Nearby chat messages and an idle-animation toggle are also handled here.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;
using CitizenFX.Core;
using static CitizenFX.Core.UI.Screen;
using static CitizenFX.Core.Native.API;
using TelleRen.Utilities.Client;
using Newtonsoft.Json;
using TelleRen;
using Newtonsoft.Json.Linq;
namespace CyreZo.Client
{
    public partial class ClientMain : BaseScript
    {
        Config.Reader.iniconfig config = new Config.Reader.iniconfig("TelleRen-LEO", "settings.ini");
        CommonFunctions utils = new CommonFunctions();
        bool isHandsUp = false;
        bool isHandsUpKneel = false;
        bool usingMegaphone = false;
        string gresult = "";
        bool resetflag = false;
        bool grabbed = false;
        bool walking = false;
        bool running = false;
        bool walkinganim = false;
        bool runninganim = false;
        int targetId = -1;
        bool cuffing = false;
        bool resisting = false;
        bool cuffed = false;
        bool tackling = false;
        bool inVehicle = false;
        int megaphoneObject = -1;
        private int filter;
        Player playerGrabbed = null;
        List<DroppedWeapon> dropped = new List<DroppedWeapon>();
        float SoundRadius = 0.0f;
        Vector3 SoundPos = Vector3.Zero;
        int soundTimer = 0;
        string currentAnim = "";
        bool copIdleAnims = false;
        /// <summary>
        /// Holds -1 while no flashlight pose is active, otherwise 0, 1 or 2, which is one less than
        /// the view number passed to FlashLightStart.
        /// </summary>
        int flashlightView = -1;
        int flashlightProp = -1;
        /// <summary>
        /// Set by StopFlashLight before its exit delay so that AnimTick stops re-applying poses
        /// while the exit animation plays.
        /// </summary>
        bool isFlashlightReset = false;
        bool pointing = false;
        bool ragdolled = false;
        /// <summary>
        /// True while the prop is attached at the aiming offset in AnimTick, so each offset is
        /// applied once per change rather than every frame.
        /// </summary>
        bool aiming = false;
        string localbac = "";
        bool mySpotlight = false;
        Vector3 mySpotlightRotation = new Vector3(0, 0, 0);
        bool lockRot = false;
        bool spotlightOn = false;
        float ud = 0.0f;
        float lr = 0.0f;
        int spotobj = -1;
        Vector3 rot = Vector3.Zero;
        Vector3 pos = Vector3.Zero;
        Vector3 spotlightOffset = Vector3.Zero;
        int gVeh = -1;
        float idleTimer = 0.0f;
        int cycleTime = 10000;

        public List<CopAnim> CopAnims = new List<CopAnim>();
        List<int> avoidProps = new List<int>();
        int speedZone = -1;
        float angle = 0.0f;
        float voiceDistance = -1f;
        /// <summary>
        /// Stays empty until DesyncReturn stores the server's reply; StartScript polls it for that
        /// change.
        /// </summary>
        string DesyncKey = "";
        bool isStarted = false;
        bool desynced = false;
        CopAnim currentCopAnim = null;
        bool displaying = false;
        string displayText = "";
        TextColor textColor = new TextColor(255, 255, 255, 255);
        public ClientMain()
        {
            // The constructor only registers handlers and the OnPlayerSpawned tick; the rest of
            // the setup waits for StartScript.
            EventHandlers["TelleRen-LEO:StartScript"] += new Action<string>(StartScript);
            EventHandlers["TelleRen-LEO:DesyncReturn"] += new Action<string>(DesyncReturn);
            EventHandlers["TelleRen-LEO:Desync"] += new Action(Desync);
            Tick += OnPlayerSpawned;
        }

        private void DesyncReturn(string s)
        {
            DesyncKey = s;
        }
        /// <summary>
        /// isStarted is set on both the match and the mismatch path, so any later start event is
        /// ignored once a check has finished. Init runs only when prophandle equals the key the
        /// server returned. If no DesyncReturn arrives, the loop keeps waiting one millisecond at a
        /// time.
        /// </summary>
        async void StartScript(string prophandle)
        {
            if (!isStarted)
            {
                // Cleared first because the wait loop below treats an empty value as no reply yet.
                DesyncKey = ""; //clear it before it can be used
                TriggerServerEvent("TelleRen-LEO:DesyncProtector", config.GetStringValue("settings", "DesyncKey", "111111111111"));
                while (DesyncKey == "")
                {
                    await Delay(1);
                }
                if (prophandle != DesyncKey)
                {
                    isStarted = true;
                    Debug.WriteLine("Not started");

                    return;
                }
                Init();
                isStarted = true;
                Debug.WriteLine("Started");


            }
        }
        float lastAngle = 0.0f;
        private void Desync()
        {
            desynced = true;
        }

        void SendMessage(Vector3 pos, string message)
        {
            // The distance check is three-dimensional (last argument true), so the message shows
            // only if pos is under 25 units from the local ped.
            if (GetDistanceBetweenCoords(pos.X, pos.Y, pos.Z, Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y, Game.PlayerPed.Position.Z, true) < 25)
            {

                TriggerEvent("chat:addMessage", new
                {
                    color = new[] { 255, 0, 0 },
                    multiline = true,
                    args = new[] { "LEO", message }
                });
            }


        }
        void SendMessage2(int sourceId, string message)
        {
            // The ped is found from the sender's server id. A distance of exactly 0, as when that
            // ped is the local player's own, is excluded by the dist > 0 check.
            Vector3 cord = GetEntityCoords(GetPlayerPed(GetPlayerFromServerId(sourceId)), false);
            var dist = GetDistanceBetweenCoords(cord.X, cord.Y, cord.Z, Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y, Game.PlayerPed.Position.Z, true);
            if (dist < 25 && dist > 0)
            {

                TriggerEvent("chat:addMessage", new
                {
                    color = new[] { 255, 0, 0 },
                    multiline = true,
                    args = new[] { "LEO", message }
                });
            }


        }

        /// <summary>
        /// view is 1, 2 or 3 and is stored as view - 1. The prop and the three tick handlers are
        /// added only when no prop exists yet, so changing poses does not stack handlers. Case 3
        /// starts the pointing move network that PointTick then feeds each frame.
        /// </summary>
        async void FlashLightStart(int view)
        {
            flashlightView = view - 1;
            if (!DoesEntityExist(flashlightProp))
            {
                await LoadModel(GetHashKey("prop_bd_flashlight_01"));
                flashlightProp = CreateObject(GetHashKey("prop_bd_flashlight_01"), Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y, Game.PlayerPed.Position.Z, true, true, true);
                AttachEntityToEntity(flashlightProp, PlayerPedId(), GetPedBoneIndex(PlayerPedId(), 18905), 0.24208291f, 0.018281767f, 0.05752498f, -14.181157f, -2.1490257f, 91.52197f, true, true, false, true, 1, true);
                isFlashlightReset = false;
                Tick += FlashLightTick;
                Tick += AnimTick;
                Tick += PointTick;
            }
            switch (view)
            {
                case 1:
                    TaskPlayAnim(PlayerPedId(), "ambincarmalepatroltorchbase", "base", 2.0f, 2.5f, -1, 49, 0, false, false, false);
                    break;
                case 2:
                    // The pose for view 2 is skipped while the pause menu is open; AnimTick
                    // retries it on a later frame because the animation will not be playing.
                    if (IsPauseMenuActive() == false)
                    {
                        TaskPlayAnim(PlayerPedId(), "amb@world_human_security_shine_torch@male@base", "base", 2.0f, 2.5f, -1, 49, 0, false, false, false);
                    }


                    break;
                case 3:
                    await LoadAnim("anim@mp_point");
                    TaskMoveNetworkByName(PlayerPedId(), "task_mp_pointing", 0.5f, false, "anim@mp_point", 24);
                    break;
            }
        }
        async Task FlashLightTick()
        {
            if (IsControlJustPressed(0, config.GetIntValue("settings", "flashlightSwapKey", 79)))
            {
                // Cycles 0 → 1 → 2 → 0. For example, from 2 it wraps to 0 and FlashLightStart(1)
                // restores the first pose.
                flashlightView++;
                if (flashlightView > 2)
                    flashlightView = 0;
                FlashLightStart(flashlightView + 1);
            }
            if (IsControlJustPressed(0, 73))
            {
                StopFlashLight();

            }
        }
        async Task AnimTick()
        {
            if (!isFlashlightReset)
            {
                // Only in the pointing pose (view 2) does the prop move to the aiming offset while
                // the ped aims, and it moves back to the normal offset once aiming ends.
                if (flashlightView == 2 && (Game.PlayerPed.IsAiming) && !aiming)
                {
                    AttachEntityToEntity(flashlightProp, PlayerPedId(), GetPedBoneIndex(PlayerPedId(), 18905), 0.14111157f, -0.053707782f, 0.0068263263f, -0.31399056f, 6.0295277f, 35.11419f, true, true, false, true, 1, true);
                    aiming = true;
                }
                else if (flashlightView == 2 && !Game.PlayerPed.IsAiming && aiming)
                {
                    AttachEntityToEntity(flashlightProp, PlayerPedId(), GetPedBoneIndex(PlayerPedId(), 18905), 0.24208291f, 0.018281767f, 0.05752498f, -14.181157f, -2.1490257f, 91.52197f, true, true, false, true, 1, true);
                    aiming = false;
                }
                // Ends the flashlight when the prop is gone, when the ped is in water or a
                // vehicle, or when it is neither in the pointing pose nor unarmed. Otherwise each
                // branch below re-applies a pose whose animation has stopped.
                if (((flashlightView == 2 || Game.PlayerPed.Weapons.Current == WeaponHash.Unarmed) && !Game.PlayerPed.IsInWater && !Game.PlayerPed.IsInVehicle()) == false || DoesEntityExist(flashlightProp) == false)
                {

                    StopFlashLight();

                }
                else if (IsPedRagdoll(PlayerPedId()))
                {
                    ragdolled = true;
                }
                else if (flashlightView == 0 && !IsEntityPlayingAnim(PlayerPedId(), "ambincarmalepatroltorchbase", "base", 49))
                {
                    FlashLightStart(1);

                }
                else if (flashlightView == 1 && !IsEntityPlayingAnim(PlayerPedId(), "amb@world_human_security_shine_torch@male@base", "base", 49))
                {
                    FlashLightStart(2);
                }
                else if ((flashlightView == 2 && ragdolled) || (flashlightView == 2 && !IsPedPointing(PlayerPedId())))
                {
                    // After a ragdoll, or when pointing has dropped, waits 100 ms before
                    // restarting the pointing network, then clears ragdolled.
                    await Delay(100);
                    FlashLightStart(3);
                    ragdolled = false;
                }


            }

        }
        async void StopFlashLight()
        {
            // The flashlightView guard makes a call after a finished reset do nothing, since the
            // reset leaves flashlightView at -1.
            if (flashlightView >= 0)
            {
                isFlashlightReset = true;
                TaskPlayAnim(PlayerPedId(), "amb@world_human_security_shine_torch@male@exit", "exit", 2.0f, 2.5f, -1, 50, 0, false, false, false);
                // Waits for the exit animation before clearing tasks, unarming the ped and
                // deleting the prop.
                await Delay(1500);
                ClearPedTasks(PlayerPedId());
                SetCurrentPedWeapon(PlayerPedId(), (uint)WeaponHash.Unarmed, true);
                if (DoesEntityExist(flashlightProp))
                    DeleteObject(ref flashlightProp);

                flashlightView = -1;
                aiming = false;
                FlashLightReset();


            }


        }
        async Task PointTick()
        {
            if (IsPedPointing(PlayerPedId()))
            {


                // Pointing is cleared while the ped is in a vehicle; on foot the network gets the
                // normalized pitch and heading, the capsule-test result, a first-person flag and a
                // fixed speed of 0.25.
                if (IsPedInAnyVehicle(PlayerPedId(), false))
                {
                    ClearPedSecondaryTask(PlayerPedId());
                }
                else
                {

                    N_0xd5bb4025ae449a4e(PlayerPedId(), "Pitch", GetPointingPitch());
                    N_0xd5bb4025ae449a4e(PlayerPedId(), "Heading", GetPointingHeading());
                    N_0xb0a6cfd2c69c1088(PlayerPedId(), "isBlocked", GetPointingIsBlocked());

                    // View mode 4 sets isFirstPerson to true; every other mode sets it to false.
                    if (GetFollowPedCamViewMode() == 4)
                    {

                        N_0xb0a6cfd2c69c1088(PlayerPedId(), "isFirstPerson", true);
                    }
                    else
                    {
                        N_0xb0a6cfd2c69c1088(PlayerPedId(), "isFirstPerson", false);
                    }

                    N_0xd5bb4025ae449a4e(PlayerPedId(), "Speed", 0.25f);
                }
            }

            if (config.GetBoolValue("settings", "NoFlashLightFightStance", true))
            {
                if (IsPedUsingActionMode(PlayerPedId()))
                {
                    SetPedUsingActionMode(PlayerPedId(), false, -1, "DEFAULT_ACTION");

                    // resetflag makes the two reset flags apply only on the first frame action
                    // mode is seen. It clears once action mode is off, so the next entry applies
                    // them again.
                    if (resetflag == false)
                    {
                        SetPedResetFlag(PlayerPedId(), 200, true);
                        SetPedResetFlag(PlayerPedId(), 224, true);
                    }
                    resetflag = true;
                }
                else
                {
                    resetflag = false;
                }
            }
        }
        async Task NoFightStance()
        {

            if (IsPedUsingActionMode(PlayerPedId()))
            {
                SetPedUsingActionMode(PlayerPedId(), false, -1, "DEFAULT_ACTION");
            }
            else
            {
                return;
            }

        }
        public static bool IsPedPointing(int handle)
        {
            return N_0x921ce12c489c4c41(handle);
        }
        /// <summary>
        /// Clamps the camera pitch to [-70, 42] and maps it linearly onto [0, 1]. For example, -70
        /// gives 0, 42 gives 1, and 0 gives 70/112 = 0.625.
        /// </summary>
        public static float GetPointingPitch()
        {

            float pitch = GetGameplayCamRelativePitch();
            if (pitch < -70.0f)
            {
                pitch = -70.0f;
            }
            if (pitch > 42.0f)
            {
                pitch = 42.0f;
            }
            pitch += 70.0f;
            pitch /= 112.0f;
            return pitch;
        }

        /// <summary>
        /// Maps a heading in [-180, 180] onto [0, 1], reversed. For example, -180 gives 1, 180
        /// gives 0, and 0 gives 0.5.
        /// </summary>
        public static float GetPointingHeading()
        {
            float heading = GetGameplayCamRelativeHeading();
            if (heading < -180.0f)
            {
                heading = -180.0f;
            }
            if (heading > 180.0f)
            {
                heading = 180.0f;
            }
            heading += 180.0f;
            heading /= 360.0f;
            heading *= -1;
            heading++;
            return heading;
        }
        public static bool GetPointingIsBlocked()
        {
            bool result = false;
            // The heading is divided by 90 before clamping, so headingRatio stays near 0.5. For
            // example, heading 0 gives ratio 0.5, forward 0.5 and offset (-0.2, 0.5, 0.6).
            float camHeading = GetGameplayCamRelativeHeading() / 90f;
            float headingRatio = MathUtil.Clamp(camHeading, -180.0f, 180.0f);
            headingRatio += 180.0f;
            headingRatio /= 360f;
            float forward = 0.4f * headingRatio + 0.3f;
            Vector3 v = new Vector3(-0.2f, forward, 0.6f);
            // Only the Z angle is non-zero, so the X and Y passes below leave v unchanged (cos 1,
            // sin 0) and only the final pass rotates it.
            Vector3 angles = new Vector3(0f, 0f, camHeading);
            Vector3 v2 = Vector3.Zero;
            float cos = (float)Math.Cos(angles.X);
            float sin = (float)Math.Sin(angles.X);
            v2.X = v.X;
            v2.Y = cos * v.Y - sin * v.Z;
            v2.Z = sin * v.Y + cos * v.Z;
            v = v2;
            cos = (float)Math.Cos(angles.Y);
            sin = (float)Math.Sin(angles.Y);
            v2.X = cos * v.X + sin * v.Z;
            v2.Y = v.Y;
            v2.Z = cos * v.Z - sin * v.X;
            v = v2;
            cos = (float)Math.Cos(angles.Z);
            sin = (float)Math.Sin(angles.Z);
            v2.X = cos * v.X - sin * v.Y;
            v2.Y = sin * v.X + cos * v.Y;
            v2.Z = v.Z;
            v = v2;
            Vector3 source = GetOffsetFromEntityInWorldCoords(PlayerPedId(), v.X, v.Y, v.Z);
            // A vertical capsule of radius 0.4 spans 0.2 below to 0.2 above the offset point and
            // ignores the player ped. The hit flag read from it becomes the result.
            int shapetest = StartShapeTestCapsule(source.X, source.Y, source.Z - 0.2f, source.X, source.Y, source.Z + 0.2f, 0.4f, 95, PlayerPedId(), 7);
            Vector3 endcoords = Vector3.Zero;
            Vector3 surface = Vector3.Zero;
            int entity = 0;
            GetShapeTestResult(shapetest, ref result, ref endcoords, ref surface, ref entity);
            return result;
        }
        /// <summary>
        /// Only the vehicle's network owner writes the bag. It stores the network id, on/off state,
        /// owner server id and copies of the current rot and pos as JSON under "spotlight", with
        /// the replicate argument set to true.
        /// </summary>
        async Task StateBagSave(int vehicle, bool state)
        {
            if (vehicle != -1)
            {
                Vehicle v = new Vehicle(vehicle);
                if (v.Owner.ServerId == GetPlayerServerId(PlayerId()))
                {
                    spotlight s = new spotlight();
                    s.entity = NetworkGetNetworkIdFromEntity(vehicle);
                    s.state = state;
                    s.source = v.Owner.ServerId;
                    s.rotation = new Vector3 { X = rot.X, Y = rot.Y, Z = rot.Z };
                    s.position = new Vector3 { X = pos.X, Y = pos.Y, Z = pos.Z };
                    string json = JsonConvert.SerializeObject(s);
                    v.State.Set("spotlight", json, true);
                }
            }
        }
        async Task SpotlightNetwork()
        {
            // Scans every vehicle in the pool on each call. It skips lights whose source is the
            // local player's server id and lights that are off.
            foreach (int veh in GetGamePool("CVehicle"))
            {
                Vehicle v = new Vehicle(veh);
                if (v.State.Get("spotlight") != null)
                {
                    // The bag value is deserialized to an ExpandoObject, re-serialized, and then
                    // deserialized as spotlight.
                    var exs = JsonConvert.DeserializeObject<ExpandoObject>(v.State.Get("spotlight"));

                    spotlight s = JsonConvert.DeserializeObject<spotlight>(JsonConvert.SerializeObject(exs));
                    //update spotlight stuff here
                    if (Game.Player.ServerId != s.source && s.state)
                    {
                        SetVehicleFullbeam(v.Handle, s.state);
                        DrawSpotLightWithShadow(s.position.X, s.position.Y, s.position.Z, s.rotation.X, s.rotation.Y, s.rotation.Z, 255, 229, 173, 150.0f, 25.0f, 5.0f, 10.0f, 100.0f, s.entity);
                    }
                }
            }
        }
        private void OnStateBagChange(string bagName, string key, string value)
        {
            // A bag for an entity that no longer exists removes the list entry whose "entity:" +
            // network id equals the bag name.
            int entity = GetEntityFromStateBagName(bagName);
            if (!DoesEntityExist(entity))
            {
                var index1 = spotlights.FindIndex(spotlight => "entity:" + spotlight.entity == bagName);
                if (index1 != -1)
                {
                    spotlights.RemoveAt(index1);
                }
                return;
            }
            if (entity == 0)
            {
                return;
            }
            var state = JsonConvert.DeserializeObject<spotlight>(value);
            if (state == null)
            {
                return;
            }
            // Keeps at most one entry per entity: an "on" state replaces an existing entry with
            // the same entity or appends one, and an "off" state removes it. An unmatched "off" is
            // ignored.
            if (state.state == true)
            {
                var index = spotlights.FindIndex(spotlight => spotlight.entity == state.entity);
                if (index != -1)
                {
                    spotlights[index] = state;
                    return;
                }

                spotlights.Add(state);
            }
            else
            {
                var index = spotlights.FindIndex(spotlight => spotlight.entity == state.entity);
                if (index == -1)
                {
                    return;
                }
                spotlights.RemoveAt(index);
            }
        }
        /// <summary>
        /// Turns heading z and pitch x in degrees into a direction vector. For example, (0, 0)
        /// gives (0, 1, 0) and z = 90 gives (-1, 0, 0).
        /// </summary>
        public Vector3 RotAnglesToVec(float z, float x)
        {
            float zRadians = (float)(z * Math.PI / 180.0);
            float xRadians = (float)(x * Math.PI / 180.0);
            float xCos = Math.Abs((float)Math.Cos(xRadians));
            return new Vector3(-((float)Math.Sin(zRadians) * xCos), (float)Math.Cos(zRadians) * xCos, (float)Math.Sin(xRadians));
        }
        void CopIdleToggle()
        {
            // Each call flips the flag and adds or removes CopAnimTick to match, so calls must
            // alternate to avoid adding the handler twice.
            copIdleAnims = !copIdleAnims;
            if (copIdleAnims)
            {
                Tick += CopAnimTick;
            }
            else
            {
                Tick -= CopAnimTick;

                //stop all anims
                try
                {
                    // Stops the current idle animation only if it is still playing. Any exception
                    // here is swallowed so that currentAnim is still cleared.
                    if (currentCopAnim != null)
                    {
                        if (IsEntityPlayingAnim(PlayerPedId(), currentCopAnim.dict, currentCopAnim.anim, 51))
                        {
                            StopAnimTask(PlayerPedId(), currentCopAnim.dict, currentCopAnim.anim, 1.5f);
                        }
                    }
                }
                catch
                {

                }


                currentAnim = "";
            }
        }
    }
}
