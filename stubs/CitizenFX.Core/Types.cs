// Stand-in for FiveM's CitizenFX.Core client types (not the real API): only what the resource calls,
// each member reading or writing the small world that CitizenFX.Core.Stub.Host keeps.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using CitizenFX.Core.Native;
using CitizenFX.Core.Stub;

namespace CitizenFX.Core
{
    /// <summary>
    /// Entities, players and state bags here are thin handles whose records are looked up in Host
    /// on each access, so a handle with no record makes Data throw; tick callbacks and event
    /// handlers are only collected in lists.
    /// </summary>
    public struct Vector3
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Vector3 Zero => new Vector3();
        public float DistanceTo(Vector3 o) => (float)Math.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y) + (Z - o.Z) * (Z - o.Z));
        public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
        public override string ToString() => $"({X:0.##}, {Y:0.##}, {Z:0.##})";
    }

    public static class MathUtil
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    public static class Debug
    {
        public static void WriteLine(string text) => Host.Write("script: " + text);
    }

    public delegate object CallbackDelegate(params object[] args);

    public enum VehicleClass { Compacts, Sedans, SUVs, Coupes, Muscle, SportsClassics, Sports, Super, Motorcycles, OffRoad, Industrial, Utility, Vans, Cycles, Boats, Helicopters, Planes, Service, Emergency, Military, Commercial, Trains }
    public enum VehicleSeat { None = -3, Driver = -1, Passenger = 0, LeftRear = 1, RightRear = 2 }
    public enum WeaponHash : uint { Unarmed = 0xA2719263, Pistol = 0x1B06D571 }

    public class EventHandlerEntry
    {
        internal readonly List<Delegate> Handlers = new List<Delegate>();
        public static EventHandlerEntry operator +(EventHandlerEntry entry, Delegate handler) { entry.Handlers.Add(handler); return entry; }
    }

    public class EventHandlerDictionary : Dictionary<string, EventHandlerEntry>
    {
        public new EventHandlerEntry this[string name]
        {
            get { if (!TryGetValue(name, out var entry)) base[name] = entry = new EventHandlerEntry(); return entry; }
            set => base[name] = value;
        }
    }

    public class ExportDictionary
    {
        readonly string resource;
        internal ExportDictionary(string resource) { this.resource = resource; }
        public void Add(string name, Delegate method) => Host.AddExport(resource, name, method);
        public dynamic this[string resourceName] => new ResourceExports(resourceName);

        class ResourceExports : DynamicObject
        {
            readonly string name;
            public ResourceExports(string name) { this.name = name; }
            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                if (!Host.Exports.TryGetValue(name + ":" + binder.Name, out var method))
                    throw new InvalidOperationException($"No such export {binder.Name} in resource {name}");
                result = Host.Invoke(method, args);
                return true;
            }
        }
    }

    public abstract class BaseScript
    {
        internal readonly List<Func<Task>> ticks = new List<Func<Task>>();
        internal readonly Dictionary<Func<Task>, Task> running = new Dictionary<Func<Task>, Task>();
        protected BaseScript() { Exports = new ExportDictionary(Host.Resource); }
        public EventHandlerDictionary EventHandlers { get; } = new EventHandlerDictionary();
        public ExportDictionary Exports { get; }
        public PlayerList Players { get; } = new PlayerList();
        protected event Func<Task> Tick { add => ticks.Add(value); remove => ticks.Remove(value); }
        public static Task Delay(int ms) => Host.Delay(ms);
        public static void TriggerEvent(string name, params object[] args) => Host.Dispatch(name, args, true);
        public static void TriggerServerEvent(string name, params object[] args) => Host.SendToServer(name, args);
    }

    public static class Game
    {
        public static Player Player => new Player(API.PlayerId());
        public static Ped PlayerPed => new Ped(API.PlayerPedId());
    }

    public class StateBag
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal readonly string Name;
        internal StateBag(string name) { Name = name; }
        public dynamic Get(string key) => values.TryGetValue(key, out var v) ? v : null;
        /// <summary>
        /// The replicated flag is ignored in this stub, which stores the value locally and reports
        /// it to Host either way; in CitizenFX a true flag sends the value to the server.
        /// </summary>
        public void Set(string key, object value, bool replicated)
        {
            values[key] = value;
            Host.StateChanged(Name, key, value);
        }
    }

    public class Player
    {
        readonly PlayerData data;
        public Player(int handle) { data = Host.Players.First(p => p.Index == handle); }
        public int Handle => data.Index;
        public int ServerId => data.ServerId;
        public Ped Character => new Ped(data.Ped);
        public StateBag State => data.State;
    }

    public class PlayerList : IEnumerable<Player>
    {
        public Player this[int serverId] => new Player(API.GetPlayerFromServerId(serverId));
        public IEnumerator<Player> GetEnumerator() => Host.Players.Select(p => new Player(p.Index)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct Model
    {
        public Model(int hash) { Hash = hash; }
        public int Hash { get; }
    }

    public abstract class Entity
    {
        protected Entity(int handle) { Handle = handle; }
        public int Handle { get; }
        internal EntityData Data => Host.Entity(Handle) ?? throw new InvalidOperationException("No entity " + Handle);
        public Vector3 Position { get => Data.Position; set => Data.Position = value; }
        public float Heading { get => Data.Heading; set => Data.Heading = value; }
        /// <summary>
        /// Pitch and roll always read as zero here, and setting keeps only Z, whereas CitizenFX
        /// reads and writes the entity's full rotation.
        /// </summary>
        public Vector3 Rotation { get => new Vector3(0, 0, Data.Heading); set => Data.Heading = value.Z; }
        public Model Model => new Model((int)Data.Model);
        public StateBag State => Host.Entity(Handle)?.State ?? new StateBag("entity:0");
        public int NetworkId => Data.NetId;
        public bool IsVisible => Data.Alpha > 0;
        public bool IsDead => API.IsEntityDead(Handle);
        public Player Owner => new Player(Data.Owner);
        public bool IsAttached() => Data.AttachedTo != 0;
        public void Detach() => API.DetachEntity(Handle, true, true);
        public Vector3 GetOffsetPosition(Vector3 offset) => API.GetOffsetFromEntityInWorldCoords(Handle, offset.X, offset.Y, offset.Z);
    }

    public class Prop : Entity { public Prop(int handle) : base(handle) { } }

    public class Vehicle : Entity
    {
        public Vehicle(int handle) : base(handle) { }
        public VehicleClass ClassType => Data.Class;
        public bool IsSirenActive => Data.Siren;
        public float Speed => Data.Speed;
        public float SteeringAngle { get => Data.SteeringAngle; set => Data.SteeringAngle = value; }
    }

    public class Ped : Entity
    {
        public Ped(int handle) : base(handle) { }
        public Tasks Task => new Tasks(this);
        public WeaponCollection Weapons => new WeaponCollection(this);
        public Vehicle CurrentVehicle => Data.Vehicle != 0 ? new Vehicle(Data.Vehicle) : null;
        public Vehicle LastVehicle => API.DoesEntityExist(Data.LastVehicle) ? new Vehicle(Data.LastVehicle) : null;
        public bool IsInVehicle() => Data.Vehicle != 0;
        public VehicleSeat SeatIndex => Data.Vehicle != 0 ? (VehicleSeat)Data.Seat : VehicleSeat.None;
        /// <summary>
        /// This is fixed at false in this stub, whereas CitizenFX asks the game whether the ped is
        /// entering a vehicle.
        /// </summary>
        public bool IsGettingIntoAVehicle => false;
        public bool IsWalking => Data.Gait == "walk";
        public bool IsRunning => Data.Gait == "run";
        public bool IsSprinting => Data.Gait == "sprint";
        public bool IsJumping => Data.Gait == "jump";
        public bool IsAiming => Data.Aiming;
        /// <summary>
        /// This is fixed at false, unlike CitizenFX, which asks the game whether the ped is in
        /// water.
        /// </summary>
        public bool IsInWater => false;
    }

    public class Tasks
    {
        readonly Ped ped;
        internal Tasks(Ped ped) { this.ped = ped; }
        /// <summary>
        /// The ignorePaths and timeout arguments are ignored, and the stub only records the target,
        /// where CitizenFX gives the ped a movement task.
        /// </summary>
        public void GoTo(Vector3 position, bool ignorePaths = false, int timeout = -1) => ped.Data.MoveTarget = position;
        public void RunTo(Vector3 position, bool ignorePaths = false, int timeout = -1) => ped.Data.MoveTarget = position;
        /// <summary>
        /// This sets the heading at once and ignores duration, where CitizenFX gives the ped a
        /// turning task.
        /// </summary>
        public void TurnTo(Entity target, int duration = -1)
        {
            Vector3 d = target.Position, p = ped.Position;
            ped.Heading = (float)(Math.Atan2(-(d.X - p.X), d.Y - p.Y) * 180 / Math.PI);
        }
        public void AchieveHeading(float heading, int timeout = 0) => ped.Heading = heading;
        public void ClearAll() => API.ClearPedTasks(ped.Handle);
        /// <summary>
        /// This makes the same call as ClearAll, while CitizenFX uses the immediate variant that
        /// also cuts the current animation at once.
        /// </summary>
        public void ClearAllImmediately() => API.ClearPedTasks(ped.Handle);
        public void ClearSecondary() => API.ClearPedSecondaryTask(ped.Handle);
        public void LeaveVehicle() => API.TaskLeaveVehicle(ped.Handle, ped.Data.Vehicle, 0);
        /// <summary>
        /// This does not wait for the dictionary to load before playing, unlike CitizenFX, which
        /// waits for it first.
        /// </summary>
        public async Task PlayAnimation(string dict, string name, float blendIn, float blendOut, int duration, int flags, float rate)
        {
            API.RequestAnimDict(dict);
            API.TaskPlayAnim(ped.Handle, dict, name, blendIn, blendOut, duration, flags, rate, false, false, false);
        }
    }

    public class Weapon
    {
        public Weapon(WeaponHash hash) { Hash = hash; }
        public WeaponHash Hash { get; }
        public static implicit operator WeaponHash(Weapon weapon) => weapon.Hash;
    }

    public class WeaponCollection
    {
        readonly Ped ped;
        internal WeaponCollection(Ped ped) { this.ped = ped; }
        public Weapon Current => new Weapon((WeaponHash)ped.Data.CurrentWeapon);
    }
}

namespace CitizenFX.Core.UI
{
    // Stand-in: the resource imports Screen but calls none of its members.
    public static class Screen { }
}
