using System.Collections.Concurrent;
using System.Collections.Generic;

namespace NOTacMap
{
    // The map icon of each unit type, captured once as PNG and kept by the type's name, which is
    // the type the snapshot sends.
    static class UnitIconCapture
    {
        static readonly HashSet<string> wanted = new HashSet<string>();
        static readonly Queue<UnitDefinition> pending = new Queue<UnitDefinition>();
        // Read from the listener's thread
        static readonly ConcurrentDictionary<string, byte[]> icons = new ConcurrentDictionary<string, byte[]>();

        // Asks once per unit type; the capture itself waits for CaptureWanted.
        internal static void Want(UnitDefinition definition)
        {
            if (definition != null && wanted.Add(definition.unitName))
                pending.Enqueue(definition);
        }

        // On the main thread, the only one the engine's textures may be read from.
        internal static void CaptureWanted()
        {
            while (pending.Count > 0)
            {
                var definition = pending.Dequeue();
                try
                {
                    if (definition.mapIcon != null)
                        icons[definition.unitName] = definition.mapIcon.EncodeToPNG();
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"NOTacMap: capturing the icon of '{definition.unitName}' failed, it is left out: " + e.Message);
                }
            }
        }

        internal static bool TryGetIcon(string type, out byte[] png) { return icons.TryGetValue(type, out png); }
    }
}
