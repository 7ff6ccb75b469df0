// Stand-in for the OrbitalRing mod (assembly ProjectOrbitalRing): a BepInEx plug-in under the mod's
// GUID and the vein/product pairs it adds, which TallaDor treats as oil-style (pumped) veins. Written
// from TallaDor's calls only; it is not the mod.
using System.Linq;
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

        // Its vein kinds join the game's vein table, drawn like oil: sulfur and water (type 19, item 1000).
        void Awake()
        {
            VeinProto oil = LDB.veins.Select((int)EVeinType.Oil);
            VeinProto Kind(int id, string name, int item) =>
                new VeinProto { ID = id, name = name, MiningItem = item, ModelIndex = oil.ModelIndex, ModelCount = oil.ModelCount, prefabDesc = oil.prefabDesc };
            LDB.veins = new ProtoSet<VeinProto>(LDB.veins.dataArray.Append(Kind(SulfurVein, "Sulfur", SulfuricAcid)).Append(Kind(19, "Water", 1000)).ToArray(), p => p.ID);
        }
    }
}
