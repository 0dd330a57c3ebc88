using System.Reflection;
using BeamBMG;
using FistVR;
using UnityEngine;
using Xunit;

namespace BeamBMG.Tests
{
    // The rules the round, blast and player-harm jobs rest on: when a round may go off, and what its blast spares.
    public class RoundRuleTests : SceneTest
    {
        // A live round with no burst beams, so only the blast and the player harm act.
        static VolatileRound Round(Vector3 at)
        {
            VolatileRound prefab = RoundPrefab(BeamPrefab());
            prefab.BeamPrefab = null;
            return LooseRound(prefab, at);
        }

        // Hits the round and lets the frame end; true when it went off (destroyed).
        static bool Goes(VolatileRound round, float speed)
        {
            Hit(round, speed, round.transform.position, Vector3.up);
            Run(Frame);
            return round == null;
        }

        // Blast centre: the round at (0,1,0) bursts off a floor, 5 cm up.
        static readonly Vector3 Centre = new Vector3(0f, 1.05f, 0f);

        static VolatileRound Burst(float playerBlastDamage = 100000f)
        {
            VolatileRound round = Round(new Vector3(0f, 1f, 0f));
            round.PlayerBlastDamage = playerBlastDamage;
            round.Explode(new Vector3(0f, 1f, 0f), Vector3.up);
            return round;
        }

