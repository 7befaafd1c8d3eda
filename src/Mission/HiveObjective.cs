using CG.Game.Scenarios;

namespace VoidBreach.Mission
{
    // A hive objective's own mission. The hive's asset is a copy of the base
    // objective's, so its classifiers are the base's until each hive objective
    // makes its own; then a countdown fired in one hive sector stays there.
    internal static class HiveObjective
    {
        public static void Rebuild(Objective obj)
        {
            // A new list, so the list shared with the asset (and the base) is left as it is.
            obj.Classifiers = obj.Asset.CreateClassifiers();
            Plugin.Log.LogInfo($"Void Breach: the hive objective has its own mission ({obj.Classifiers.Count} classifiers)");
        }
    }
}
