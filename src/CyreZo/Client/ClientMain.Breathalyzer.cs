/*
 * Runs police checks from the client on the nearest player who is within 2 units and not in a
 * vehicle: a breathalyzer, a drug swab, and a rough cuff that toggles to uncuffing. Both tests
 * follow the same steps. The officer walks to a spot beside the target, turns, and is snapped into
 * a fixed pose. The server is asked to start an animation on the target while a local animation
 * plays. After a pause, tasks are cleared, the server stops the target's animation, and the result
 * is shown as a notification. Results come from the target's "leobac" state value, or from the
 * TelleRen-UnderTheInfluence DrugTest export when that resource is started.
 */
using System;
using System.Threading.Tasks;
using TelleRen.Utilities.Client;
using CitizenFX.Core;
using CitizenFX.Core.Native;
using CitizenFX.Core.UI;
using Newtonsoft.Json;

namespace CyreZo.Client
{
    public partial class ClientMain : BaseScript
    {
        private async void Breathalyzer()
        {
            // Returns at once while the local cuffed flag is set.
            if (cuffed) return;

            bool bdui = false;
            // The resource state is checked on every call, so starting or stopping that resource
            // takes effect on the next test.
            if (API.GetResourceState("TelleRen-UnderTheInfluence") == "started")
            {
                bdui = true;
            }

            Tuple<Player, double> p = GetClosestPlayer();
            // A target 1.5 units away on foot goes ahead; a target at 2.0 or more, or one in a
            // vehicle, makes the method return with no effect.
            if (p.Item1 != null && p.Item2 < 2 && !p.Item1.Character.IsInVehicle())
            {
                var player = p.Item1;
                Game.PlayerPed.Task.GoTo(API.GetOffsetFromEntityInWorldCoords(player.Character.Handle, 0.575f, 0.30f, 0f));
                // Polls every 10 ms until the reported status reaches 3, with no time limit,
                // unlike the 8000 ms cap in StartCuffRough.
                while (API.GetScriptTaskStatus(Game.PlayerPed.Handle, 0x55966344) < 3)
                {
                    await Delay(10);
                }

                Game.PlayerPed.Task.TurnTo(player.Character);
                await Delay(1000);
                // Position and heading are set directly after the walk, so the final pose does not
                // depend on where the walk stopped.
                Game.PlayerPed.Position = API.GetOffsetFromEntityInWorldCoords(player.Character.Handle, 0.575f, 0.675f, -1f);
                Game.PlayerPed.Rotation = new Vector3(Game.PlayerPed.Rotation.X, Game.PlayerPed.Rotation.Y, Game.PlayerPed.Rotation.Z + 19.0f);

                TriggerServerEvent("TelleRen-LEO:StartAnim", player.ServerId, "anim@amb@casino@hangout@ped_male@stand@01a@base", "base", 2);


                await LoadModel(API.GetHashKey("prop_inhaler_01"));


                // The prop is spawned at the ped and attached to a hand bone; it is removed only
                // after the closing delays.
                int id = API.CreateObject(API.GetHashKey("prop_inhaler_01"), Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y, Game.PlayerPed.Position.Z, true, false, false);
                API.AttachEntityToEntity(id, Game.PlayerPed.Handle, API.GetPedBoneIndex(Game.PlayerPed.Handle, 57005), 0.11f, 0.02f, -0.02f, 65.0f, 44.0f, 127.0f, true, true, false, false, 2, true);

                await LoadAnim("weapons@first_person@aim_rng@generic@projectile@shared@core");

                API.TaskPlayAnim(Game.PlayerPed.Handle, "weapons@first_person@aim_rng@generic@projectile@shared@core", "idlerng_med", 8f, 2f, -1, 18, 1f, false, false, false);

                string result = "";
                // A stored value other than "~" wins; a missing value or "~" falls back to the
                // export, or to "BAC: 0.0" when the resource is not started.
                if (player.State.Get("leobac") != null && ((string)player.State.Get("leobac")) != "~")
                {
                    result = "BAC: " + ((string)player.State.Get("leobac"));
                }
                else
                {
                    if (bdui) result = Exports["TelleRen-UnderTheInfluence"].DrugTest(player.ServerId, "Alcohol");
                    else result = "BAC: 0.0";
                }

                // The animation runs 2.5 s. The target's animation is stopped before the extra 1 s
                // wait, and the prop and notification follow that wait.
                await Delay(2500);
                Game.PlayerPed.Task.ClearAll();
                TriggerServerEvent("TelleRen-LEO:StopAnim", player.ServerId);
                await Delay(1000);
                API.DeleteObject(ref id);
                await utils.Notify(result, "info", 5000);
            }
        }

