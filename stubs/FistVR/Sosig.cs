// Stand-in for the game's NPCs (FistVR.Sosig) and their body parts (FistVR.SosigLink): records
// whether a Sosig was vaporised and by which team.
using UnityEngine;

namespace FistVR
{
    public class Sosig : MonoBehaviour
    {
        public int IFF;
        public bool IsVaporized;
        public int VaporizedByIFF = -1;

        public int GetIFF()
        {
            return IFF;
        }

        internal void Vaporize(int iff)
        {
            // A Sosig dies once; later hits on its other links change nothing.
            if (IsVaporized) return;
            IsVaporized = true;
            VaporizedByIFF = iff;
        }
    }

    public class SosigLink : MonoBehaviour
    {
        public Sosig S;

        public void Vaporize(int iff)
        {
            if (S != null) S.Vaporize(iff);
        }
    }
}
