using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace Brisatro;

[BepInPlugin(GUID, "Brisatro", "1.0.0")]
public class BrisatroPlugin : BaseUnityPlugin
{
    public const string GUID = "brisatro";

    // Shared with Prefabs and Preview, which have no logger of their own.
    internal static ManualLogSource Log;

    private void Awake()
    {
        Log = Logger;
        new Harmony(GUID).PatchAll();
        // Arms the dev preview when BepInEx/brisatro_preview.txt exists.
        Preview.CheckTrigger(gameObject);
    }
}
