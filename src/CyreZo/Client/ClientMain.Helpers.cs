/*
 * Client-side helpers for the partial ClientMain script. Chat command handlers parse their
 * argument lists and pass them to FlashLightStart or DrugSwab, or store a BAC value in the
 * player's replicated state. Geometry helpers find the nearest vehicle, the nearer rear door, the
 * vehicle just ahead through a capsule shape test, and the distance between two entities.
 * DisplayText and DisplayTick share the displayText, textColor and displaying fields: the first
 * hooks the second onto Tick for a set time. SoundToCoords sends a distance-scaled sound to the
 * NUI page and registers PosUpdate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CitizenFX.Core;
using Newtonsoft.Json;
using static CitizenFX.Core.Native.API;
using TelleRen;
using TelleRen.Utilities.Client;

namespace CyreZo.Client
{
    public partial class ClientMain : BaseScript
    {
        /// <summary>
        /// Static, so one list is shared by every ClientMain instance.
        /// </summary>
        public static List<spotlight> spotlights = new List<spotlight>();
        public class spotlight
        {
            public int entity { get; set; }
            public bool state { get; set; }
            public Vector3 rotation { get; set; }
            public Vector3 position { get; set; }
            public int source { get; set; }
        }
        public class CopAnim
        {
            public bool isScenario { get; set; }
            public string dict { get; set; }
            public string anim { get; set; }
        }

        /// <summary>
        /// Each channel is passed unchanged to SetTextColour by DisplayTick, so values are expected
        /// in 0–255.
        /// </summary>
        public class TextColor
        {
            public int r;
            public int g;
            public int b;
            public int a;

            public TextColor(int red, int green, int blue, int alpha)
            {
                r = red;
                g = green;
                b = blue;
                a = alpha;
            }
        }

        /// <summary>
        /// With exactly one argument it must parse as an int, so "/flashlight 2" gives view 2 while
        /// "/flashlight abc", no argument or several arguments all fall back to view 1.
        /// </summary>
        private void flashlight(int source, List<dynamic> arguments, string raw)
        {
            if (arguments != null && arguments.Count == 1)
            {
                string arg1 = arguments.First().ToString().ToLower();
                FlashLightStart(int.TryParse(arg1, out int view) ? view : 1);
            }
            else
            {
                FlashLightStart(1);
            }
        }

        /// <summary>
        /// A single argument is passed through with its case kept; no argument or more than one
        /// swabs for "All".
        /// </summary>
        private void drugswab(int source, List<dynamic> arguments, string raw)
        {
            if (arguments != null && arguments.Count == 1)
            {
                DrugSwab(arguments[0].ToString());
            }
            else
            {
                DrugSwab("All");
            }

        }

        /// <summary>
        /// Only the first argument is used, lowercased and kept in localbac; with no arguments
        /// nothing changes.
        /// </summary>
        private void setbac(int source, List<dynamic> arguments, string raw)
        {
            if (arguments != null && arguments.Count > 0)
            {
                string arg1 = arguments.First().ToString().ToLower();
                localbac = arg1;
                // Only the exact strings "0" and "0.0" count as zero; a value such as "0.00" is
                // replicated as a real level.
                if (arg1 == "0" || arg1 == "0.0")
                {
                    // The replicated key gets "~" instead of the number, and no notification is
                    // shown.
                    Game.Player.State.Set("leobac", "~", true);
                }
                else
                {
                    Game.Player.State.Set("leobac", localbac, true);
                    utils.Notify("BAC Level set to: " + localbac, "success");
                }
            }
        }
        /// <summary>
        /// Compares the player's distance to the driver-side and passenger-side rear door bones and
        /// returns seat index 1 or 2, or -1. Equal distances give -1 in both modes.
        /// </summary>
        private int GetClosestVehicleDoor(int vehicle, bool checkEmpty = true)
        {
            int playerped = PlayerPedId();
            Vector3 playerloc = GetEntityCoords(playerped, false);

            Vector3 driverdoor = GetWorldPositionOfEntityBone(vehicle, GetEntityBoneIndexByName(vehicle, "door_dside_r"));
            Vector3 passengerdoor = GetWorldPositionOfEntityBone(vehicle, GetEntityBoneIndexByName(vehicle, "door_pside_r"));

            float driverdistance = GetDistanceBetweenCoords(driverdoor.X, driverdoor.Y, driverdoor.Z, playerloc.X, playerloc.Y, playerloc.Z, true);
            float passengerdistance = GetDistanceBetweenCoords(passengerdoor.X, passengerdoor.Y, passengerdoor.Z, playerloc.X, playerloc.Y, playerloc.Z, true);

            int doortotake = -1;

            // Only the nearer door's seat is checked, so if that seat is taken the result is -1
            // even when the other rear seat is free.
            if (checkEmpty)
            {
                if (driverdistance < passengerdistance && IsVehicleSeatFree(vehicle, 1))
                {
                    doortotake = 1;
                }
                else if (passengerdistance < driverdistance && IsVehicleSeatFree(vehicle, 2))
                {
                    doortotake = 2;
                }

                if (doortotake == -1)
                {
                    utils.Notify("Seat is occupied", "error");
                }
            }
            else
            {
                if (driverdistance < passengerdistance)
                {
                    doortotake = 1;

                }
                else if (passengerdistance < driverdistance)
                {
                    doortotake = 2;    
                }

                if(doortotake == -1)
                {
                    utils.Notify("No seat found", "error");
                }
            }
            return doortotake;
        }

        /// <summary>
        /// Scans every vehicle in the CVehicle pool and returns the handle of the nearest one, or
        /// -1 if none qualifies.
        /// </summary>
        private int GetClosestVehicle(float maxDist = 10f)
        {
            // Because dist starts at maxDist and the test below is strict, a vehicle exactly
            // maxDist away is never picked. With vehicles at 4 and 7 and the default 10, the one
            // at 4 wins.
            float dist = maxDist;
            int closestVeh = -1;
            foreach (int veh in GetGamePool("CVehicle"))
            {
                Vector3 vehloc = GetEntityCoords(veh, false);
                float tdist = GetDistanceBetweenCoords(vehloc.X, vehloc.Y, vehloc.Z, Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y, Game.PlayerPed.Position.Z, true);
                if(tdist <= maxDist)
                {
                    if(tdist < dist)
                    {
                        dist = tdist;
                        closestVeh = veh;
                    }
                }
            }
            return closestVeh;
        }

        /// <summary>
        /// Sweeps a capsule of radius 1.2 from the player to 3 units ahead and ignores the player's
        /// own ped. It returns the hit entity handle, or -1 when nothing is hit.
        /// </summary>
        private int GetVehicleAheadOfPlayer()
        {
            Ped playerped = Game.Player.Character;
            Vector3 startpos = playerped.Position;
            Vector3 endpos = playerped.GetOffsetPosition(new Vector3(0.0f, 3f, 0.0f));
            
            int shapeTest = StartShapeTestCapsule(startpos.X, startpos.Y, startpos.Z, endpos.X, endpos.Y, endpos.Z, 1.2f, 10, playerped.Handle, 7);
            bool didhit = false;
            Vector3 HitPos = new Vector3();
            Vector3 SurfaceNorm = new Vector3();

            int result = -1;
            // The result is read straight after the test is started, and result holds the hit
            // entity.
            GetShapeTestResult(shapeTest, ref didhit, ref HitPos, ref SurfaceNorm, ref result);

            if (didhit)
            {
                return result;
            }
            else
            {
                return -1;
            }
        }
        private float GetDistanceBetweenEntities(Entity entity1, Entity entity2)
        {
            Vector3 e1pos = GetEntityCoords(entity1.Handle, true);
            Vector3 e2pos = GetEntityCoords(entity2.Handle, true);
            return GetDistanceBetweenCoords(e1pos.X, e1pos.Y, e1pos.Z, e2pos.X, e2pos.Y, e2pos.Z, true);
        }
        /// <summary>
        /// The colored overload is called without await, so this task finishes while the text is
        /// still on screen.
        /// </summary>
        private async Task DisplayText(string text)
        {
            DisplayText(text, new TextColor(255, 255, 255, 255));
        }

        /// <summary>
        /// Text stays on screen while displaying is true and the time has not run out. The time is
        /// 4000 ms by default, 2000 ms when null, and 9999999 ms when -1.
        /// </summary>
        private async Task DisplayText(string text, TextColor color, int? duration = 4000)
        {
            Tick += DisplayTick;

            // Clearing displaying makes an earlier call's wait loop end on its next check, so a
            // new message replaces the old one.
            if (displayText != text)
            {
                displaying = false;
                await Delay(1);
            }
            int startTimer = GetGameTimer();
            displaying = true;
            
            if (duration == null)
            {
                duration = 2000;
            }else if (duration.Value == -1)
            {
                duration = 9999999;
            }
            displayText = text;
            textColor = color;
            // Polls every 100 ms, so the text may stay up to 100 ms past its duration.
            while (GetGameTimer() - startTimer < duration && displaying)
            {
                await Delay(100);
            }
            Tick -= DisplayTick;
            displaying = false;
        }


        /// <summary>
        /// Runs each frame while hooked onto Tick and redraws the shared displayText in textColor
        /// near the top-left corner.
        /// </summary>
        private async Task DisplayTick()
        {
            SetTextFont(4);
            SetTextWrap(0.5f, 0.95f);
            SetTextScale(0.7f, 0.7f);
            SetTextJustification(2);
            SetTextColour(textColor.r, textColor.g, textColor.b, textColor.a);
            SetTextOutline();
            BeginTextCommandDisplayText("STRING");
            AddTextComponentSubstringPlayerName(displayText);
            EndTextCommandDisplayText(0.05f, 0.05f);
        }

        /// <summary>
        /// Volume falls linearly from soundVolume at the source to 0 at soundRadius. For example,
        /// volume 1.0, radius 10 and distance 4 give per 0.1 and volume 0.6. Beyond the radius the
        /// value goes negative.
        /// </summary>
        private void SoundToCoords(float positionX, float positionY, float positionZ, float soundRadius, string soundFile, float soundVolume)
        {
            Vector3 PP = Game.Player.Character.Position;
            float dist = Vdist(PP.X, PP.Y, PP.Z, positionX, positionY, positionZ);
            float per = soundVolume / soundRadius;
            float volume = soundVolume - (dist * per);
            // Sounds are still sent up to 1000 units outside the radius. Otherwise the stored
            // position and radius are reset to zero.
            if(dist <= soundRadius + 1000f)
            {
                NuiMessage message = new NuiMessage("sendSound", volume, soundFile, soundVolume, soundRadius, dist);
                SendNuiMessage(JsonConvert.SerializeObject(message));
                SoundPos = new Vector3(positionX, positionY, positionZ);
                SoundRadius = soundRadius;
                // Sets a two-minute window, 120000 ms past the current game timer, for PosUpdate,
                // which is hooked onto Tick on each call.
                soundTimer = GetGameTimer() + 120000;
                Tick += PosUpdate;
            }
            else
            {
                SoundPos = Vector3.Zero;
                SoundRadius = 0;
            }
        }
    }
}
