// A small working replacement for the TelleRen-UnderTheInfluence resource (not the real one, which cannot be had):
// only its DrugTest export, answering from what each player has taken, which the replacement is told by Take.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CitizenFX.Core.Stub
{
    public static class UnderTheInfluence
    {
        static readonly string[] drugs = { "Weed", "Meth", "Opiates", "MDMA", "LSD" };
        static readonly Dictionary<string, double> taken = new Dictionary<string, double>();

        public static void Start()
        {
            taken.Clear();
            Host.ResourceStates["TelleRen-UnderTheInfluence"] = "started";
            Host.AddExport("TelleRen-UnderTheInfluence", "DrugTest", new Func<int, string, string>(DrugTest));
        }

        public static void Take(int serverId, string substance, double amount)
        {
            taken[serverId + substance] = Level(serverId, substance) + amount;
        }

        static double Level(int serverId, string substance) => taken.TryGetValue(serverId + substance, out var v) ? v : 0;

        public static string DrugTest(int serverId, string testType)
        {
            if (testType == "Alcohol") return "BAC: " + Level(serverId, "Alcohol").ToString("0.0#", CultureInfo.InvariantCulture);
            var tests = testType == "All" ? drugs : drugs.Where(d => d.Equals(testType, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (tests.Length == 0) return "Unknown test: " + testType;
            return string.Join(", ", tests.Select(d => d + ": " + (Level(serverId, d) > 0 ? "Positive" : "Negative")));
        }
    }
}