        private async void DrugSwab(string TestType)
        {
            if (cuffed) return;

            bool bdui = false;
            if (API.GetResourceState("TelleRen-UnderTheInfluence") == "started")
            {
                bdui = true;
            }

            Tuple<Player, double> p = GetClosestPlayer();
            if (p.Item1 != null && p.Item2 < 2 && !p.Item1.Character.IsInVehicle())
            {
                var player = p.Item1;
                Game.PlayerPed.Task.GoTo(API.GetOffsetFromEntityInWorldCoords(player.Character.Handle, 0.575f, 0.30f, 0f));
                while (API.GetScriptTaskStatus(Game.PlayerPed.Handle, 0x55966344) < 3)
                {
                    await Delay(10);
                }

                Game.PlayerPed.Task.TurnTo(player.Character);
                await Delay(1000);
                Game.PlayerPed.Position = API.GetOffsetFromEntityInWorldCoords(player.Character.Handle, 0.575f, 0.675f, -1f);
                Game.PlayerPed.Rotation = new Vector3(Game.PlayerPed.Rotation.X, Game.PlayerPed.Rotation.Y, Game.PlayerPed.Rotation.Z + 19.0f);

                TriggerServerEvent("TelleRen-LEO:StartAnim", player.ServerId, "anim@amb@casino@hangout@ped_male@stand@01a@base", "base", 2);

                await LoadAnim("weapons@first_person@aim_rng@generic@projectile@shared@core");

                API.TaskPlayAnim(Game.PlayerPed.Handle, "weapons@first_person@aim_rng@generic@projectile@shared@core", "idlerng_med", 8f, 2f, -1, 18, 1f, false, false, false);

                string result = "";
                // Without the resource, result stays empty and no notification is shown, though
                // the animations still play.
                if (bdui) result = Exports["TelleRen-UnderTheInfluence"].DrugTest(player.ServerId, TestType);

                await Delay(2500);
                Game.PlayerPed.Task.ClearAll();
                TriggerServerEvent("TelleRen-LEO:StopAnim", player.ServerId);
                await Delay(1000);
                if (bdui) await utils.Notify(result, "info", 5000);
            }
        }

        private async void StartCuffRough()
        {
            Tuple<Player, double> p = GetClosestPlayer();
            if (p.Item1 != null && p.Item2 < 2 && !p.Item1.Character.IsInVehicle())
            {
                var player = p.Item1;
                // A missing or false "isCuffed" value leads to cuffing; true leads to UnCuff.
                if (player.State.Get("isCuffed") == null || !(bool)player.State.Get("isCuffed"))
                {
                    // Aims for one unit behind the target and finishes facing the target's
                    // heading.
                    Vector3 pos = API.GetOffsetFromEntityInWorldCoords(player.Character.Handle, 0f, -1f, 0f);
                    API.TaskGoStraightToCoord(Game.PlayerPed.Handle, pos.X, pos.Y, pos.Z, 0.7f, -1, player.Character.Heading, 0.33f);
                    int timer = API.GetGameTimer();
                    while (API.GetScriptTaskStatus(Game.PlayerPed.Handle, 0x55966344) < 3)
                    {
                        await Delay(100);
                        // Stops waiting after 8000 ms of game time, so cuffing goes ahead even if
                        // the walk never completes.
                        if ((API.GetGameTimer() - timer) > 8000) { break; }
                    }
                    // The server event is sent first, then after 250 ms the local cuffing handler
                    // runs.
                    TriggerServerEvent("TelleRen-LEO:GetCuffedRough", player.ServerId);
                    await Delay(250);
                    this.HandleCuffing(true);
                }
                else
                {
                    UnCuff();
                }
            }
        }
    }
}
