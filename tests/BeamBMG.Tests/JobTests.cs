// One short test per job of the mod, on scenes as the example builds them (the rules are in the *RuleTests files).
using System.Linq;
using BeamBMG;
using FistVR;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BeamBMG.Tests
{
    /// <summary>
    /// A new instance is built for each test, so the SceneTest constructor resets the scene first.
    /// Checks such as round == null rely on UnityEngine.Object's overloaded equality, which reports
    /// a destroyed object as null.
    /// </summary>
    public class JobTests : SceneTest
    {
        /// <summary>
        /// Each call makes a fresh beam prefab and a fresh round prefab through RoundPrefab, so the
        /// beam's ExplosionSource always points back at this round's prefab.
        /// </summary>
        static VolatileRound LiveRound(Vector3 at)
        {
            return LooseRound(RoundPrefab(BeamPrefab()), at);
        }

        // A live round without its burst beams, so only the blast acts.
        static VolatileRound BlastOnly()
        {
            // A height of 0.03 equals the round's SphereCollider radius set in RoundPrefab, so the
            // sphere's lowest point is at y = 0.
            VolatileRound round = LiveRound(new Vector3(0f, 0.03f, 0f));
            round.BeamPrefab = null;
            return round;
        }

        [Fact]
        public void ThrownRoundGoesOff()
        {
            VolatileRound round = LiveRound(new Vector3(0f, 0.03f, 0f));
            // Half a second of frames passes before the impact, and only then does the 20 m/s hit
            // along +y land.
            Run(0.5f);
            Hit(round, 20f, Vector3.zero, Vector3.up);
            Run(Frame);
            // One frame after the hit, the round instance is expected to be destroyed and an
            // explosion effect to exist.
            Assert.True(round == null);
            Assert.NotNull(Object.FindObjectOfType<BeamExplosionFx>());
        }

        [Fact]
        public void BlastVaporisesWrecksDamagesPushes()
        {
            // Both teams (IFF 0 and 1) stand 3 m from the origin, so the blast is expected to
            // vaporise friend and foe alike.
            Sosig friend = AddSosig(0, new Vector3(3f, 0f, 0f));
            Sosig enemy = AddSosig(1, new Vector3(-3f, 0f, 0f));
            AutoMeater meater = AddMeater(new Vector3(0f, 0f, 3f));
            Sosig far = AddSosig(1, new Vector3(0f, 0f, 7f));          // beyond VaporizeRadius
            // The prop at 6 m and the 8 kg crate at -6 m are outside the vaporising reach but
            // still in range for damage and push; the crate moving toward -x means it was pushed
            // away from the origin.
            DamageableProp prop = AddProp(new Vector3(6f, 0.25f, 0f));
            Rigidbody crate = AddCrate(new Vector3(-6f, 0.25f, 0f), 8f);

            BlastOnly().Explode(Vector3.zero, Vector3.up);

            Assert.True(friend.IsVaporized && enemy.IsVaporized);
            Assert.True(meater.IsDead);
            Assert.False(far.IsVaporized);
            Assert.True(prop.DamageTaken > 0f);
            Assert.True(crate.velocity.x < 0f);
        }

        [Fact]
        public void BlastHurtsPlayer()
        {
            // The near hitbox is about 1.41 m from the blast at (1, 1, 0), and the far one is 20 m
            // away. PlayerHealth is static, which is why the constructor restores it before each
            // test.
            FVRPlayerHitbox near = AddHitbox(new Vector3(1f, 1f, 0f));
            FVRPlayerHitbox away = AddHitbox(new Vector3(0f, 1f, 20f));
            BlastOnly().Explode(Vector3.zero, Vector3.up);
            Assert.True(FVRPlayerHitbox.PlayerHealth < FVRPlayerHitbox.MaxPlayerHealth);
            Assert.True(near.DamageTaken > 0f);
            Assert.Equal(0f, away.DamageTaken);
        }

        [Fact]
        public void BurstBeamsCutFriendsOutsideBlast()
        {
            VolatileRound round = LiveRound(new Vector3(0f, 0.03f, 0f));
            // Setting both bounds to 6 removes the random spread, so exactly six burst beams are
            // expected.
            round.MinBeams = round.MaxBeams = 6;
            // A wide, flat friendly Sosig overhead: every beam leaves upward and crosses it.
            Sosig friend = AddSosig(0, new Vector3(0f, 6f, 0f));
            // The torso collider sits 1 m above the feet, at y = 7, and this widens it into a 100
            // m by 0.5 m sheet that any upward beam must cross.
            friend.GetComponentsInChildren<BoxCollider>()[0].size = new Vector3(100f, 0.5f, 100f);

            round.Explode(Vector3.zero, Vector3.up);
            // The six beams exist right after Explode, but the cut lands only after two frames
            // have run.
            Assert.Equal(6, Object.FindObjectsOfType<BeamProjectile>().Length);
            Assert.False(friend.IsVaporized);                    // out of the blast's reach
            Run(2 * Frame);
            Assert.True(friend.IsVaporized);
        }

        [Fact]
        public void ExplosionFxBuildsPlaysAndEnds()
        {
            BeamExplosionFx.Spawn(Vector3.zero, Vector3.up, RoundPrefab(BeamPrefab()));
            var fx = Object.FindObjectOfType<BeamExplosionFx>();
            // The true argument also counts renderers on inactive objects, so all 39 parts are
            // expected even if some start hidden.
            Assert.Equal(39, fx.GetComponentsInChildren<MeshRenderer>(true).Length);
            Assert.Equal(new[] { "Embers", "Sparks" },
                fx.GetComponentsInChildren<ParticleSystem>().Where(p => p.isPlaying).Select(p => p.name).OrderBy(n => n));
            Light[] lights = fx.GetComponentsInChildren<Light>();
            Assert.Equal(3, lights.Length);
            Assert.True(fx.GetComponent<AudioSource>().isPlaying);
            // Run(0.1f) is 9 frames, Run(4.8f) is 432 and Run(0.2f) is 18. The effect is therefore
            // still alive at 441 frames (4.9 s) and gone by 459 frames (5.1 s).
            Run(0.1f);
            Assert.All(lights, l => Assert.True(l.intensity > 0f));
            Run(4.8f);
            Assert.True(fx != null);
            Run(0.2f);
            Assert.True(fx == null);
        }

        [Fact]
        public void GameExplosionSpawnsStripped()
        {
            GrenadeInCatalogue("PinnedGrenadeM67");
            DamageableProp prop = AddProp(new Vector3(1f, 0f, 0f));
            // The spawn call is expected to return 1 for the one catalogued grenade id.
            Assert.Equal(1, GameExplosion.Spawn(Vector3.zero, 0, "PinnedGrenadeM67"));
            // StartsWith accepts any suffix that Instantiate adds to the clone's name. Single also
            // fails the test if more than one copy appears.
            GameObject copy = Object.FindObjectsOfType<GameObject>().Single(g => g.name.StartsWith("GrenadeSplode"));
            Assert.Null(copy.GetComponent<Explosion>());
            Assert.Null(copy.GetComponent<GrenadeExplosion>());
            // With both explosion components removed, three frames pass and the prop must record
            // no hits, so the copy is only for show.
            Run(3 * Frame);
            Assert.Equal(0, prop.HitCount);
        }

        [Fact]
        public void GunBeamCutsLineAndStopsAtWall()
        {
            // The muzzle is at (0, 1, 0.3), which puts the beam at y = 1, inside the 0 to 2 m span
            // of each torso and core collider. The targets are lined up along +z at 5, 8, 11 and
            // 14 m, then the wall at 17 m and one more Sosig at 20 m.
            FVRFireArm gun = AddGun(new Vector3(0f, 1f, 0f));
            Sosig enemy = AddSosig(1, new Vector3(0f, 0f, 5f));
            Sosig behind = AddSosig(1, new Vector3(0f, 0f, 8f));
            AutoMeater meater = AddMeater(new Vector3(0f, 0f, 11f));
            DamageableProp prop = AddProp(new Vector3(0f, 1f, 14f));
            AddWall(new Vector3(0f, 1f, 17f), new Vector3(4f, 4f, 0.5f));
            Sosig pastWall = AddSosig(1, new Vector3(0f, 0f, 20f));

            Fire(BeamPrefab(), gun);
            Run(0.3f);

            Assert.True(enemy.IsVaporized && behind.IsVaporized);
            Assert.True(meater.IsDead);
            // The prop is expected to take exactly one hit, even though the beam goes on existing
            // for several frames.
            Assert.Equal(1, prop.HitCount);
            Assert.False(pastWall.IsVaporized);
        }

        [Fact]
        public void TurningBeamCutsWhatItSweeps()
        {
            FVRFireArm gun = AddGun(new Vector3(0f, 1f, 0f));
            float a = 10f * Mathf.Deg2Rad;
            // With a = 10°, the Sosig sits at about (1.74, 0, 10.85), which is 10 m from (0, 0, 1)
            // and 10° off the +z aim. At that range the 0.5 m torso covers only about ±1.4°, so
            // neither the starting aim nor the 16° aim meets it.
            Sosig swept = AddSosig(1, new Vector3(10f * Mathf.Sin(a), 0f, 1f + 10f * Mathf.Cos(a)));
            Fire(BeamPrefab(), gun);
            Run(2 * Frame);
            Assert.False(swept.IsVaporized);
            // One jump past it: only the rays through the swept arc can find it.
            gun.transform.rotation = Quaternion.Euler(0f, 16f, 0f);
            Run(Frame);
            Assert.True(swept.IsVaporized);
        }

        [Fact]
        public void GunlessShotExplodesInPlace()
        {
            BeamProjectile prefab = BeamPrefab();
            // The returned round is not used; the call only wires the beam prefab's
            // ExplosionSource, which a shot needs to blow up in place.
            RoundPrefab(prefab);
            BeamProjectile stray = Object.Instantiate(prefab, new Vector3(0f, 5f, 0f), Quaternion.LookRotation(Vector3.down));
            // A null shooter models a shot with no gun behind it.
            stray.GetComponent<BallisticProjectile>().Fire(800f, Vector3.down, null);
            Run(Frame);
            Assert.True(stray == null);
            Assert.NotNull(Object.FindObjectOfType<BeamExplosionFx>());
            Assert.NotEmpty(Object.FindObjectsOfType<BeamProjectile>());
            // Burst beams are expected to appear while no BeamVisual is built, so the stray shot
            // gets no beam visual.
            Assert.Empty(Object.FindObjectsOfType<BeamVisual>());
        }

        [Fact]
        public void BeamVisualBuildsThenEnds()
        {
            BeamProjectile prefab = BeamPrefab();
            prefab.BeamLifetime = 0.3f;
            BeamProjectile shot = Fire(prefab, AddGun(new Vector3(0f, 1f, 0f)));
            Run(Frame);
            var visual = Object.FindObjectOfType<BeamVisual>();
            // Ten mesh parts are expected, plus one BeamLight and PathLightCount path lights.
            Assert.Equal(10, visual.GetComponentsInChildren<MeshRenderer>(true).Length);
            Light[] lights = visual.GetComponentsInChildren<Light>(true);
            Assert.Equal(1 + prefab.PathLightCount, lights.Length);
            Light beamLight = lights.Single(l => l.name == "BeamLight");
            // After 15 frames, about 0.167 s of the 0.3 s lifetime, the light should already be
            // dimmer than its configured intensity.
            Run(0.15f);
            Assert.True(beamLight.intensity < prefab.LightIntensity);
            Assert.True(visual != null && shot != null);
            // The run totals 1 + 14 + 18 = 33 frames, about 0.367 s, which is past BeamLifetime.
            Run(0.2f);
            // The projectile's own timer runs a second longer: the visual took it along.
            Assert.True(visual == null && shot == null);
        }

        [Fact]
        public void HumFadesAndBendsWithMotion()
        {
            // The listener stands 10 m down +z at the round's height, so the round's later steps
            // along +z move it toward the listener.
            new GameObject("Ears").AddComponent<AudioListener>().transform.position = new Vector3(0f, 1f, 10f);
            VolatileRound round = LiveRound(new Vector3(0f, 1f, 0f));
            AudioSource hum = round.GetComponent<AudioSource>();
            Run(0.2f);
            Assert.True(hum.isPlaying);
            Assert.Equal(round.GetComponent<RoundHum>().Volume, hum.volume, 3);
            // While the round is at rest, the pitch is expected to stay at 1.
            Assert.Equal(1f, hum.pitch, 3);
            // Moving 0.05 m per 1/90 s frame is 4.5 m/s toward the listener, and that approach is
            // expected to raise the pitch above 1.2.
            for (int i = 0; i < 10; i++) { round.transform.position += new Vector3(0f, 0f, 0.05f); Run(Frame); }
            Assert.True(hum.pitch > 1.2f);
            // Hiding the round's renderer is expected to fade the hum to zero and stop it within
            // 0.2 s.
            round.GetComponent<FVRFireArmRound>().UnfiredRenderer.enabled = false;
            Run(0.2f);
            Assert.Equal(0f, hum.volume);
            Assert.False(hum.isPlaying);
        }

        [Fact]
        public void FlickerVariesEmissionAndClears()
        {
            VolatileRound round = LiveRound(Vector3.zero);
            Renderer target = round.GetComponent<FVRFireArmRound>().UnfiredRenderer;
            Color base0 = target.sharedMaterial.GetColor("_EmissionColor");
            var block = new MaterialPropertyBlock();
            var seen = new System.Collections.Generic.List<Color>();
            for (int i = 0; i < 20; i++)
            {
                Run(Frame);
                target.GetPropertyBlock(block);
                Color c = block.GetColor("_EmissionColor");
                // NewMaterial sets the emission to (2, 0.5, 0.5), so every flickered colour must
                // keep r/g = 4.
                Assert.Equal(base0.r / base0.g, c.r / c.g, 3);      // the material's own hue, scaled
                seen.Add(c);
            }
            Assert.Contains(seen, c => Mathf.Abs(c.r - base0.r) > 0.01f);
            Assert.True(seen.Distinct().Count() > 2);
            // No frame runs after disabling the component, so the property block must be cleared
            // at the moment it is disabled.
            round.GetComponent<RoundFlicker>().enabled = false;
            block = new MaterialPropertyBlock();
            target.GetPropertyBlock(block);
            Assert.True(block.isEmpty);
        }

        [Fact]
        public void NearestHitbox()
        {
            AddHitbox(new Vector3(0f, 1f, 0f));
            FVRPlayerHitbox head = AddHitbox(new Vector3(0f, 2f, 0f));
            AddHitbox(new Vector3(5f, 0f, 0f));
            float d;
            // Seen from y = 2.4, the hitbox at y = 2 is 0.4 away, the one at y = 1 is 1.4 away,
            // and the one at (5, 0, 0) is farther still.
            Assert.Same(head, PlayerHarm.Nearest(new Vector3(0f, 2.4f, 0f), out d));
            Assert.Equal(0.4f, d, 3);
            // Losing a hitbox refreshes the cached list, which then holds one added since.
            FVRPlayerHitbox added = AddHitbox(new Vector3(0f, 2.5f, 0f));
            Object.Destroy(head.gameObject);
            // Object.Destroy takes effect only at the end of a frame in Unity, so one frame runs
            // before the query.
            Run(Frame);
            Assert.Same(added, PlayerHarm.Nearest(new Vector3(0f, 2.4f, 0f), out d));
            Assert.Equal(0.1f, d, 3);
        }
    }
}
