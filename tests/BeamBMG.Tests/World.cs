// The host's part for the tests: the assets and scene pieces the example builds, on one shared static
// scene that each test empties first (so the assembly runs its tests one at a time).
using System.Reflection;
using BeamBMG;
using FistVR;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeamBMG.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this constructor resets the shared statics
    /// and the scene before each test.
    /// </summary>
    public abstract class SceneTest
    {
        /// <summary>
        /// The step is 1/90 s, and Run advances time in steps of this size.
        /// </summary>
        protected const float Frame = 1f / 90f;

        protected SceneTest()
        {
            // IM.OD is cleared so that catalogue entries from one test cannot reach another.
            Host.Reset();
            IM.OD.Clear();
            FVRPlayerHitbox.PlayerHealth = FVRPlayerHitbox.MaxPlayerHealth;
            // This flag is static on BeamProjectile, so a test that changes it would otherwise
            // leave it changed for the next test.
            BeamProjectile.SuppressFollowSearch = false;
            // A fixed seed makes the random draws repeat on every run, such as the burst counts
            // and the flicker colours.
            UnityEngine.Random.InitState(1234);
            // The mod caches across scenes as the game keeps it loaded; a test starts from a fresh load.
            SetStatic(typeof(GameExplosion), "s_prefabs", null);
            SetStatic(typeof(GameExplosion), "s_attempts", 0);
            SetStatic(typeof(PlayerHarm), "s_boxes", null);
        }

        protected static void SetStatic(System.Type type, string field, object value)
        {
            // The field is looked up by name among non-public statics. If the name does not match,
            // GetField returns null and this line throws, so the constructor fails.
            type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
        }

        protected static void Run(float seconds)
        {
            // Subtracting 1e-4 absorbs float drift in t. Without it, Run(0.1f) would run 10 frames
            // instead of 9. Run(Frame) runs exactly one frame, any positive time runs at least
            // one, and zero or a negative time runs none.
            for (float t = 0f; t < seconds - 1e-4f; t += Frame) Host.RunFrame(Frame);
        }

        protected static GameObject Child(GameObject parent, string name, Vector3 localPos)
        {
            var go = new GameObject(name);
            // The parent is set first with worldPositionStays false, so the localPosition set next
            // is measured from the parent.
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = localPos;
            return go;
        }

        protected static Material NewMaterial(string name)
        {
            var m = new Material(Shader.Find("Standard")) { name = name };
            m.SetColor("_Color", Color.white);
            // An emission whose red is four times its green lets the flicker test check that the
            // hue is kept.
            m.SetColor("_EmissionColor", new Color(2f, 0.5f, 0.5f, 1f));
            return m;
        }

        protected static BeamProjectile BeamPrefab()
        {
            GameObject go = Host.MakePrefab(new GameObject("Proj_Beam"));
            go.AddComponent<BallisticProjectile>();
            var beam = go.AddComponent<BeamProjectile>();
            beam.GlowMaterial = NewMaterial("Glow");
            beam.BodyMaterial = NewMaterial("Body");
            beam.CoreMaterial = NewMaterial("Core");
            return beam;
        }

        // The cartridge prefab; the beam prefab's ExplosionSource points at its VolatileRound.
        protected static VolatileRound RoundPrefab(BeamProjectile beam)
        {
            GameObject go = Host.MakePrefab(new GameObject("Ammo_Beam"));
            var renderer = Child(go, "Unfired", Vector3.zero).AddComponent<MeshRenderer>();
            renderer.sharedMaterial = NewMaterial("Round");
            go.AddComponent<FVRFireArmRound>().UnfiredRenderer = renderer;
            // The 0.03 m radius here matches the 0.03 heights the tests use to place loose rounds.
            go.AddComponent<Rigidbody>().mass = 0.12f;
            go.AddComponent<SphereCollider>().radius = 0.03f;
            var round = go.AddComponent<VolatileRound>();
            round.BeamPrefab = beam.gameObject;
            round.FxMaterial = NewMaterial("Fx");
            go.AddComponent<RoundHum>();
            go.AddComponent<RoundFlicker>();
            // The link goes back from the beam prefab to the round, so a beam shot can find the
            // round whose explosion it should use.
            beam.ExplosionSource = round;
            return round;
        }

        protected static GameObject GrenadeInCatalogue(string itemId)
        {
            GameObject splode = Host.MakePrefab(new GameObject("GrenadeSplode"));
            splode.AddComponent<Explosion>();
            // Both explosion components sit on the splode prefab so that the test can check they
            // are removed from the spawned copy.
            splode.AddComponent<GrenadeExplosion>();
            GameObject grenade = Host.MakePrefab(new GameObject(itemId));
            grenade.AddComponent<PinnedGrenade>().SpawnOnSplode.Add(splode);
            // The catalogue entry is keyed by the same id that GameExplosion.Spawn is called with.
            IM.OD[itemId] = new FVRObject { ItemID = itemId, Prefab = grenade };
            return splode;
        }

        protected static VolatileRound LooseRound(VolatileRound prefab, Vector3 at)
        {
            return Object.Instantiate(prefab, at, Quaternion.identity);
        }

        // As the physics engine does when the round strikes a surface.
        protected static void Hit(VolatileRound round, float speed, Vector3 point, Vector3 normal)
        {
            // The contact carries the given point and normal, and the relative velocity is normal
            // times speed. DontRequireReceiver keeps SendMessage from raising an error when
            // nothing on the round handles the message.
            var c = new Collision(new[] { new ContactPoint(point, normal) }, normal * speed);
            round.gameObject.SendMessage("OnCollisionEnter", c, SendMessageOptions.DontRequireReceiver);
        }

        protected static Sosig AddSosig(int iff, Vector3 feet)
        {
            var go = new GameObject("Sosig");
            go.transform.position = feet;
            var sosig = go.AddComponent<Sosig>();
            sosig.IFF = iff;
            GameObject torso = Child(go, "Torso", new Vector3(0f, 1f, 0f));
            // A 2 m tall box centred 1 m above the feet covers from the feet to 2 m above them.
            torso.AddComponent<BoxCollider>().size = new Vector3(0.5f, 2f, 0.5f);
            // The link on the collider's object points back to the Sosig, so a hit on the collider
            // can be traced to its owner.
            torso.AddComponent<SosigLink>().S = sosig;
            return sosig;
        }

        protected static AutoMeater AddMeater(Vector3 at)
        {
            var go = new GameObject("AutoMeater");
            go.transform.position = at;
            var meater = go.AddComponent<AutoMeater>();
            GameObject core = Child(go, "Core", new Vector3(0f, 1f, 0f));
            core.AddComponent<BoxCollider>().size = new Vector3(0.6f, 2f, 0.6f);
            // The zone and the meater point at each other, through zone.M and TerminalHitZone.
            var zone = core.AddComponent<AutoMeaterHitZone>();
            zone.M = meater;
            meater.TerminalHitZone = zone;
            return meater;
        }

        protected static DamageableProp AddProp(Vector3 at)
        {
            var go = new GameObject("Prop");
            go.transform.position = at;
            // The prop is a 0.5 m cube centred on the given point.
            go.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
            return go.AddComponent<DamageableProp>();
        }

        protected static Rigidbody AddCrate(Vector3 at, float mass)
        {
            var go = new GameObject("Crate");
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
            var body = go.AddComponent<Rigidbody>();
            body.mass = mass;
            return body;
        }

        protected static GameObject AddWall(Vector3 at, Vector3 size)
        {
            var go = new GameObject("Wall");
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        protected static FVRPlayerHitbox AddHitbox(Vector3 at)
        {
            var go = new GameObject("Hitbox");
            go.transform.position = at;
            return go.AddComponent<FVRPlayerHitbox>();
        }

        // A held gun at `at` pointing along +z, its muzzle 0.3 m ahead.
        protected static FVRFireArm AddGun(Vector3 at)
        {
            var go = new GameObject("Gun");
            go.transform.position = at;
            // The gun's collider runs from z -0.25 to 0.25, so the muzzle at 0.3 lies 0.05 m
            // beyond its front face.
            go.AddComponent<BoxCollider>().size = new Vector3(0.06f, 0.15f, 0.5f);
            var gun = go.AddComponent<FVRFireArm>();
            gun.IsHeld = true;
            gun.MuzzlePos = Child(go, "Muzzle", new Vector3(0f, 0f, 0.3f)).transform;
            return gun;
        }

        // As the gun does: the bullet at the muzzle, then Fire along the barrel.
        protected static BeamProjectile Fire(BeamProjectile prefab, FVRFireArm gun)
        {
            Transform muzzle = gun.MuzzlePos;
            BeamProjectile shot = Object.Instantiate(prefab, muzzle.position, muzzle.rotation);
            // The shot leaves at 800 along the muzzle's forward axis, which follows any later turn
            // of the gun. Passing the gun as the third argument marks it as the shooter, while the
            // gunless test passes null.
            shot.GetComponent<BallisticProjectile>().Fire(800f, muzzle.forward, gun);
            return shot;
        }
    }
}
