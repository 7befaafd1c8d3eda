// Stand-in for the game's mission actions (CG.Game.Missions): the timed wait, written for this plug-in.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CG.Game.Missions
{
    public class BehaviourDisplayTypes
    {
        public bool ThreatPanelDisplay;
    }

    public class WaitDuration
    {
        public float DurationSeconds;
        public BehaviourDisplayTypes BehDisplayTypes = new BehaviourDisplayTypes();
        public int PreviousSecondsLeft;
        public bool IsRunning { get; private set; }
        private int startTime;
        private int CompleteTime;

        private static int Now => (int)(Time.time * 1000f);

        public int SecondsLeft => IsRunning ? Mathf.Max(0, Mathf.CeilToInt((CompleteTime - Now) / 1000f)) : 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Run()
        {
            startTime = Now;
            CompleteTime = startTime + (int)(DurationSeconds * 1000f);
            IsRunning = true;
            PreviousSecondsLeft = SecondsLeft;
        }

        public WaitDuration Copy()
        {
            return new WaitDuration
            {
                DurationSeconds = DurationSeconds,
                BehDisplayTypes = new BehaviourDisplayTypes { ThreatPanelDisplay = BehDisplayTypes.ThreatPanelDisplay }
            };
        }
    }
}
