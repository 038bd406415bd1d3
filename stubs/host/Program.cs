// The example start, a stand-in for FiveM's part (not FiveM): loads the resource TelleRen-LEO from the repository
// root as FiveM does (every BaseScript in its DLL), keeps its frames running, and reads lines as a player types them:
// "/command args" runs that command, "nui NAME {json}" posts that NUI callback and prints its answer.
// It prints the log as it grows and ends at the end of input.
using System.Collections.Concurrent;
using System.Reflection;
using CitizenFX.Core.Stub;

var root = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(root, "fxmanifest.lua"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
Host.Written += Console.WriteLine;
Host.Load("TelleRen-LEO", root, Assembly.Load("TelleRen-LEO.Client.net"));
Host.Run(3000);

var lines = new BlockingCollection<string>();
new Thread(() => { string? l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
while (!lines.IsCompleted)
{
    if (lines.TryTake(out var line, 10))
    {
        line = line.Trim();
        if (line.StartsWith("/")) Host.Command(line);
        else if (line.StartsWith("nui "))
        {
            var parts = line.Split(' ', 3);
            Console.WriteLine("NUI answer: " + Host.PostNui(parts[1], parts.Length > 2 ? parts[2] : "{}"));
        }
        else if (line.Length > 0) Console.WriteLine("Type /command [args] or nui NAME {json}.");
    }
    Host.Frame();
}
Host.Run(2000);
