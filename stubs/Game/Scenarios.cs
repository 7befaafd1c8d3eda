// Stand-in for the game's objectives and campaign (CG.Game.Scenarios), written for this plug-in.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game.Missions;
using CG.Space;
using Gameplay.Quests;
using ResourceAssets;
using UnityEngine;

namespace CG.Game.Scenarios
{
    public class ObjectiveAsset : ScriptableObject
    {
        public GUIDUnion ContainerGuid;
        public string DisplayName;
        public List<Classifier> Classifiers = new List<Classifier>();

        public List<Classifier> CreateClassifiers() => Classifiers.ConvertAll(c => c.Copy());
    }

    public class Objective
    {
        public ObjectiveAsset Asset;
        public List<Classifier> Classifiers;

        public Objective(ObjectiveAsset asset)
        {
            Asset = asset;
            Classifiers = asset.Classifiers;
        }
    }

    public class TriggerCondition
    {
    }

    public class Classifier
    {
        public class ClassifierContext
        {
        }

        public string Id;
        public UnityEngine.Object ClassifierOwner;
        public bool IsActive;
        public bool HasBeenInvoked;
        public TriggerCondition TriggerCondition = new TriggerCondition();
        public List<WaitDuration> Actions = new List<WaitDuration>();

        private void OnTriggerConditionChanged(TriggerCondition condition, bool value, ClassifierContext context)
        {
            if (!value) return;
            HasBeenInvoked = true;
            foreach (WaitDuration action in Actions)
                action.Run();
        }

        public Classifier Copy()
        {
            return new Classifier
            {
                Id = Id,
                ClassifierOwner = ClassifierOwner,
                TriggerCondition = new TriggerCondition(),
                Actions = Actions.ConvertAll(a => a.Copy())
            };
        }
    }

    public class ObjectiveReference
    {
        public GUIDUnion AssetGuid;

        public ObjectiveReference(GUIDUnion assetGuid)
        {
            AssetGuid = assetGuid;
        }

        public ObjectiveAsset Load()
        {
            string path = ResourcePaths.Instance.GetPath(AssetGuid);
            return path == null ? null : Resources.Load<ObjectiveAsset>(path);
        }
    }

    public static class ObjectiveCatalog
    {
        public static List<ObjectiveReference> MainObjectives = new List<ObjectiveReference>();

        public static ObjectiveReference Add(ObjectiveAsset asset, string path)
        {
            Resources.Register(path, asset);
            ResourcePaths.Instance.SetPath(asset.ContainerGuid, path);
            ObjectiveReference reference = new ObjectiveReference(asset.ContainerGuid);
            MainObjectives.Add(reference);
            return reference;
        }
    }

    public class CampaignRun
    {
        public List<ObjectiveReference> MainObjectives = new List<ObjectiveReference>();
        private readonly System.Random random;

        public CampaignRun(int seed)
        {
            random = new System.Random(seed);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup()
        {
            MainObjectives.Clear();
            MainObjectives.AddRange(ObjectiveCatalog.MainObjectives);
        }

        public Objective GiveObjective(GameSessionSector sector) => GiveObjective(sector, random.Next(MainObjectives.Count));

        public Objective GiveObjective(GameSessionSector sector, int index)
        {
            ObjectiveAsset asset = MainObjectives[index].Load();
            Objective obj = new Objective(asset);
            QuestGeneratorUtils.CreateObjectiveLogic(obj);
            sector.SectorObjective = new GameSessionSectorObjective { Objective = obj };
            return obj;
        }
    }
}
