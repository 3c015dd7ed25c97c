// The game with BepInEx, as far as the plugin needs it: lays out a game folder, loads the plugin as
// the loader does, opens the title screen and runs frames until the game quits.
//   dotnet run --project example [-- preview|showcase|trailer] [--game DIR]
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

var at = Array.IndexOf(args, "--game");
Paths.GameRootPath = Path.GetFullPath(at >= 0 && at + 1 < args.Length ? args[at + 1] : "game");
Paths.BepInExRootPath = Path.Combine(Paths.GameRootPath, "BepInEx");
Directory.CreateDirectory(Path.Combine(Paths.BepInExRootPath, "plugins"));

// A modder arms the preview by dropping the trigger file; its text picks the mode.
var mode = new[] { "preview", "showcase", "trailer" }.FirstOrDefault(args.Contains);
if (mode != null)
    File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "brisatro_preview.txt"), mode);

Chainloader.LoadPlugins(typeof(Brisatro.BrisatroPlugin).Assembly);
SceneManager.LoadScene("start");
if (mode != null)
{
    // The preview starts the world itself and quits when it is done.
    var quit = Application.Run(2_000_000);
    Console.WriteLine(quit ? "the game quit" : "stopped at the frame cap");
    return quit ? 0 : 1;
}

// As a player would: the title screen, then the start button.
Application.Step();
FejdStartup.instance.OnStartGame();
Application.Step();
Console.WriteLine("The hammer's pieces:");
foreach (var piece in ObjectDB.instance.GetBuildPieces())
{
    var cost = string.Join(", ", piece.m_resources.Select(r => $"{r.m_amount} {r.m_resItem.m_itemData.m_shared.m_name}"));
    Console.WriteLine($"  {piece.gameObject.name,-28} {piece.m_name,-28} {cost}");
}
Application.Quit();
return 0;
