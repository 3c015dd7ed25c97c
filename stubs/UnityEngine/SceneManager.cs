// Stand-in for the Unity engine's scene loading: a scene is what its builder makes. Written from
// what the game stand-in calls; not Unity's own code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement;

public static class SceneManager
{
    // Filled by the game stand-in: scene name to the code that builds its objects.
    public static readonly Dictionary<string, Action> Builders = [];

    // Loading a scene ends the last one: every root object not kept by DontDestroyOnLoad goes.
    public static void LoadScene(string sceneName)
    {
        foreach (var root in Loop.Roots.Where(r => !r.Kept).ToArray()) Object.Destroy(root);
        Builders[sceneName]();
    }
}
