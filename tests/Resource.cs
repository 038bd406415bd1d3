using CitizenFX.Core;
using CitizenFX.Core.Native;
using CitizenFX.Core.Stub;
using Leo = CyreZo.Client.ClientMain;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Loads the resource into the stand-in as FiveM does; LeoTest starts the LEO part as a confirmed start does (Init).
public abstract class ResourceTest
{
    /// <summary>
    /// Resolved once for all tests.
    /// </summary>
    public static readonly string Root = FindRoot();

    protected ResourceTest()
    {
        // Every test starts from a fresh host, so no state leaks between tests.
        Host.Reset();
        Host.Load("TelleRen-LEO", Root, typeof(Leo).Assembly);
    }

    static string FindRoot()
    {
        // Walks up from the test binaries to the first folder holding fxmanifest.lua; trimming '/'
        // keeps GetDirectoryName from returning the same folder.
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "fxmanifest.lua"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
        return dir;
    }

    protected static EntityData Me => Host.LocalPed;
    protected static List<ServerEvent> Sent(string name) => Host.ServerEvents.Where(e => e.Name == name).ToList();
    /// <summary>
    /// Matching by suffix lets the notification carry any prefix.
    /// </summary>
    protected static bool Notified(string text) => Host.Log.Any(l => l.StartsWith("notification:") && l.EndsWith(text));
    protected static void Command(string line) { Host.Command(line); }
}

public abstract class LeoTest : ResourceTest
{
    protected readonly Leo Leo;

    protected LeoTest(params string[] started)
    {
        // Resource states must be set before Init, which reads them.
        foreach (var resource in started) Host.ResourceStates[resource] = "started";
        Leo = Host.Scripts.OfType<Leo>().Single();
        Host.In(Leo.Init);
    }

    // Another player standing `distance` metres in front of the local ped, facing the same way.
    protected static PlayerData Other(float distance, int serverId = 2)
    {
        var p = Host.AddPlayer(serverId, new Vector3(0, distance, 0));
        // Every other player starts with isCuffed explicitly false.
        p.State.Set("isCuffed", false, true);
        return p;
    }

    protected static EntityData PedOf(PlayerData p) => Host.Entity(p.Ped);
    /// <summary>
    /// Players[0] is the local player, whose state /setbac writes.
    /// </summary>
    protected static dynamic MyState(string key) => Host.Players[0].State.Get(key);
    protected static EntityData Single(string model) => Host.Entities.Values.Single(e => e.Model == (uint)API.GetHashKey(model));

    // Seeds the game's random so that the next roll of GetRandomIntInRange(0, 100) is above 50 (or not).
    protected static void Roll(bool high) => SeedWhere(r => r.Next(0, 100) > 50 == high);

    protected static void SeedWhere(Func<Random, bool> wanted)
    {
        // Seeds are tried from 0 upward, so the chosen seed is the same on every run.
        int seed = 0;
        while (!wanted(new Random(seed))) seed++;
        Host.Random = new Random(seed);
    }
}
