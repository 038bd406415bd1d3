/*
 * Client helpers around the game natives: a colour-coded feed notification that removes itself
 * after a delay, a model request that waits at most three seconds of game time, and a 2D or 3D
 * distance between two points.
 */
using System.Threading.Tasks;
using CitizenFX.Core;
using static CitizenFX.Core.Native.API;

namespace TelleRen.Utilities.Client
{
    public class CommonFunctions
    {
        public async Task Notify(string message, string type, int duration = 4000)
        {
            // Any type other than success, error or warning, including null, gets the blue prefix.
            string color = type == "success" ? "~g~" : type == "error" ? "~r~" : type == "warning" ? "~y~" : "~b~";
            BeginTextCommandThefeedPost("STRING");
            AddTextComponentSubstringPlayerName(color + message);
            int id = EndTextCommandThefeedPostTicker(false, true);
            // The returned task completes only after duration ms, when the ticker is taken off the
            // feed, so an awaiting caller is held for that whole time.
            await BaseScript.Delay(duration);
            ThefeedRemoveItem(id);
        }

        public async Task LoadModel(string model)
        {
            uint hash = (uint)GetHashKey(model);
            RequestModel(hash);
            // The deadline is in game time, and the loop also ends when it passes, so the method
            // can return before the model has loaded.
            int tries = GetGameTimer() + 3000;
            while (!HasModelLoaded(hash) && GetGameTimer() < tries)
            {
                await BaseScript.Delay(0);
            }
        }

        public float GetDistanceBetweenPoints(Vector3 a, Vector3 b, bool useZ)
        {
            return GetDistanceBetweenCoords(a.X, a.Y, a.Z, b.X, b.Y, b.Z, useZ);
        }
    }
}
