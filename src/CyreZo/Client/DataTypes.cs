/*
 * Holds plain data: an empty part of ClientMain, plus three classes whose public get/set
 * properties carry values. The first has a submission's type, volume and file, with max volume,
 * radius and distance. The second has a player and seat pair. The third has a dropped weapon's
 * model hash, item, owner, marker and ammo. Only NuiMessage has a constructor.
 */
using CitizenFX.Core;
using static CitizenFX.Core.Native.API;

using Newtonsoft.Json;
using TelleRen.Utilities.Client;

namespace CyreZo.Client
{
    public partial class ClientMain : BaseScript
    {
    }

    public class NuiMessage
    {
        public string submissionType { get; set; }
        public float submissionVolume { get; set; }
        public string submissionFile { get; set; }
        public float maxVolume { get; set; }
        public float radius { get; set; }
        public float distance { get; set; }

        /// <summary>
        /// Copies each argument into the matching lowercase property without checks, so a null file
        /// or negative volume is stored as given.
        /// </summary>
        public NuiMessage(string SubmissionType, float SubmissionVolume, string SubmissionFile, float MaxVolume, float Radius, float Distance)
        {
            submissionType = SubmissionType;
            submissionVolume = SubmissionVolume;
            submissionFile = SubmissionFile;
            maxVolume = MaxVolume;
            radius = Radius;
            distance = Distance;
        }
    }

    public class CarJack
    {
        public int player { get; set; }
        public int seat { get; set; }
    }

    /// <summary>
    /// With no constructor, every numeric property starts at zero until it is set.
    /// </summary>
    public class DroppedWeapon
    {
        public uint modelHash { get; set; }
        public int itemId { get; set; }
        public int ownerId { get; set; }
        public int markerId { get; set; }
        public int ammo { get; set; }
    }
}
