// Stand-in for the game's space platforms and gravity (Gameplay.SpacePlatforms, GravityController), written for this plug-in.
using System;
using System.Collections.Generic;
using UnityEngine;

public class GravityController : MonoBehaviour
{
    private Func<bool> gravityOverride;

    public bool GravityOn => gravityOverride == null || gravityOverride();

    public void SetGravityOverride(Func<bool> gravityOverride)
    {
        this.gravityOverride = gravityOverride;
    }
}

namespace Gameplay.SpacePlatforms
{
    public class SpacePlatform : MonoBehaviour
    {
        public bool IsCharacterGravityZone = true;
        public bool CarryablesUseGravityByDefault = true;
        public GravityController GravityController;
    }

    public class MovingSpacePlatform : SpacePlatform
    {
        public readonly List<CG.Game.Player.Player> Characters = new List<CG.Game.Player.Player>();

        public void RegisterCharacter(CG.Game.Player.Player character)
        {
            if (!Characters.Contains(character)) Characters.Add(character);
        }

        public bool TryUnregisterCharacter(CG.Game.Player.Player character)
        {
            return Characters.Remove(character);
        }
    }
}
