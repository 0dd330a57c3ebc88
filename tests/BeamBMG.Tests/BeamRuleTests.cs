using System.Linq;
using BeamBMG;
using FistVR;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BeamBMG.Tests
{
    // The rules the beam, explosion-effect and game-explosion jobs rest on. The gun sits at GunAt
    // aiming +z; its muzzle (the beam's origin) is at (0, 1, 0.3).
    public class BeamRuleTests : SceneTest
    {
        static readonly Vector3 GunAt = new Vector3(0f, 1f, 0f);
        /// <summary>
        /// Ahead lies 2.7 m past the muzzle on the beam's line, where the prop, wall or crate under
        /// test goes; SosigBehind stands beyond it at z 6.
        /// </summary>
        static readonly Vector3 Ahead = new Vector3(0f, 1f, 3f);

        /// <summary>
        /// Fires one beam from a new gun at GunAt, then advances the clock 0.1 s so the beam acts.
        /// </summary>
        static void Shoot(BeamProjectile prefab)
        {
            Fire(prefab, AddGun(GunAt));
            Run(0.1f);
        }

        static Sosig SosigBehind()
        {
            return AddSosig(1, new Vector3(0f, 0f, 6f));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BeamSparesOwnIffUnlessHurtEveryone(bool hurtEveryone)
        {
            BeamProjectile prefab = BeamPrefab();
            // The bullet's Source_IFF sets the beam's team: 2 matches the friend but not the
            // enemy, so the enemy's VaporizedByIFF must come back as 2.
            prefab.GetComponent<BallisticProjectile>().Source_IFF = 2;
            prefab.HurtEveryone = hurtEveryone;
            Sosig friend = AddSosig(2, new Vector3(0f, 0f, 4f));
            Sosig enemy = AddSosig(1, new Vector3(0f, 0f, 8f));
            Shoot(prefab);
            Assert.Equal(hurtEveryone, friend.IsVaporized);
            // A spared friend still lets the beam through to the enemy behind it.
            Assert.True(enemy.IsVaporized);
            Assert.Equal(2, enemy.VaporizedByIFF);
        }

        // A prop (PierceDamageables) or a wall (PierceWorld) between the gun and a Sosig.
        [Theory]
        [InlineData(true, true)]
        [InlineData(true, false)]
        [InlineData(false, true)]
        [InlineData(false, false)]
        public void BeamPiercesPropOrWallByFlag(bool prop, bool pierce)
        {
            BeamProjectile prefab = BeamPrefab();
            DamageableProp target = null;
            if (prop)
            {
                prefab.PierceDamageables = pierce;
                target = AddProp(Ahead);
            }
            else
            {
                prefab.PierceWorld = pierce;
                AddWall(Ahead, new Vector3(4f, 4f, 0.3f));
            }
            Sosig behind = SosigBehind();
            Shoot(prefab);
            Assert.Equal(pierce, behind.IsVaporized);
            // Damaged once, though the beam sweeps over it every frame.
            if (prop) Assert.Equal(1, target.HitCount);
        }

        /// <summary>
        /// Only mass, kinematic and held decide whether the crate blocks the beam; through says
        /// whether the Sosig behind it is reached.
        /// </summary>
        [Theory]
        [InlineData(1f, false, false, true)]   // light loose clutter
        [InlineData(5f, false, false, false)]  // heavy loose body
        [InlineData(1f, true, false, false)]   // light but kinematic: part of the world
        [InlineData(5f, false, true, true)]    // heavy but held in a hand
        public void BeamIgnoresLightClutterAndHeldItems(float mass, bool kinematic, bool held, bool through)
        {
            Rigidbody body = AddCrate(Ahead, mass);
            body.isKinematic = kinematic;
            if (held) body.gameObject.AddComponent<FVRPhysicalObject>().IsHeld = true;
            Sosig behind = SosigBehind();
            Shoot(BeamPrefab());
            Assert.Equal(through, behind.IsVaporized);
        }

        // The terminal zone ignores damage once destroyed, so a second, intact zone shows whether
        // the beam still strikes the dead turret.
        [Fact]
        public void BeamSkipsDeadAutoMeater()
        {
            AutoMeater meater = AddMeater(new Vector3(0f, 0f, 5f));
            // The arm zone points at the turret but is not its TerminalHitZone, so destroying it
            // could never kill the turret; only its Life shows whether it was struck.
            GameObject arm = Child(meater.gameObject, "Arm", new Vector3(1f, 1f, 0f));
            arm.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.4f);
            var armZone = arm.AddComponent<AutoMeaterHitZone>();
            armZone.M = meater;
            BeamProjectile prefab = BeamPrefab();
            FVRFireArm gun = AddGun(GunAt);
            Fire(prefab, gun);
            Run(2f);
            Assert.True(meater.IsDead);
            float life = armZone.Life;

            // The second shot comes from x 1, the side the arm was placed on, so an unchanged arm
            // Life means the beam passed over the dead turret.
            gun.transform.position = new Vector3(1f, 1f, 0f);
            Fire(prefab, gun);
            Run(0.1f);
            Assert.Equal(life, armZone.Life);
        }

        // Raycasts don't report a collider that contains the muzzle; HitNearMuzzle must.
        [Fact]
        public void BeamHitsSosigTouchingMuzzle()
        {
            // z 0.3 is the muzzle's own depth, which puts the Sosig at the beam's origin.
            Sosig touching = AddSosig(1, new Vector3(0f, 0f, 0.3f));
            Shoot(BeamPrefab());
            Assert.True(touching.IsVaporized);
        }

        [Fact]
        public void BeamZeroesBulletDamage()
        {
            // Checked straight after Instantiate, with no Fire and no frame run, so the bullet is
            // zeroed as soon as the beam is created.
            BeamProjectile shot = Object.Instantiate(BeamPrefab(), Vector3.zero, Quaternion.identity);
            var bullet = shot.GetComponent<BallisticProjectile>();
            float[] dams = { bullet.Dam_Blunt, bullet.Dam_Piercing, bullet.Dam_Cutting,
                bullet.Dam_TotalKinetic, bullet.Dam_Thermal, bullet.Dam_TotalEnergetic };
            // With every damage field and both layer masks at 0 and the component disabled, the
            // bullet neither deals damage nor moves in its own Update.
            Assert.All(dams, d => Assert.Equal(0f, d));
            Assert.Equal(0, bullet.LM_Hit.value);
            Assert.Equal(0, bullet.LM_Damage.value);
            Assert.False(bullet.enabled);
        }

        // Fire along a direction `angle` degrees off the muzzle; a Sosig waits on each line.
        [Theory]
        [InlineData(5f, true)]
        [InlineData(20f, false)]
        public void BeamTakesBulletForwardWithinTenDegrees(float angle, bool used)
        {
            // The tilted Sosig sits where the tilted shot crosses z 10, 9.7 m past the muzzle. At
            // 5 degrees the tangent is about 0.0875, so it stands 0.85 m to the side; at 20
            // degrees it is about 0.364, so 3.53 m.
            float offset = 9.7f * (float)System.Math.Tan(angle * System.Math.PI / 180.0);
            Sosig straight = AddSosig(1, new Vector3(0f, 0f, 10f));
            Sosig tilted = AddSosig(1, new Vector3(offset, 0f, 10f));
            FVRFireArm gun = AddGun(GunAt);
            Transform muzzle = gun.MuzzlePos;
            BeamProjectile shot = Object.Instantiate(BeamPrefab(), muzzle.position, muzzle.rotation);
            // A positive Euler y turns +z toward +x, matching the positive offset; 800 is the
            // muzzle speed.
            shot.GetComponent<BallisticProjectile>().Fire(800f, Quaternion.Euler(0f, angle, 0f) * Vector3.forward, gun);
            Run(0.1f);
            // Within ten degrees the beam follows the bullet and reaches only the tilted Sosig;
            // past that it keeps the muzzle's forward and reaches only the straight one.
            Assert.Equal(used, tilted.IsVaporized);
            Assert.Equal(!used, straight.IsVaporized);
        }

        // A burst beam (ConfigureBurst), or a gun beam set to HurtPlayer that sweeps every frame.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void HurtPlayerBeamHurtsOnce(bool burst)
        {
            FVRPlayerHitbox box = AddHitbox(new Vector3(0f, 1f, 5f));
            BeamProjectile prefab = BeamPrefab();
            if (burst)
            {
                BeamProjectile beam = Object.Instantiate(prefab, GunAt, Quaternion.identity);
                beam.ConfigureBurst(GunAt, Vector3.forward, 1f, 0.5f, 100f, 70f, false, 1f);
            }
            else
            {
                prefab.HurtPlayer = true;
                prefab.PlayerDamage = 70f;
                Fire(prefab, AddGun(GunAt));
            }
            // A full second would add up damage if the beam hurt the player on every sweep;
            // exactly 70, the PlayerDamage or the 70f passed to ConfigureBurst, means a single
            // hit.
            Run(1f);
            Assert.Equal(70f, box.DamageTaken);
        }

        // Calls made before content loads must not use up the three attempts.
        [Fact]
        public void GameExplosionWaitsForContentThenUsesDefaultItem()
        {
            // Four misses with an empty catalogue, one more than the limit, still leave Spawn able
            // to succeed once the grenade is catalogued; a null item falls back to
            // PinnedGrenadeM67.
            for (int i = 0; i < 4; i++) Assert.Equal(0, GameExplosion.Spawn(Vector3.zero, 0, ""));
            GrenadeInCatalogue("PinnedGrenadeM67");
            Assert.Equal(1, GameExplosion.Spawn(Vector3.zero, 0, null));
        }

        [Fact]
        public void GameExplosionGivesUpAfterThreeMisses()
        {
            GrenadeInCatalogue("Other");
            // With content loaded but only "Other" catalogued, the three calls miss, and the
            // fourth fails even after PinnedGrenadeM67 is added, because the spawner has given up.
            for (int i = 0; i < 3; i++) Assert.Equal(0, GameExplosion.Spawn(Vector3.zero, 0, ""));
            GrenadeInCatalogue("PinnedGrenadeM67");
            Assert.Equal(0, GameExplosion.Spawn(Vector3.zero, 0, ""));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ExplosionFxLightsDieAndPuffsNeedFxMaterial(bool withFx)
        {
            VolatileRound round = LooseRound(RoundPrefab(BeamPrefab()), new Vector3(0f, 5f, 0f));
            // The round hands its settings, FxMaterial among them, to Spawn; clearing FxMaterial
            // is the case without puffs.
            if (!withFx) round.FxMaterial = null;
            BeamExplosionFx.Spawn(Vector3.zero, Vector3.up, round);
            BeamExplosionFx fx = Object.FindObjectOfType<BeamExplosionFx>();
            // At 0.5 s all three light tiers still shine, while the Fire and Smoke children and
            // any ParticleSystem appear only when an FxMaterial is set.
            Run(0.5f);
            Light[] lights = fx.GetComponentsInChildren<Light>(true);
            Assert.Equal(3, lights.Length);
            Assert.All(lights, l => Assert.True(l.enabled && l.intensity > 0f));
            int puffs = fx.GetComponentsInChildren<Transform>(true)
                .Count(t => t.gameObject.name == "Fire" || t.gameObject.name == "Smoke");
            Assert.Equal(withFx, puffs > 0);
            Assert.Equal(withFx, fx.GetComponentsInChildren<ParticleSystem>(true).Length > 0);
            // The stub AudioSource never finishes a clip, so this only shows that Play was called
            // with a clip set.
            Assert.True(fx.GetComponent<AudioSource>().isPlaying);

            // By 1.2 s in total every light has been switched off.
            Run(0.7f);
            Assert.NotNull(fx);
            Assert.All(lights, l => Assert.False(l.enabled));
        }

        // Every tier, the flash too, is scaled from ExplosionLightIntensity, so 0 turns them all off.
        [Fact]
        public void ExplosionFxLightsFollowIntensitySetting()
        {
            VolatileRound round = LooseRound(RoundPrefab(BeamPrefab()), new Vector3(0f, 5f, 0f));
            round.ExplosionLightIntensity = 0f;
            BeamExplosionFx.Spawn(Vector3.zero, Vector3.up, round);
            Run(0.1f);
            Assert.All(Object.FindObjectOfType<BeamExplosionFx>().GetComponentsInChildren<Light>(),
                l => Assert.Equal(0f, l.intensity));
        }
    }
}
