using BepInEx;
using BepInEx.Logging;

namespace NOTacMap
{
    // The class the plugin loader starts.
    [BepInPlugin("NOTacMap", "NOTacMap", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        void Awake()
        {
            Log = Logger;
        }
    }
}
