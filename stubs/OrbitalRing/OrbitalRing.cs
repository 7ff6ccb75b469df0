// Stand-in for the OrbitalRing mod (assembly ProjectOrbitalRing): a BepInEx plug-in under the mod's
// GUID and the vein/product pairs it adds, which TallaDor treats as oil-style (pumped) veins. Written
// from TallaDor's calls only; it is not the mod.
using BepInEx;

namespace ProjectOrbitalRing
{
    [BepInPlugin("org.ProfessorCat305.OrbitalRing", "OrbitalRing", "0.0.1")]
    public class ProjectOrbitalRing : BaseUnityPlugin
    {
        // Sulfur veins (type 16) yield sulfuric acid (item 6202).
        public const int SulfurVein = 16, SulfuricAcid = 6202;

        // A pumped vein: like oil, its output grows with the amount left.
        public static VeinData NewSulfurVein(int id, int amount) =>
            new VeinData { id = id, type = (EVeinType)SulfurVein, amount = amount, productId = SulfuricAcid };
    }
}
