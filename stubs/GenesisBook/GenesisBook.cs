// Stand-in for the GenesisBook mod (assembly ProjectGenesis): only what TallaDor looks for — a BepInEx
// plug-in registered under the mod's GUID. Written from TallaDor's calls only; it is not the mod.
using BepInEx;

namespace ProjectGenesis
{
    [BepInPlugin("org.LoShin.GenesisBook", "GenesisBook", "0.0.1")]
    public class ProjectGenesis : BaseUnityPlugin
    {
    }
}
