// Stand-in for the game's players (CG.Game.Player): player, local player, health, locomotion and zero-g swimming, written for this plug-in.
using System.Runtime.CompilerServices;
using CG.Space;
using Gameplay.Atmosphere;
using Gameplay.Damage;
using Gameplay.SpacePlatforms;
using Opsive.UltimateCharacterController.Character;
using UnityEngine;

namespace CG.Game.Player
{
    public class Player : MonoBehaviour
    {
        public bool HasJetpack;
        public CustomCharacterLocomotion Locomotion { get; private set; }
        public CustomCharacterHealth Health { get; private set; }

        public bool IsDead => Health != null && Health.HealthValue <= 0f;
        public SpacePlatform ZonedPlatform => Locomotion != null ? Locomotion.ZonedSpacePlatform : null;
        public SpacePlatform Platform =>
            Locomotion != null && Locomotion.MovingPlatform != null ? Locomotion.MovingPlatform.GetComponent<SpacePlatform>() : null;

        protected void Awake()
        {
            Health = GetComponent<CustomCharacterHealth>();
            if (Health == null) Health = gameObject.AddComponent<CustomCharacterHealth>();
            Locomotion = GetComponent<CustomCharacterLocomotion>();
            if (Locomotion == null) Locomotion = gameObject.AddComponent<CustomCharacterLocomotion>();
        }
    }

    public class LocalPlayer : Player
    {
        public static LocalPlayer Instance { get; private set; }

        public ModifiableFloat SwimmingZeroGravThrust = new ModifiableFloat(5f);

        private void OnEnable()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            Zone();
        }

        // The game's zoning: the platform whose room holds the player becomes theirs, with its gravity and air.
        private void Zone()
        {
            Room room = RoomCollection.RoomAt(transform.position, out RoomCollection collection);
            SpacePlatform platform = collection != null ? collection.ConnectedSpacePlatform : null;
            if (platform != ZonedPlatform)
            {
                if (ZonedPlatform is MovingSpacePlatform left) left.TryUnregisterCharacter(this);
                if (platform is MovingSpacePlatform entered) entered.RegisterCharacter(this);
                Locomotion.SetZonedSpacePlatform(platform);
                Locomotion.SetMovingPlatform(platform != null ? platform.transform : null, false);
            }
            bool gravity = platform != null && platform.IsCharacterGravityZone
                && (platform.GravityController == null || platform.GravityController.GravityOn);
            Locomotion.UseGravity = gravity;
            Locomotion.Grounded = gravity;

            Component owner = platform != null ? platform : collection;
            Atmosphere air = owner != null ? owner.GetComponent<Atmosphere>() : null;
            Locomotion.AtmosphereTracker.Room = room;
            Locomotion.AtmosphereTracker.AtmosphereData =
                room != null && air != null && air.RoomAtmospheres.TryGetValue(room, out AtmosphereValues values) ? values : default;
        }
    }

    public class ModifiableFloat
    {
        public float Value;

        public ModifiableFloat(float value)
        {
            Value = value;
        }
    }

    public class CustomCharacterHealth : MonoBehaviour
    {
        public float MaxHealth = 100f;
        public float HealthValue = 100f;

        public void ApplyHitDamage(float amount, OrbitObject attacker, DamageType damageType, Vector3 hitPoint, Quaternion hitRotation, bool critical)
        {
            HealthValue = Mathf.Max(0f, HealthValue - amount);
        }
    }

    public class CustomCharacterLocomotion : UltimateCharacterLocomotion
    {
        public CharacterAtmosphereTracker AtmosphereTracker = new CharacterAtmosphereTracker();
        public SwimZeroGrav SwimZeroGrav;
        public SpacePlatform ZonedSpacePlatform { get; private set; }

        private void Awake()
        {
            SwimZeroGrav = new SwimZeroGrav(this);
        }

        public void SetZonedSpacePlatform(SpacePlatform platform)
        {
            ZonedSpacePlatform = platform;
        }

        // Floating free with gravity off and no jetpack worn, the character swims.
        private void Update()
        {
            if (!Grounded && !UseGravity && !GetComponent<Player>().HasJetpack) SwimZeroGrav.UpdatePosition();
        }
    }

    public class SwimZeroGrav
    {
        public Vector3 ThrustInput;
        private LocalPlayer localPlayer;
        private UltimateCharacterLocomotion m_CharacterLocomotion;
        private Transform m_Transform;

        public SwimZeroGrav(UltimateCharacterLocomotion locomotion)
        {
            m_CharacterLocomotion = locomotion;
            m_Transform = locomotion.transform;
            localPlayer = locomotion.GetComponent<LocalPlayer>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePosition()
        {
            if (localPlayer == null || ThrustInput.sqrMagnitude < 0.0001f) return;
            Vector3 planar = m_Transform.rotation * Quaternion.Euler(m_CharacterLocomotion.LookSource.Pitch, 0f, 0f)
                             * new Vector3(ThrustInput.x, 0f, ThrustInput.z);
            Vector3 thrust = Vector3.ClampMagnitude(planar + m_Transform.up * ThrustInput.y, 1f);
            m_CharacterLocomotion.AddForce(thrust * localPlayer.SwimmingZeroGravThrust.Value, 1, true);
        }
    }
}
