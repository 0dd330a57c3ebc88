using BeamBMG;
using FistVR;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BeamBMG.Tests
{
    public class SmokeTests : SceneTest
    {
        [Fact]
        public void ThrownRoundGoesOff()
        {
            VolatileRound round = LooseRound(RoundPrefab(BeamPrefab()), new Vector3(0f, 0.03f, 0f));
            Run(0.5f);
            Hit(round, 20f, Vector3.zero, Vector3.up);
            Run(Frame);
            Assert.True(round == null);
            Assert.NotNull(Object.FindObjectOfType<BeamExplosionFx>());
        }
    }
}
