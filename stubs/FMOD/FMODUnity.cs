// Stand-in for FMOD's Unity integration (FMODUnity): the runtime's systems, vector conversion and the global parameter trigger, written for this plug-in's own use.
using System;
using UnityEngine;

namespace FMODUnity
{
    public static class RuntimeManager
    {
        /// <summary>
        /// Each read gives a new handle fixed at 1 in this stub, unlike FMOD, which returns the
        /// runtime's initialized system.
        /// </summary>
        public static FMOD.System CoreSystem => new FMOD.System { handle = (IntPtr)1 };
        public static FMOD.Studio.System StudioSystem => new FMOD.Studio.System { handle = (IntPtr)1 };

        public static void AddBank(string name, params (string path, bool oneshot)[] events) => FMOD.Studio.Bank.Add(name, events);
    }

    public static class RuntimeUtils
    {
        public static FMOD.VECTOR ToFMODVector(this Vector3 vec) => new FMOD.VECTOR { x = vec.x, y = vec.y, z = vec.z };

        public static FMOD.ATTRIBUTES_3D To3DAttributes(Vector3 pos) => new FMOD.ATTRIBUTES_3D
        {
            position = pos.ToFMODVector(),
            forward = Vector3.forward.ToFMODVector(),
            up = Vector3.up.ToFMODVector()
        };
    }

    public class StudioGlobalParameterTrigger : MonoBehaviour
    {
        public float Value;
        public float Applied;

        public void TriggerParameters()
        {
            Applied = Value;
        }
    }
}