        [Theory]
        [InlineData(2f, 7f, 14f, 1f, 0f)]        // at MinImpactSpeed: never
        [InlineData(2.5f, 7f, 14f, 1f, 0.05f)]   // just above it
        [InlineData(4.5f, 7f, 14f, 1f, 0.25f)]
        [InlineData(7f, 7f, 14f, 1f, 0.5f)]      // HalfChanceSpeed
        [InlineData(10.5f, 7f, 14f, 1f, 0.75f)]
        [InlineData(14f, 7f, 14f, 1f, 1f)]       // FullChanceSpeed
        [InlineData(30f, 7f, 14f, 1f, 1f)]       // beyond it stays certain
        [InlineData(14f, 7f, 14f, 0.6f, 0.6f)]   // capped by MaxChance
        [InlineData(8f, 7f, 7f, 1f, 1f)]         // Full == Half: floored just above Half, not a 0-wide range
        [InlineData(2.005f, 2f, 14f, 1f, 0.25f)] // Half == Min: floored 0.01 above Min
        public void ChanceForSpeed(float speed, float half, float full, float max, float expected)
        {
            var round = new GameObject("Round").AddComponent<VolatileRound>();
            round.HalfChanceSpeed = half;
            round.FullChanceSpeed = full;
            round.MaxChance = max;
            MethodInfo m = typeof(VolatileRound).GetMethod("ChanceForSpeed", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.Equal(expected, (float)m.Invoke(round, new object[] { speed }), 3);
        }

        // Each blocked hit does nothing and, with the block lifted, a certain hit at once goes off
        // (so no block starts the 0.1 s re-roll pause).
        [Theory]
        [InlineData("grace")]
        [InlineData("held")]
        [InlineData("kinematic")]
        [InlineData("gun")]
        [InlineData("fired")]
        [InlineData("slow")]
        public void BlockedHitDoesNothing(string why)
        {
            VolatileRound round = Round(new Vector3(0f, 0.03f, 0f));
            var cartridge = round.GetComponent<FVRFireArmRound>();
            Run(why == "grace" ? 0.2f : 0.5f);
            if (why == "held") cartridge.IsHeld = true;
            if (why == "kinematic") round.GetComponent<Rigidbody>().isKinematic = true;
            if (why == "gun") round.transform.SetParent(AddGun(Vector3.zero).transform, true);
            if (why == "fired") cartridge.UnfiredRenderer.enabled = false;

            Assert.False(Goes(round, why == "slow" ? 2f : 20f));

            if (why == "grace") Run(0.15f);
            cartridge.IsHeld = false;
            round.GetComponent<Rigidbody>().isKinematic = false;
            cartridge.UnfiredRenderer.enabled = true;
            // Parented to something that is not a gun (a box, a shelf) still counts as loose.
            if (why == "gun") round.transform.SetParent(new GameObject("Box").transform, true);
            Assert.True(Goes(round, 20f));
        }

        [Fact]
        public void FailedRollBlocksFor100ms()
        {
            VolatileRound prefab = RoundPrefab(BeamPrefab());
            prefab.BeamPrefab = null;
            prefab.MaxChance = 0.01f;
            VolatileRound round = LooseRound(prefab, new Vector3(0f, 0.03f, 0f));
            Run(0.5f);
            Assert.False(Goes(round, 20f));   // the seeded roll fails the 1% chance

            round.MaxChance = 1f;
            Assert.False(Goes(round, 20f));   // certain now, but within 0.1 s of the failed roll
            Run(0.1f);
            Assert.True(Goes(round, 20f));
        }

        [Fact]
        public void WallAndKinematicBodyShieldSosigsButLooseCrateDoesNot()
        {
            AddWall(new Vector3(1.5f, 1f, 0f), new Vector3(0.1f, 3f, 3f));
            Sosig behindWall = AddSosig(1, new Vector3(3f, 0f, 0f));
            AddCrate(new Vector3(-1.5f, 1f, 0f), 5f);
            Sosig behindCrate = AddSosig(1, new Vector3(-3f, 0f, 0f));
            AddCrate(new Vector3(0f, 1f, 1.5f), 5f).isKinematic = true;
            Sosig behindKinematic = AddSosig(1, new Vector3(0f, 0f, 3f));

            Burst();

            Assert.False(behindWall.IsVaporized);
            Assert.True(behindCrate.IsVaporized);
            Assert.False(behindKinematic.IsVaporized);
        }

        static Rigidbody PropWithBody(Vector3 at, out DamageableProp prop)
        {
            prop = AddProp(at);
            return prop.gameObject.AddComponent<Rigidbody>();
        }

        [Fact]
        public void BlastSparesHeldItemsGunsAndPlayerHitboxes()
        {
            DamageableProp loose, held, gun;
            Rigidbody looseBody = PropWithBody(new Vector3(2f, 1.05f, 0f), out loose);
            Rigidbody heldBody = PropWithBody(new Vector3(-2f, 1.05f, 0f), out held);
            held.gameObject.AddComponent<FVRPhysicalObject>().IsHeld = true;
            // A firearm lying loose counts as held.
            Rigidbody gunBody = PropWithBody(new Vector3(0f, 1.05f, 2f), out gun);
            gun.gameObject.AddComponent<FVRFireArm>();
            FVRPlayerHitbox hitbox = AddHitbox(new Vector3(0f, 1.05f, -2f));
            hitbox.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
            Rigidbody hitboxBody = hitbox.gameObject.AddComponent<Rigidbody>();

            // No player harm, so any damage to the hitbox would be the blast's.
            Burst(0f);

            Assert.True(loose.DamageTaken > 0f);
            Assert.True(looseBody.velocity.sqrMagnitude > 0f);
            Assert.Equal(0f, held.DamageTaken);
            Assert.Equal(0f, gun.DamageTaken);
            Assert.Equal(0f, hitbox.DamageTaken);
            Assert.Equal(0f, heldBody.velocity.sqrMagnitude);
            Assert.Equal(0f, gunBody.velocity.sqrMagnitude);
            Assert.Equal(0f, hitboxBody.velocity.sqrMagnitude);
        }

        // As the tooltips say: the player's and the props' damage fade to nothing at their radius.
        [Fact]
        public void BlastDamageFadesToNothingAtEdge()
        {
            FVRPlayerHitbox centre = AddHitbox(Centre);
            FVRPlayerHitbox edge = AddHitbox(Centre + new Vector3(7.9f, 0f, 0f));
            FVRPlayerHitbox outside = AddHitbox(Centre + new Vector3(0f, 0f, 8.2f));
            DamageableProp prop = AddProp(Centre + new Vector3(-8.7f, 0f, 0f));   // nearest face 8.45 m off

            Burst();

            Assert.Equal(100000f, centre.DamageTaken, 1f);
            Assert.Equal(100000f * (1f - 7.9f / 8f), edge.DamageTaken, 1f);
            Assert.Equal(0f, outside.DamageTaken);
            Assert.Equal(500000f * (1f - 8.45f / 9f), prop.DamageTaken, 1f);
        }

        [Fact]
        public void WallSparesPlayerOnlyPast1_5m()
        {
            AddWall(Centre + new Vector3(0.5f, 0f, 0f), new Vector3(0.1f, 3f, 3f));
            FVRPlayerHitbox near = AddHitbox(Centre + new Vector3(1f, 0f, 0f));
            FVRPlayerHitbox far = AddHitbox(Centre + new Vector3(3f, 0f, 0f));

            Burst();

            Assert.Equal(100000f * (1f - 1f / 8f), near.DamageTaken, 1f);
            Assert.Equal(0f, far.DamageTaken);
        }

        [Fact]
        public void NearestToSegmentIgnoresBoxesOutsideRadiusAndPastEnds()
        {
            AddHitbox(new Vector3(12f, 0f, 0f));    // on the line, past b
            AddHitbox(new Vector3(-3f, 0f, 0f));    // on the line, before a
            AddHitbox(new Vector3(5f, 1.5f, 0f));   // beside it, outside the radius
            FVRPlayerHitbox beside = AddHitbox(new Vector3(4f, 0.5f, 0f));
            var a = Vector3.zero;
            var b = new Vector3(10f, 0f, 0f);

            Assert.Same(beside, PlayerHarm.NearestToSegment(a, b, 1f));
            Assert.Null(PlayerHarm.NearestToSegment(a, b, 0.4f));
        }
    }
}
