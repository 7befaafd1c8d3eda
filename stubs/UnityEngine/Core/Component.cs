// Stand-in for Unity's Component and Behaviour (UnityEngine), written for this plug-in.
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;

        /// <summary>
        /// A component without a GameObject gets a null transform here, whereas in Unity every live
        /// component always has one.
        /// </summary>
        public Transform transform => go != null ? go.transform : null;

        public string tag
        {
            get => go.tag;
            set => go.tag = value;
        }

        public Component GetComponent(Type type) => go.GetComponent(type);

        public T GetComponent<T>() => go.GetComponent<T>();

        public T[] GetComponents<T>() => go.GetComponents<T>();

        public Component GetComponentInChildren(Type type) => go.GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive) => go.GetComponentInChildren(type, includeInactive);

        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);

        internal void DestroyNow()
        {
            if (destroyed || this is Transform) return;
            if (this is MonoBehaviour mb)
            {
                if (mb.onEnabled) mb.Disable();
                if (mb.awoken && !destroyed) mb.CallDestroyMessage();
                mb.Forget();
            }
            destroyed = true;
            go?.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                Sync();
            }
        }

        public bool isActiveAndEnabled => !destroyed && m_Enabled && go != null && go.activeInHierarchy;

        internal virtual void Sync()
        {
        }
    }
}
