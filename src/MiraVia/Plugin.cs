using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using MiraVia.Abilities.CancerBeam;

namespace MiraVia
{
    /// <summary>
    /// The plug-in that BepInEx loads: it keeps the logger, applies every Harmony patch of this
    /// assembly and registers the Cancerous Beam ability.
    /// </summary>
    [BepInPlugin("com.mitarel.miravia", "MiraVia", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            new Harmony("com.mitarel.miravia").PatchAll(typeof(Plugin).Assembly);
            CancerBeamAbility.Register();
            Log.LogInfo("MiraVia yuklendi");
        }
    }
}
