// Stand-in for the game's quest generation (Gameplay.Quests), written for this plug-in.
using System.Runtime.CompilerServices;
using CG.Game.Scenarios;

namespace Gameplay.Quests
{
    public class ObjectiveLogic
    {
    }

    public static class QuestGeneratorUtils
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ObjectiveLogic CreateObjectiveLogic(Objective obj)
        {
            ObjectiveLogic logic = new ObjectiveLogic();
            foreach (Classifier classifier in obj.Classifiers)
                classifier.IsActive = true;
            return logic;
        }
    }
}
