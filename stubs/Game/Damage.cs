// Stand-in for the game's damage data (Gameplay.Damage), written for this plug-in.
namespace Gameplay.Damage
{
    public static class DataTable<T> where T : new()
    {
        public static T Instance { get; } = new T();
    }

    public class DamageTypesTable
    {
        public DamageType defaultDamageType = new DamageType { Name = "Default" };
    }

    public class DamageType
    {
        public string Name;
    }
}
