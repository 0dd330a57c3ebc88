// The start: plays the host's part around the mod, as the game and the engine would. It builds the
// assets and a small scene on the stand-ins, sets the mod's jobs going and prints what the mod did.
using System;
using System.Collections.Generic;
using System.Linq;
using FistVR;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BeamBMG.Example
{
    /// <summary>
    /// Every field is static and is filled by BuildAssets and BuildScene before Main uses it. The
    /// target lists keep each target as it is made, so PrintTargets can revisit all of them after
    /// every test.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// One frame at 90 frames per second, about 0.0111 s. Run steps time in these, so Run(0.5f)
        /// is 45 frames and Run(2f) is 180.
        /// </summary>
        const float Frame = 1f / 90f;

        /// <summary>
        /// Prefabs made once in BuildAssets; every round and beam in the run is a clone of one of
        /// them.
        /// </summary>
        static GameObject s_roundPrefab;
        static GameObject s_beamPrefab;
        static FVRFireArm s_gun;
        static readonly List<Sosig> s_sosigs = new List<Sosig>();
        static readonly List<AutoMeater> s_meaters = new List<AutoMeater>();
        static readonly List<DamageableProp> s_props = new List<DamageableProp>();
        static readonly List<Rigidbody> s_crates = new List<Rigidbody>();
        /// <summary>
        /// Targets already printed. HashSet.Add returns false for one seen before, so each target
        /// is reported once, by the first PrintTargets call after its change.
        /// </summary>
        static readonly HashSet<Object> s_reported = new HashSet<Object>();

        /// <summary>
        /// Runs four tests in order on one shared scene: the loose round on the bench, the gun's
        /// turning shot, a projectile with no gun, then the same loose round thrown into the yard.
        /// Later tests reuse objects and leftovers from earlier ones, so the order matters.
        /// </summary>
        static void Main()
        {
            BuildAssets();
            BuildScene();

            Console.WriteLine("== A loose round lies on the bench");
            // The original is a component, so Instantiate hands back the copy's FVRFireArmRound,
            // woken at once because the copy is live and active.
            FVRFireArmRound loose = Object.Instantiate(s_roundPrefab.GetComponent<FVRFireArmRound>(),
                new Vector3(0.5f, 1f, -0.5f), Quaternion.identity);
            // 45 frames pass before the hum and flicker are read.
            Run(0.5f);
            PrintRound(loose);

            Console.WriteLine("== The gun fires down the range, then turns right while the beam lives");
            // The shot leaves the muzzle at (0.3, 1.3, 0.6) along +z, and the nine frames of
            // Run(0.1f) pass before the gun starts to turn.
            FireGun();
            Run(0.1f);
            for (int i = 0; i < 20; i++)
            {
                // Euler(0, i, 0) turns +z toward +x by i degrees, one degree per frame. At i = 10
                // the barrel points at EnemySwept, and the loop ends at 19 degrees after 20
                // frames.
                s_gun.transform.rotation = Quaternion.Euler(0f, i * 1f, 0f);
                Run(Frame);
            }
            PrintTargets();
            // FindObjectsOfType counts only live objects in active hierarchies, so these counts
            // drop as beams are destroyed.
            Console.WriteLine("beams alive: " + Object.FindObjectsOfType<BeamVisual>().Length);
            Run(2f);
            Console.WriteLine("after 2 s, beams alive: " + Object.FindObjectsOfType<BeamVisual>().Length
                + ", projectiles alive: " + Object.FindObjectsOfType<BeamProjectile>().Length);

            Console.WriteLine("== A projectile fires with no gun near it");
            // At x = -40 this spot is far from every target, all of which lie between x = -3 and
            // 3. It is 1 m above the floor's top face, facing straight down.
            GameObject stray = Object.Instantiate(s_beamPrefab, new Vector3(-40f, 1f, 0f), Quaternion.LookRotation(Vector3.down));
            // The null third argument is where FireGun passes the gun.
            stray.GetComponent<BallisticProjectile>().Fire(800f, Vector3.down, null);
            Run(Frame);
            // Destroy takes effect only when a frame runs, and a destroyed object compares equal
            // to null, so stray == null is checked after Run(Frame), not before.
            Console.WriteLine("stray projectile gone: " + (stray == null) + ", effects: "
                + Object.FindObjectsOfType<BeamExplosionFx>().Length + ", burst beams: " + Object.FindObjectsOfType<BeamProjectile>().Length);
            PrintTargets();
            // 540 frames pass before the yard test, so anything scheduled with Destroy or Invoke
            // within six seconds has run by then.
            Run(6f);

            Console.WriteLine("== The loose round is thrown at the stone floor of the yard");
            // The floor's top face is at y = 0, so the round's 0.03 m collider sphere just touches
            // it, 5 m behind the player.
            loose.transform.position = new Vector3(0f, 0.03f, -5f);
            // 16 m/s down and 3 m/s toward +z.
            loose.GetComponent<Rigidbody>().velocity = new Vector3(0f, -16f, 3f);
            // Read before the collision so the last line can show the change.
            float healthBefore = FVRPlayerHitbox.PlayerHealth;
            // OnCollisionEnter is delivered by hand, with one contact under the round, its normal
            // up, and the round's velocity negated as the second argument.
            loose.gameObject.SendMessage("OnCollisionEnter",
                new Collision(new[] { new ContactPoint(new Vector3(0f, 0f, -5f), Vector3.up) }, new Vector3(0f, 16f, -3f)),
                SendMessageOptions.DontRequireReceiver);
            // Counted straight after the handler returns, before Run(Frame) carries out any
            // pending Destroy.
            int beams = Object.FindObjectsOfType<BeamProjectile>().Length;
            Run(Frame);
            Console.WriteLine("round gone: " + (loose == null) + ", beams spawned by the burst: " + beams);
            PrintTargets();
            Console.WriteLine("player health: " + healthBefore + " -> " + FVRPlayerHitbox.PlayerHealth);
            PrintEffect();
        }

        static void Run(float seconds)
        {
            // Steps whole frames while t < seconds - 1e-4. The margin stops float drift in t from
            // adding one frame too many, so Run(Frame) is exactly one frame and Run(0.1f) is nine.
            for (float t = 0f; t < seconds - 1e-4f; t += Frame) Host.RunFrame(Frame);
        }

        static Material NewMaterial(string name, Color emission)
        {
            // _Mode 0, with blend One and Zero and depth writes on, gives the Standard shader's
            // opaque settings.
            var m = new Material(Shader.Find("Standard")) { name = name };
            m.SetColor("_Color", Color.white);
            m.SetColor("_EmissionColor", emission);
            m.SetFloat("_Mode", 0f);
            m.SetInt("_SrcBlend", 1);
            m.SetInt("_DstBlend", 0);
            m.SetInt("_ZWrite", 1);
            return m;
        }

        static AudioClip NewClip(string name, float seconds)
        {
            // 22050 samples per second, mono: 1.2 s gives 26460 samples. Each sample steps the
            // phase by 0.2 rad, about 702 Hz, and the amplitude falls linearly from 1 to 0 over
            // the clip.
            var data = new float[(int)(22050 * seconds)];
            for (int i = 0; i < data.Length; i++) data[i] = Mathf.Sin(i * 0.2f) * (1f - i / (float)data.Length);
            AudioClip clip = AudioClip.Create(name, data.Length, 1, 22050, false);
            clip.SetData(data, 0);
            return clip;
        }

        static GameObject Child(GameObject parent, string name, Vector3 localPos)
        {
            var go = new GameObject(name);
            // worldPositionStays is false, so the position set next is taken relative to the
            // parent.
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = localPos;
            return go;
        }

        // Assets are prefabs: parts are parented before any component is added, so nothing wakes.
        static void BuildAssets()
        {
            // The beam prefab is built first because the round prefab's BeamPrefab field points at
            // it.
            s_beamPrefab = Host.MakePrefab(new GameObject("Proj_Beam50BMG"));
            s_beamPrefab.AddComponent<BallisticProjectile>();
            var beam = s_beamPrefab.AddComponent<BeamProjectile>();
            beam.GlowMaterial = NewMaterial("BeamGlow", Color.white);
            beam.BodyMaterial = NewMaterial("BeamBody", Color.white);
            beam.CoreMaterial = NewMaterial("BeamCore", Color.white);
            beam.BlasterShots = new[] { NewClip("Blaster1", 1.2f), NewClip("Blaster2", 0.9f) };

            s_roundPrefab = Host.MakePrefab(new GameObject("Ammo_Beam50BMG"));
            GameObject glow = Child(s_roundPrefab, "Unfired", Vector3.zero);
            var renderer = glow.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = NewMaterial("BeamRound", new Color(3.5f, 0.4f, 0.3f, 1f));
            // This child renderer is the one FireGun disables on a chambered round and PrintRound
            // reads the emission from.
            s_roundPrefab.AddComponent<FVRFireArmRound>().UnfiredRenderer = renderer;
            s_roundPrefab.AddComponent<Rigidbody>().mass = 0.12f;
            s_roundPrefab.AddComponent<SphereCollider>().radius = 0.03f;
            var round = s_roundPrefab.AddComponent<VolatileRound>();
            round.BeamPrefab = s_beamPrefab;
            round.FxMaterial = NewMaterial("BeamGlowFx", Color.white);
            s_roundPrefab.AddComponent<RoundHum>();
            s_roundPrefab.AddComponent<RoundFlicker>();
            // Set last, once the round prefab exists, so the two prefabs now point at each other.
            // Instantiate remaps only references inside the cloned hierarchy, so every cloned beam
            // still points at the round prefab's VolatileRound, and every cloned round still
            // points at the beam prefab.
            beam.ExplosionSource = round;

            GameObject splode = Host.MakePrefab(new GameObject("M67_Explosion"));
            splode.AddComponent<Explosion>();
            splode.AddComponent<GrenadeExplosion>();
            splode.AddComponent<Light>().intensity = 8f;
            GameObject grenade = Host.MakePrefab(new GameObject("PinnedGrenadeM67"));
            // The grenade prefab holds the explosion prefab in SpawnOnSplode, and PrintEffect
            // later looks for objects named after that explosion.
            grenade.AddComponent<PinnedGrenade>().SpawnOnSplode.Add(splode);
            IM.OD["PinnedGrenadeM67"] = new FVRObject { ItemID = "PinnedGrenadeM67", Prefab = grenade };
        }

        static void BuildScene()
        {
            // The camera and its AudioListener stand at head height, 0.1 m behind the player's
            // hitboxes.
            var cam = new GameObject("Camera");
            cam.transform.position = new Vector3(0f, 1.7f, -0.1f);
            cam.AddComponent<Camera>();
            cam.AddComponent<AudioListener>();

            var player = new GameObject("Player");
            // Head and torso hitboxes sit at the player's x = 0, z = 0, as 0.15 m spheres at 1.7 m
            // and 1.3 m.
            foreach (var part in new[] { new KeyValuePair<string, float>("Head", 1.7f), new KeyValuePair<string, float>("Torso", 1.3f) })
            {
                GameObject box = Child(player, part.Key, new Vector3(0f, part.Value, 0f));
                box.AddComponent<SphereCollider>().radius = 0.15f;
                box.AddComponent<FVRPlayerHitbox>();
            }

            // The gun is held at the hip and points down the range (+z).
            var gun = new GameObject("Gun");
            gun.transform.position = new Vector3(0.3f, 1.3f, 0.3f);
            // The box reaches 0.25 m ahead of the gun's centre, so the muzzle at 0.3 m sits just
            // past its front face.
            gun.AddComponent<BoxCollider>().size = new Vector3(0.06f, 0.15f, 0.5f);
            s_gun = gun.AddComponent<FVRFireArm>();
            s_gun.IsHeld = true;
            s_gun.MuzzlePos = Child(gun, "Muzzle", new Vector3(0f, 0f, 0.3f)).transform;

            // The range: two enemies in a line, a third the turning beam sweeps over, a friend,
            // a turret, a prop, a wall and one more enemy behind it.
            AddSosig("Enemy", 1, new Vector3(0.3f, 0f, 10f));
            AddSosig("EnemyBehind", 1, new Vector3(0.3f, 0f, 14f));
            // This enemy stands 10 degrees right of +z and 12 m from (0.3, 0.6), where the muzzle
            // starts: about x = 2.38, z = 12.42. The turning loop sweeps the barrel across it.
            AddSosig("EnemySwept", 1, new Vector3(0.3f + 12f * Mathf.Sin(10f * Mathf.Deg2Rad), 0f, 0.6f + 12f * Mathf.Cos(10f * Mathf.Deg2Rad)));
            AddSosig("Friend", 0, new Vector3(-3f, 0f, 10f));
            AddMeater("Turret", new Vector3(0.3f, 0f, 18f));
            AddProp("Watermelon", new Vector3(0.3f, 1.3f, 22f));
            // The wall is 12 m wide, 4 m high and 0.5 m thick. It spans z 25.75 to 26.25, between
            // the watermelon at 22 and EnemyPastWall at 30.
            AddWall("RangeWall", new Vector3(0f, 2f, 26f), new Vector3(12f, 4f, 0.5f));
            AddSosig("EnemyPastWall", 1, new Vector3(0.3f, 0f, 30f));

            // The yard behind the player, where the round is thrown.
            AddSosig("YardEnemy", 1, new Vector3(2f, 0f, -7f));
            AddSosig("YardFriend", 0, new Vector3(-2f, 0f, -7f));
            AddMeater("YardTurret", new Vector3(0f, 0f, -9f));
            AddProp("Barrel", new Vector3(3f, 0.5f, -4f));
            AddCrate("Crate", new Vector3(-3f, 0.3f, -5f));
            // The floor is 200 m square with its top face at y = 0, which every target's feet
            // stand on.
            AddWall("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
        }

        static void AddSosig(string name, int iff, Vector3 feet)
        {
            var go = new GameObject(name);
            go.transform.position = feet;
            var sosig = go.AddComponent<Sosig>();
            sosig.IFF = iff;
            // The torso box spans 0.2 m to 2.0 m above the feet, so the muzzle height of 1.3 m
            // passes through it.
            GameObject torso = Child(go, "Torso", new Vector3(0f, 1.1f, 0f));
            torso.AddComponent<BoxCollider>().size = new Vector3(0.5f, 1.8f, 0.5f);
            torso.AddComponent<SosigLink>().S = sosig;
            s_sosigs.Add(sosig);
        }

        static void AddMeater(string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            var meater = go.AddComponent<AutoMeater>();
            GameObject core = Child(go, "Core", new Vector3(0f, 1.1f, 0f));
            // The core box spans 0.7 m to 1.5 m up, which also takes in 1.3 m.
            core.AddComponent<BoxCollider>().size = new Vector3(0.6f, 0.8f, 0.6f);
            var zone = core.AddComponent<AutoMeaterHitZone>();
            zone.M = meater;
            meater.TerminalHitZone = zone;
            s_meaters.Add(meater);
        }

        static void AddProp(string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.4f);
            s_props.Add(go.AddComponent<DamageableProp>());
        }

        static void AddCrate(string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = new Vector3(0.6f, 0.6f, 0.6f);
            var body = go.AddComponent<Rigidbody>();
            body.mass = 8f;
            s_crates.Add(body);
        }

        static void AddWall(string name, Vector3 at, Vector3 size)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = size;
        }

        // As the gun does: the bullet at the muzzle, Fire along the barrel, the chambered round spent.
        static void FireGun()
        {
            Transform muzzle = s_gun.MuzzlePos;
            GameObject shot = Object.Instantiate(s_beamPrefab, muzzle.position, muzzle.rotation);
            shot.GetComponent<BallisticProjectile>().Fire(800f, muzzle.forward, s_gun);
            FVRFireArmRound chambered = Object.Instantiate(s_roundPrefab.GetComponent<FVRFireArmRound>(), muzzle.position, muzzle.rotation);
            // worldPositionStays keeps the round where it was made, while from now on it follows
            // the gun, through the turning loop too.
            chambered.transform.SetParent(s_gun.transform, true);
            chambered.UnfiredRenderer.enabled = false;
        }

        static void PrintRound(FVRFireArmRound round)
        {
            // BuildAssets adds no AudioSource to the round prefab, so the round's own components
            // must have added one by now. Without it, hum is null and the format call below
            // throws.
            AudioSource hum = round.GetComponent<AudioSource>();
            var block = new MaterialPropertyBlock();
            round.UnfiredRenderer.GetPropertyBlock(block);
            Console.WriteLine(string.Format("hum: playing {0}, volume {1:F2}, pitch {2:F2}, clip {3:F1} s; flicker emission {4}",
                hum.isPlaying, hum.volume, hum.pitch, hum.clip.length, block.GetColor("_EmissionColor")));
        }

        // Prints what happened to the targets since the last call.
        static void PrintTargets()
        {
            // Each kind of target has its own sign of change: vaporised, dead, hit at least once,
            // or moving at all.
            foreach (Sosig s in s_sosigs)
                if (s.IsVaporized && s_reported.Add(s)) Console.WriteLine("  " + s.name + " (IFF " + s.IFF + ") vaporised by IFF " + s.VaporizedByIFF);
            foreach (AutoMeater m in s_meaters)
                if (m.IsDead && s_reported.Add(m)) Console.WriteLine("  " + m.name + " wrecked");
            foreach (DamageableProp p in s_props)
                if (p.HitCount > 0 && s_reported.Add(p)) Console.WriteLine("  " + p.name + " hit " + p.HitCount + "x, damage " + p.DamageTaken + (p.IsBroken ? ", broken" : ""));
            // Any non-zero velocity counts, so a crate that was only nudged is still reported.
            foreach (Rigidbody c in s_crates)
                if (c.velocity.sqrMagnitude > 0f && s_reported.Add(c)) Console.WriteLine("  " + c.name + " pushed to " + c.velocity + " m/s");
        }

        static void PrintEffect()
        {
            foreach (BeamExplosionFx fx in Object.FindObjectsOfType<BeamExplosionFx>())
            {
                Transform t = fx.transform;
                var names = new List<string>();
                for (int i = 0; i < t.childCount; i++) names.Add(t.GetChild(i).name);
                // GroupBy keeps first-appearance order and counts equal names, so children named
                // Spark, Spark, Smoke print as 2 Spark, 1 Smoke.
                Console.WriteLine("effect at " + t.position + ": " + string.Join(", ", names.GroupBy(n => n).Select(g => g.Count() + " " + g.Key)));
                // GetComponentsInChildren also returns a Light on the effect's own object.
                foreach (Light l in fx.GetComponentsInChildren<Light>())
                    Console.WriteLine(string.Format("  light {0}: range {1:F0}, intensity {2:F1}", l.name, l.range, l.intensity));
                AudioSource boom = fx.GetComponent<AudioSource>();
                Console.WriteLine(string.Format("  boom: playing {0}, {1:F1} s", boom.isPlaying, boom.clip.length));
            }
            // Clones are named M67_Explosion(Clone), and the prefab shares that prefix, so this
            // listing relies on searches leaving prefabs out. The count shows 2 while both damage
            // components are still on the clone.
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>().Where(g => g.name.StartsWith("M67_Explosion")))
                Console.WriteLine("game explosion " + go.name + " spawned; damage parts left: "
                    + (go.GetComponents<Explosion>().Length + go.GetComponents<GrenadeExplosion>().Length));
        }
    }
}
