/*
 * Sets one static flag per companion mod. Each mod is found either by a plugin GUID registered
 * with the BepInEx chainloader or by the name of a loaded assembly. Detect fills all four flags
 * and logs them once. RetryMms lets the last flag turn true later, when its mod loads after this
 * one. Every lookup swallows exceptions and reports false, so a failed probe reads as the mod
 * being absent.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

namespace TallaDor
{
    /// <summary>Detects other mods that the effects have to work alongside.</summary>
    internal static class Compat
    {
        internal static bool OrbitalRing;
        internal static bool GenesisBook;
        internal static bool Tcfv;
        internal static bool Mms;

        internal static void Detect()
        {
            OrbitalRing = HasGuid("org.ProfessorCat305.OrbitalRing") || HasAssembly("ProjectOrbitalRing");
            GenesisBook = HasGuid("org.LoShin.GenesisBook") || HasAssembly("ProjectGenesis");
            Tcfv = HasGuid("com.ckcz123.DSP_Battle") || HasAssembly("DSP_Battle");
            Mms = DetectMms();
            Plugin.Log.LogInfo("compat: OrbitalRing=" + OrbitalRing + " GenesisBook=" + GenesisBook + " TCFV=" + Tcfv + " MMS=" + Mms);
        }

        internal static void RetryMms()
        {
            // Only ever flips the flag from false to true; once found, it is never cleared.
            if (Mms) return;
            try
            {
                if (DetectMms())
                {
                    Mms = true;
                    Plugin.Log.LogInfo("compat: MMS detected late (moremegastructure loaded after us), mms bridge will install");
                }
            }
            catch (Exception) { }
        }

        private static bool DetectMms()
        {
            // Checks are tried in order: either GUID, then the assembly name, then a type lookup
            // across all loaded assemblies. The type lookup also finds the mod when its type is
            // packed under a different assembly name.
            if (HasGuid("Gnimaerd.DSP.plugin.MoreMegaStructure") || HasGuid("MoreMegaStructure")) return true;
            if (HasAssembly("MoreMegaStructure")) return true;
            return HasType("MoreMegaStructure.StarAssembly");
        }

        private static bool HasType(string fullName)
        {
            try
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly == null) continue;
                    // The false argument makes GetType return null instead of throwing when the
                    // type is absent.
                    if (assembly.GetType(fullName, false) != null) return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        private static bool HasGuid(string guid)
        {
            try
            {
                // With no chainloader table, only the assembly and type checks can find a mod.
                if (Chainloader.PluginInfos == null) return false;
                foreach (KeyValuePair<string, PluginInfo> entry in Chainloader.PluginInfos)
                {
                    // GUIDs compare without case, while HasAssembly compares assembly names exactly.
                    if (entry.Key != null && entry.Key.ToLowerInvariant() == guid.ToLowerInvariant()) return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        private static bool HasAssembly(string assemblyName)
        {
            try
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly == null) continue;
                    string name = assembly.GetName().Name;
                    // This is an exact, case-sensitive match on the simple assembly name.
                    if (name == assemblyName) return true;
                }
            }
            catch (Exception) { }
            return false;
        }
    }
}
