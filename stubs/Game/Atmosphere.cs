// Stand-in for the game's rooms and air (Gameplay.Atmosphere), written for this plug-in.
using System.Collections.Generic;
using Gameplay.SpacePlatforms;
using UnityEngine;

namespace Gameplay.Atmosphere
{
    public enum ColliderType { None, Box }

    public struct AtmosphereValues
    {
        public float Oxygen;
        public float Pressure;
        public float Temperature;
    }

    public class Room : MonoBehaviour
    {
        public bool InSpace;
        [SerializeField] private ColliderType _colliderType;
        [SerializeField] private Vector3 _center;
        [SerializeField] private Vector3 _size;
        [SerializeField] private Bounds _bounds;
        [SerializeField] private float _volume;

        // Host helper: the same shape the serialized fields describe, in the room's own space.
        public void SetBox(Vector3 center, Vector3 size)
        {
            _colliderType = ColliderType.Box;
            _center = center;
            _size = size;
            _bounds = new Bounds(transform.TransformPoint(center), size);
            _volume = size.x * size.y * size.z;
        }

        public bool Contains(Vector3 world)
        {
            if (_colliderType != ColliderType.Box) return false;
            Vector3 p = transform.InverseTransformPoint(world) - _center;
            return Mathf.Abs(p.x) <= _size.x / 2f && Mathf.Abs(p.y) <= _size.y / 2f && Mathf.Abs(p.z) <= _size.z / 2f;
        }
    }

    public class RoomCollection : MonoBehaviour
    {
        private static readonly List<RoomCollection> Enabled = new List<RoomCollection>();

        public Transform RoomCollectionParent;
        public SpacePlatform ConnectedSpacePlatform;
        public Room[] Rooms = new Room[0];

        private void OnEnable()
        {
            Rooms = (RoomCollectionParent != null ? RoomCollectionParent : transform).GetComponentsInChildren<Room>(true);
            Enabled.Add(this);
        }

        private void OnDisable()
        {
            Enabled.Remove(this);
        }

        // The first active room of an enabled collection that holds the point.
        public static Room RoomAt(Vector3 world, out RoomCollection collection)
        {
            foreach (RoomCollection c in Enabled)
                foreach (Room room in c.Rooms)
                    if (room != null && room.isActiveAndEnabled && room.Contains(world))
                    {
                        collection = c;
                        return room;
                    }
            collection = null;
            return null;
        }
    }

    public class RoomAtmosphereMap
    {
        private readonly List<Room> keys = new List<Room>();
        private readonly List<AtmosphereValues> values = new List<AtmosphereValues>();

        public int Count => keys.Count;

        public void Clear()
        {
            keys.Clear();
            values.Clear();
        }

        public void Add(Room room, AtmosphereValues air)
        {
            int i = keys.IndexOf(room);
            if (i >= 0) values[i] = air;
            else
            {
                keys.Add(room);
                values.Add(air);
            }
        }

        public Room GetKeyAt(int index) => keys[index];

        public AtmosphereValues GetElementAt(int index) => values[index];

        public bool TryGetValue(Room room, out AtmosphereValues air)
        {
            int i = keys.IndexOf(room);
            air = i >= 0 ? values[i] : default;
            return i >= 0;
        }
    }

    public class Atmosphere : MonoBehaviour
    {
        public RoomAtmosphereMap RoomAtmospheres = new RoomAtmosphereMap();
    }

    public class CharacterAtmosphereTracker
    {
        public Room Room;
        public AtmosphereValues AtmosphereData;
    }
}
