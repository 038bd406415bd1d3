// Stand-in for FiveM and the GTA V world (not the real host): a virtual clock and frame loop, a small world in memory,
// and the host side that loads a resource and drives it (commands, events, NUI callbacks, controls), and the logs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CitizenFX.Core.Stub
{
    public class EntityData
    {
        public int Handle, NetId, Owner, AttachedTo, Vehicle, LastVehicle, Seat = -3, Health = 200, Alpha = 255, RagdollUntil;
        public string Kind, Gait = "", Scenario, MoveNetwork;
        public uint Model, CurrentWeapon = (uint)WeaponHash.Unarmed;
        public Vector3 Position;
        public Vector3? MoveTarget;
        public float Heading, Speed, SteeringAngle;
        public bool Frozen, Collision = true, Handcuffs, ActionMode, Aiming, Siren, Fullbeam, EngineOn;
        public VehicleClass Class;
        public StateBag State;
        public Dictionary<uint, int> Weapons = new Dictionary<uint, int>();
        public Dictionary<int, int> Seats = new Dictionary<int, int>();
        public HashSet<int> OpenDoors = new HashSet<int>();
        // The anims in the ped's two task slots: the primary one and the secondary (upper-body, flag 16) one.
        public readonly AnimData[] Anims = new AnimData[2];
        public bool PlayingAnim(string dict, string name) => Anims.Any(a => a != null && a.Dict == dict && a.Name == name && (a.Ends < 0 || Host.Now < a.Ends));
        public bool PlayingAnyAnim => Anims.Any(a => a != null && (a.Ends < 0 || Host.Now < a.Ends));
    }

    public class AnimData
    {
        public string Dict, Name;
        public int Flags, Ends;
    }

    public class PlayerData
    {
        public int Index, ServerId, Ped;
        public bool Active = true;
        public StateBag State;
    }

    public class ServerEvent
    {
        public string Name;
        public object[] Args;
    }

    class FrameContext : SynchronizationContext
    {
        readonly Queue<Action> queue = new Queue<Action>();
        public override void Post(SendOrPostCallback d, object state) { lock (queue) queue.Enqueue(() => d(state)); }
        public override void Send(SendOrPostCallback d, object state) => d(state);
        public bool TryTake(out Action a) { lock (queue) { a = queue.Count > 0 ? queue.Dequeue() : null; return a != null; } }
    }

    public static class Host
    {
        /// <summary>
        /// Time here is virtual: each Frame adds 10 ms to Now however long it really took, unlike
        /// the game clock, which follows real time.
        /// </summary>
        public const int FrameMs = 10;
        public static int Now;
        public static Random Random;
        public static string Resource;
        public static readonly List<string> Log = new List<string>();
        public static readonly List<ServerEvent> ServerEvents = new List<ServerEvent>();
        public static readonly List<string> NuiMessages = new List<string>();
        public static readonly List<string> DrawnText = new List<string>();
        public static readonly List<Vector3[]> Lights = new List<Vector3[]>();
        public static readonly Dictionary<int, string> Feed = new Dictionary<int, string>();
        public static readonly Dictionary<int, EntityData> Entities = new Dictionary<int, EntityData>();
        public static readonly List<PlayerData> Players = new List<PlayerData>();
        public static readonly List<BaseScript> Scripts = new List<BaseScript>();
        public static readonly Dictionary<string, Delegate> Commands = new Dictionary<string, Delegate>();
        public static readonly Dictionary<string, string> KeyMappings = new Dictionary<string, string>();
        public static readonly Dictionary<string, Delegate> Exports = new Dictionary<string, Delegate>();
        public static readonly Dictionary<string, string> ResourceStates = new Dictionary<string, string>(), ResourceFolders = new Dictionary<string, string>();
        public static readonly HashSet<string> NuiCallbacks = new HashSet<string>(), AnimDicts = new HashSet<string>();
        public static readonly Dictionary<int, Vector3> SpeedZones = new Dictionary<int, Vector3>();
        public static readonly HashSet<int> Held = new HashSet<int>(), JustPressed = new HashSet<int>(), Disabled = new HashSet<int>();
        public static readonly List<KeyValuePair<string, Delegate>> StateHandlers = new List<KeyValuePair<string, Delegate>>();
        public static bool NuiFocus, PauseMenu;
        public static Vector3 CamRot;
        public static float VoiceDistance;
        public static int LocalPlayer;
        // The game server: gets every server event; the default plays only the start's handshake.
        public static Action<string, object[]> Server;
        static readonly List<KeyValuePair<int, TaskCompletionSource<bool>>> timers = new List<KeyValuePair<int, TaskCompletionSource<bool>>>();
        static readonly List<Action> pending = new List<Action>();
        static readonly HashSet<int> pressedNext = new HashSet<int>();
        static readonly FrameContext context = new FrameContext();
        static int nextHandle, nextNetId;
        internal static string text = "";

        static Host() { Reset(); }

        public static void Reset()
        {
            foreach (var c in new System.Collections.IDictionary[] { Feed, Entities, Commands, KeyMappings, Exports, ResourceStates, ResourceFolders, SpeedZones })
                c.Clear();
            Log.Clear(); ServerEvents.Clear(); NuiMessages.Clear(); DrawnText.Clear(); Lights.Clear(); Players.Clear(); Scripts.Clear();
            NuiCallbacks.Clear(); AnimDicts.Clear(); Held.Clear(); JustPressed.Clear(); Disabled.Clear(); StateHandlers.Clear(); timers.Clear(); pending.Clear(); pressedNext.Clear();
            // The clock starts at 100000 and Random is seeded with 0, so every run repeats the
            // same times and random numbers, unlike the game.
            Now = 100000; nextHandle = 0; nextNetId = 0; Random = new Random(0);
            NuiFocus = PauseMenu = false; CamRot = Vector3.Zero; VoiceDistance = 8f; text = "";
            Server = Handshake;
            LocalPlayer = AddPlayer(1, Vector3.Zero).Index;
        }

        public static void Write(string line)
        {
            Log.Add(line);
            Written?.Invoke(line);
        }

        public static event Action<string> Written;

        // --- the world ---
        public static EntityData Entity(int handle) => Entities.TryGetValue(handle, out var e) ? e : null;

        public static EntityData Create(string kind, uint model, Vector3 position, float heading = 0)
        {
            var e = new EntityData { Handle = ++nextHandle, NetId = ++nextNetId, Kind = kind, Model = model, Position = position, Heading = heading, Owner = LocalPlayer };
            e.State = new StateBag("entity:" + e.NetId);
            Entities[e.Handle] = e;
            return e;
        }

        public static PlayerData AddPlayer(int serverId, Vector3 position, float heading = 0)
        {
            var ped = Create("ped", (uint)Native.API.GetHashKey("mp_m_freemode_01"), position, heading);
            var p = new PlayerData { Index = Players.Count, ServerId = serverId, Ped = ped.Handle, State = new StateBag("player:" + serverId) };
            ped.Owner = p.Index;
            Players.Add(p);
            return p;
        }

        public static EntityData AddVehicle(Vector3 position, float heading = 0, VehicleClass cls = VehicleClass.Emergency, string model = "police")
        {
            var v = Create("vehicle", (uint)Native.API.GetHashKey(model), position, heading);
            v.Class = cls;
            return v;
        }

        public static EntityData LocalPed => Entity(Players[LocalPlayer].Ped);

        // --- loading and driving a resource ---
        public static void Load(string name, string folder, Assembly assembly)
        {
            Resource = name;
            ResourceStates[name] = "started";
            ResourceFolders[name] = folder;
            In(() =>
            {
                foreach (var type in assembly.GetTypes().Where(t => typeof(BaseScript).IsAssignableFrom(t) && !t.IsAbstract))
                    Scripts.Add((BaseScript)Activator.CreateInstance(type));
            });
        }

        public static void Frame()
        {
            In(() =>
            {
                Now += FrameMs;
                JustPressed.Clear(); JustPressed.UnionWith(pressedNext); pressedNext.Clear();
                Disabled.Clear(); DrawnText.Clear(); Lights.Clear();
                foreach (var e in Entities.Values.Where(e => e.MoveTarget.HasValue).ToList())
                {
                    e.Position = e.MoveTarget.Value;
                    e.MoveTarget = null;
                }
                var replies = pending.ToList();
                pending.Clear();
                foreach (var r in replies) Run(r);
                foreach (var script in Scripts.ToList())
                    foreach (var tick in script.ticks.ToList())
                    {
                        if (script.running.TryGetValue(tick, out var t) && !t.IsCompleted) continue;
                        Run(() => script.running[tick] = Watch(tick()));
                    }
                var due = timers.Where(t => t.Key <= Now).ToList();
                timers.RemoveAll(t => t.Key <= Now);
                foreach (var t in due) Run(() => t.Value.SetResult(true));
            });
        }

        public static void Run(int ms)
        {
            for (int end = Now + ms; Now < end;) Frame();
        }

        static async Task Watch(Task task)
        {
            try { await task; }
            catch (Exception ex) { Write("script error: " + ex); }
        }

        /// <summary>
        /// Resolves on the first Frame whose virtual clock has reached Now + ms, not after real
        /// milliseconds as in FiveM.
        /// </summary>
        internal static Task Delay(int ms)
        {
            var tcs = new TaskCompletionSource<bool>();
            timers.Add(new KeyValuePair<int, TaskCompletionSource<bool>>(Now + ms, tcs));
            return tcs.Task;
        }

        public static void In(Action action)
        {
            var old = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                Run(action);
                while (context.TryTake(out var next)) Run(next);
            }
            finally { SynchronizationContext.SetSynchronizationContext(old); }
        }

        static void Run(Action action)
        {
            try { action(); }
            catch (Exception ex) { Write("script error: " + (ex is TargetInvocationException t ? t.InnerException : ex)); }
        }

        public static void Press(int control) => pressedNext.Add(control);

        public static void Hold(int control, bool held)
        {
            if (held) Held.Add(control); else Held.Remove(control);
        }

        public static void Command(string line) => In(() => Execute(line));

        internal static void Execute(string line)
        {
            var parts = line.TrimStart('/').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return;
            if (!Commands.TryGetValue(parts[0], out var handler))
            {
                Write("No such command " + parts[0] + ".");
                return;
            }
            if (handler.Method.GetParameters().Length == 0) handler.DynamicInvoke();
            else handler.DynamicInvoke(0, parts.Skip(1).Cast<object>().ToList(), line.TrimStart('/'));
        }

        // A client event as the server sends it.
        public static void Event(string name, params object[] args) => In(() => Dispatch(name, args, false));

        internal static void Dispatch(string name, object[] args, bool logUnhandled)
        {
            var handlers = Scripts.Where(s => s.EventHandlers.ContainsKey(name)).SelectMany(s => s.EventHandlers[name].Handlers).ToList();
            if (handlers.Count == 0 && logUnhandled) Write("event " + name + " " + JsonConvert.SerializeObject(args));
            foreach (var h in handlers) Invoke(h, args);
        }

        internal static object Invoke(Delegate method, object[] args)
        {
            var ps = method.Method.GetParameters();
            var converted = ps.Select((p, i) => Convert(i < args.Length ? args[i] : null, p.ParameterType)).ToArray();
            try { return method.DynamicInvoke(converted); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        static object Convert(object value, Type type)
        {
            if (value == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value)) return value;
            if (type.IsPrimitive) return System.Convert.ChangeType(value, type);
            return value;
        }

        internal static void SendToServer(string name, object[] args)
        {
            ServerEvents.Add(new ServerEvent { Name = name, Args = args });
            Write("server event " + name + " " + JsonConvert.SerializeObject(args));
            Server?.Invoke(name, args);
        }

        // The server's answer reaches the client on the next frame.
        public static void Reply(string name, params object[] args) => pending.Add(() => Dispatch(name, args, false));

        static void Handshake(string name, object[] args)
        {
            if (name == "TelleRen-LEO:PlayerSpawned") Reply("TelleRen-LEO:StartScript", Guid.NewGuid().ToString("N"));
            if (name == "TelleRen-LEO:DesyncProtector") Reply("TelleRen-LEO:DesyncReturn", Guid.NewGuid().ToString("N"));
        }

        // A NUI page's fetch to https://<resource>/<name>: returns the callback's answer as JSON.
        public static string PostNui(string name, string json)
        {
            if (!NuiCallbacks.Contains(name)) return "no NUI callback " + name;
            string answer = null;
            var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            CallbackDelegate cb = a => answer = JsonConvert.SerializeObject(a.FirstOrDefault());
            In(() => Dispatch("__cfx_nui:" + name, new object[] { data, cb }, false));
            return answer;
        }

        internal static void AddExport(string resource, string name, Delegate method) => Exports[resource + ":" + name] = method;

        internal static void StateChanged(string bag, string key, object value)
        {
            foreach (var h in StateHandlers.Where(h => h.Key == null || h.Key == key).ToList())
                Run(() => Invoke(h.Value, new[] { bag, key, value }));
        }

        internal static string ReadFile(string resource, string file)
        {
            if (!ResourceFolders.TryGetValue(resource, out var folder)) return null;
            var path = Path.Combine(folder, file);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        internal static int Notify(string message)
        {
            int id = Feed.Count == 0 ? 1 : Feed.Keys.Max() + 1;
            Feed[id] = message;
            Write("notification: " + message);
            return id;
        }
    }
}
