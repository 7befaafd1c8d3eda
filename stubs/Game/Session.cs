// Stand-in for the game's session (ClientGame, the player ship, sectors), written for this plug-in.
using CG.Game.Scenarios;
using CG.Space;
using UnityEngine;

namespace CG
{
    public class PlayerShip : OrbitObject
    {
        public GameSessionSector Sector;
    }
}

namespace CG.Game
{
    public class ClientGame
    {
        public static ClientGame Current { get; set; }

        public PlayerShip PlayerShip;
    }
}

namespace CG.Space
{
    public class OrbitObject : MonoBehaviour
    {
        public GameObject GameObject => gameObject;
    }

    public class GameSessionSector
    {
        public int Id;
        public string Name;
        public GameSessionSectorObjective SectorObjective;
    }

    public class GameSessionSectorObjective
    {
        public Objective Objective;
    }
}
