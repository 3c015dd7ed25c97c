/*
 * Runs a scripted development session inside the game: a trigger file arms it, a main-menu patch
 * creates and enters a fixed test world, and a coroutine waits for the local player before running
 * either the ladder test steps or the staged showcase scene, which can be followed by
 * frame-by-frame trailer capture. Every placement goes through a site frame (_origin and _frame),
 * so positions are given as along-the-wall, up, and out-from-the-wall offsets. Camera aim lives in
 * static fields that a LateUpdate postfix applies each frame. Each step is written to a report
 * file, and a watchdog or the end of the steps calls Finish, which quits the game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Brisatro;

// Dev only
//
// Builds a site with every ladder on a fresh world, photographs it, climbs a ladder and then quits.
// Every phase writes what it saw into BepInEx/BrisatroPreview.txt.
internal class Preview : MonoBehaviour
{
    // Armed by dropping this file into the BepInEx folder; it is deleted once read.
    public const string TriggerFile = "brisatro_preview.txt";

    /// <summary>
    /// Written under the BepInEx root by Note, which rewrites the whole file on every call: a
    /// header line, a blank line, then every note so far, so the notes survive a run that ends
    /// early.
    /// </summary>
    public const string ReportFile = "BrisatroPreview.txt";

    /// <summary>
    /// Any world with this name is removed and created again on each run, and the fixed seed goes
    /// into every new world.
    /// </summary>
    private const string WorldName = "BrisatroTest";
    private const string WorldSeed = "BrisatroTest1";
    private const string ProfileName = "stigitest";

    // A run that hangs still quits after this many seconds.
    private const float TimeLimit = 1500f;

    // Off in normal use. Armed by the trigger file.
    internal static bool Enabled;

    // Showcase mode: a staged scene for promotional pictures.
    internal static bool Showcase;

    // Trailer mode: the showcase scene plus frame-by-frame capture.
    internal static bool TrailerOn;

    // The game places the camera in LateUpdate, so these are applied after it.
    private static Vector3? _camPos;
    /// <summary>
    /// Only read when _camPos has a value; Aim and RenderShot set it together with the position.
    /// </summary>
    private static Quaternion _camRot;
    /// <summary>
    /// Null keeps the game's own field of view; only the trailer sets it, and TrailerSteps clears
    /// it at the end.
    /// </summary>
    private static float? _camFov;

    // One run a process, whatever else is watching for the world to come up.
    private static bool _started;

    // Starts the test world from the main menu, doing by hand the profile and world saving the
    // menu screens normally do.
    private static IEnumerator StartWorld(FejdStartup menu)
    {
        // Set before the wait, so if the title screen starts again in the meantime MenuStart will
        // not queue a second run.
        _started = true;
        yield return new WaitForSeconds(2);
        try
        {
            // When Load fails, this new profile gets a display name before it is saved.
            var profile = new PlayerProfile(ProfileName, FileHelpers.FileSource.Legacy);
            if (!profile.Load())
            {
                profile.SetName("Stigitest");
            }
            profile.m_firstSpawn = false;
            // Saved to disk before SetProfile, which receives only the name and the file source,
            // not this object.
            profile.Save();
            Game.SetProfile(ProfileName, FileHelpers.FileSource.Legacy);

            // A stale world from an earlier run would be loaded instead of generated.
            World.RemoveWorld(WorldName, FileHelpers.FileSource.Legacy);
            // The cache is cleared after the removal and again after the new world metadata is
            // written, so later world lookups read the disk as it is now.
            SaveSystem.InvalidateCache(SaveDataType.World);

            var world = new World(WorldName, WorldSeed) { m_fileSource = FileHelpers.FileSource.Legacy, m_needsDB = false };

            SaveSystem.SetSaveNumber(0);
            world.SaveWorldFWLData(DateTime.Now);
            SaveSystem.InvalidateCache(SaveDataType.World);

            // Hosts the new world object in this process, then resets the server host.
            ZNet.SetServer(true, false, false, world.m_name, "", world);
            ZNet.ResetServerHost();

            // Both members are private, so they are reached through reflection; the starting flag
            // is set before the transition method is called.
            var starting = AccessTools.Field(typeof(FejdStartup), "m_startingWorld");
            starting.SetValue(menu, true);
            AccessTools.Method(typeof(FejdStartup), "TransitionToMainScene").Invoke(menu, null);
        }
        catch (Exception e)
        {
            // A failure is only logged; _started stays true, so this process will not try again.
            BrisatroPlugin.Log.LogError($"PREVIEW could not start the world: {e}");
        }
    }

    // Arms the preview when the trigger file exists and adds the runner to host.
    internal static void CheckTrigger(GameObject host)
    {
        try
        {
            var path = Path.Combine(Paths.BepInExRootPath, TriggerFile);
            if (!File.Exists(path))
            {
                return;
            }
            // Lowercased before matching, so a file containing "Trailer" also counts. "trailer"
            // turns on Showcase as well, because trailer capture runs after the showcase scene. An
            // empty file arms the plain test steps.
            var text = File.ReadAllText(path).ToLowerInvariant();
            Showcase = text.Contains("showcase") || text.Contains("trailer");
            TrailerOn = text.Contains("trailer");
            // The file is deleted before arming, so the next launch runs normally unless the file
            // is dropped in again; if the delete throws, the catch below runs and nothing is
            // armed.
            File.Delete(path);
            Enabled = true;
            // The component's Start begins the watchdog and the step coroutines; the world itself
            // is started by the MenuStart patch.
            host.AddComponent<Preview>();
            BrisatroPlugin.Log.LogInfo("PREVIEW: trigger found; the game will start the test world by itself");
        }
        catch (Exception e)
        {
            BrisatroPlugin.Log.LogError($"PREVIEW trigger check failed: {e}");
        }
    }

    private string _dir;
    private bool _finished;
    /// <summary>
    /// Every note is kept in memory so that Note can rewrite the whole report each time.
    /// </summary>
    private readonly List<string> _lines = new();
    /// <summary>
    /// Trailer frames per second; also passed to Time.captureFramerate, so each saved frame
    /// advances game time by exactly 1/30 s.
    /// </summary>
    private const int Fps = 30;
    /// <summary>
    /// Copied from the showcase layout so TrailerSteps can place its wall and ladders against the
    /// same front and floor.
    /// </summary>
    private float _wallFront;
    private float _floorTop;
    private string _frameDir;
    /// <summary>
    /// Counts only frames that were actually written to disk.
    /// </summary>
    private int _framesSaved;
    /// <summary>
    /// World position of the site's local zero; W, L and Local all depend on it and on _frame.
    /// </summary>
    private static Vector3 _origin;

    // The site faces the sun rounded to the nearest quarter turn, and _frame is that turn.
    private static Quaternion _frame = Quaternion.identity;

    // Applies the aimed camera after the game has placed its own.
    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    private static class CameraOverride
    {
        /// <summary>
        /// Runs after the game's own LateUpdate on every frame and overwrites its camera placement
        /// whenever an aim is set. Clearing _camPos and _camFov gives control back to the game.
        /// </summary>
        private static void Postfix(GameCamera __instance)
        {
            if (_camPos.HasValue)
            {
                __instance.transform.SetPositionAndRotation(_camPos.Value, _camRot);
            }
            if (_camFov.HasValue)
            {
                var cam = __instance.GetComponent<Camera>();
                // If there is no Camera component, only the field of view is skipped; the position
                // is still applied.
                if (cam != null)
                {
                    cam.fieldOfView = _camFov.Value;
                }
            }
        }
    }

    /// <summary>
    /// Smoothstep easing: input is clamped to 0..1, so 0.5 gives 0.25·(3−1) = 0.5 and 0.25 gives
    /// 0.0625·2.5 ≈ 0.156. Negative inputs give 0, which keeps the climb camera still until its
    /// start time.
    /// </summary>
    private static float Smooth(float t)
    {
        t = Mathf.Clamp01(t);
        return t * t * (3f - 2f * t);
    }

    private void Start()
    {
        // Created under the game folder; old .png files from earlier runs, including the icons
        // subfolder, are deleted first, and any error doing so is ignored.
        _dir = Path.Combine(Paths.GameRootPath, "Brisatro", "preview");
        try
        {
            Directory.CreateDirectory(_dir);
            foreach (var old in Directory.GetFiles(_dir, "*.png", SearchOption.AllDirectories))
            {
                File.Delete(old);
            }
        }
        catch
        {
        }
        // The watchdog starts first and runs on its own clock, so a Run that stalls still ends
        // with a quit.
        StartCoroutine(Watchdog());
        StartCoroutine(Run());
    }

    /// <summary>
    /// Uses real time, so neither the timescale nor the trailer's fixed capture rate stretches the
    /// time limit.
    /// </summary>
    private IEnumerator Watchdog()
    {
        yield return new WaitForSecondsRealtime(TimeLimit);
        // When the run has already finished normally, the watchdog does nothing.
        if (_finished)
        {
            yield break;
        }
        Note("FAIL  did not finish within the time limit");
        Finish();
    }

    private void Note(string text)
    {
        // Each note is appended, logged, and then the full report is rewritten with the current
        // time in its header; a failed write is ignored, so notes still reach the log.
        _lines.Add(text);
        BrisatroPlugin.Log.LogInfo($"PREVIEW {text}");
        try
        {
            File.WriteAllLines(Path.Combine(Paths.BepInExRootPath, ReportFile),
                new[] { $"Brisatro preview 1.0.0, {DateTime.Now:yyyy-MM-dd HH:mm:ss}", "" }.Concat(_lines).ToArray());
        }
        catch
        {
        }
    }

    // Quits the game shortly after the last note.
    private void Finish()
    {
        // Finish can be reached from the watchdog and from Run; only the first call notes and
        // schedules the quit.
        if (_finished)
        {
            return;
        }
        _finished = true;
        Note("done; quitting");
        StartCoroutine(Quit());
    }

    private IEnumerator Quit()
    {
        // Waits two real seconds after the last note before quitting.
        yield return new WaitForSecondsRealtime(2);
        Application.Quit();
    }

    private IEnumerator Shot(string name)
    {
        // Waits until the frame has been rendered, so ReadPixels captures the finished image at
        // the current screen size. A failure is written as a note and the run continues.
        yield return new WaitForEndOfFrame();
        try
        {
            var tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
            tex.Apply();
            File.WriteAllBytes(Path.Combine(_dir, name + ".png"), tex.EncodeToPNG());
            Destroy(tex);
            Note($"photo {name}.png");
        }
        catch (Exception e)
        {
            Note($"photo {name} failed: {e.Message}");
        }
    }

    /// <summary>
    /// Counts scaled frame time and simply stops at the timeout without reporting which way it
    /// ended, so callers have to check the condition again themselves.
    /// </summary>
    private static IEnumerator WaitFor(Func<bool> cond, float timeout)
    {
        var t = 0f;
        while (!cond() && t < timeout)
        {
            t += Time.deltaTime;
            yield return null;
        }
    }

    private IEnumerator Run()
    {
        // Waits up to 400 s of game time. If it times out, the run goes on as long as a player
        // exists, even if the scene is not there yet or teleporting has not ended.
        yield return WaitFor(() => Player.m_localPlayer != null && ZNetScene.instance != null && !Player.m_localPlayer.IsTeleporting(), 400f);

        var player = Player.m_localPlayer;
        if (player == null)
        {
            Note("FAIL  no player");
            Finish();
            yield break;
        }
        // Five more seconds after the player appears, then god mode for the rest of the run.
        yield return new WaitForSeconds(5);
        player.SetGodMode(true);
        Note($"world loaded, player at {player.transform.position}");

        // A step that throws is noted and ends the run rather than stopping it silently.
        IEnumerator body = null;
        // Calling an iterator method does not run its body, so exceptions from the steps surface
        // in MoveNext below; this catch only covers choosing and creating the iterator.
        try { body = Showcase ? ShowcaseSteps(player) : Steps(player); }
        catch (Exception e) { Note("FAIL  " + e); }
        if (body != null)
        {
        // The steps are stepped by hand because C# does not allow yield return inside a try that
        // has a catch. Nested coroutines that a step yields, such as Shot or TrailerSteps, are run
        // by Unity outside this try.
        while (true)
        {
            object step;
            try
            {
                if (!body.MoveNext())
                {
                    break;
                }
                step = body.Current;
            }
            catch (Exception e)
            {
                Note("FAIL  exception: " + e);
                break;
            }
            yield return step;
        }
        }

        // The camera is handed back to the game before quitting, however the steps ended.
        _camPos = null;
        Finish();
    }

    /// <summary>
    /// Returns null when the scene has no prefab with this name, and every caller skips nulls. The
    /// copy is instantiated directly instead of being placed through the build system.
    /// </summary>
    private static GameObject Spawn(string prefab, Vector3 pos, Quaternion rot)
    {
        var source = ZNetScene.instance.GetPrefab(prefab);
        if (source == null)
        {
            return null;
        }
        var go = UnityEngine.Object.Instantiate(source, pos, rot);

        foreach (var wear in go.GetComponentsInChildren<WearNTear>())
        {
            wear.m_noSupportWear = false;
        }
        // Syncs physics so that collider bounds and overlap queries made straight after a spawn
        // see the object where it now is.
        Physics.SyncTransforms();
        return go;
    }

    /// <summary>
    /// Precondition: the object has at least one enabled, non-trigger collider, because cols[0] is
    /// read before the loop. The result is the world-axis box around all of them.
    /// </summary>
    private static Bounds ColliderBounds(GameObject go)
    {
        var cols = go.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToArray();
        var b = cols[0].bounds;
        foreach (var c in cols)
        {
            b.Encapsulate(c.bounds);
        }
        return b;
    }

    /// <summary>
    /// Renders each ladder prefab in four poses at 256 px into the icons subfolder, so there are
    /// four files per ladder. A failed icon is noted and the rest continue, and the closing note
    /// counts ladders whether or not any icon failed.
    /// </summary>
    private void RenderIcons()
    {
        var poses = new[]
        {
            new Icons.Pose { Suffix = "a_upright", Yaw = -28f, Pitch = 8f },
            new Icons.Pose { Suffix = "d_lean_steep", Yaw = -20f, Pitch = 6f, Roll = -32f },
            new Icons.Pose { Suffix = "b_lean", Yaw = -28f, Pitch = 8f, Roll = -24f },
            new Icons.Pose { Suffix = "c_lean_tall", Yaw = -28f, Pitch = 8f, Roll = -30f, Segments = 1.5f }
        };
        foreach (var prefab in Prefabs.Ladders)
        {
            foreach (var pose in poses)
            {
                try
                {
                    Icons.Render(prefab, Path.Combine(_dir, "icons", prefab.name + "_" + pose.Suffix + ".png"), 256, pose);
                }
                catch (Exception e)
                {
                    Note($"FAIL  icon {prefab.name} {pose.Suffix}: {e}");
                }
            }
        }
        Note($"icons rendered for {Prefabs.Ladders.Count} ladders");
    }

    private IEnumerator Steps(Player player)
    {
        // Fixed midday light and a clear sky, with the HUD hidden.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
        EnvMan.instance.SetForceEnvironment("Clear");
        if (Hud.instance != null)
        {
            Hud.instance.m_userHidden = true;
        }
        RenderIcons();

        // The site faces the sun, rounded to a quarter turn, so the ladders are lit.
        var sun = EnvMan.instance.m_dirLight != null ? -EnvMan.instance.m_dirLight.transform.forward : Vector3.forward;
        var quarter = Mathf.RoundToInt(Mathf.Atan2(sun.x, sun.z) * Mathf.Rad2Deg / 90f);
        _frame = Quaternion.Euler(0f, quarter * 90f, 0f);
        // The ground under the site is read before the trees are removed.
        var origin = player.transform.position + _frame * new Vector3(-12f, 0f, -24f);
        origin.x = Mathf.Round(origin.x);
        origin.z = Mathf.Round(origin.z);
        _origin = origin;
        var highest = float.MinValue;
        // Samples a 10 × 7 grid (70 points, 2 m apart) over the site and lifts the origin to 0.4 m
        // above the highest sample, so the floor clears every sampled point.
        for (float gx = -4f; gx <= 14f; gx += 2f)
        {
            for (float gz = -4f; gz <= 8f; gz += 2f)
            {
                highest = Mathf.Max(highest, ZoneSystem.instance.GetGroundHeight(W(gx, 0f, gz)));
            }
        }
        origin.y = _origin.y = highest + 0.4f;

        var cleared = 0;
        var seen = new HashSet<ZNetView>();
        // Clears a 40 m sphere around the middle of the site. Several colliders can share one
        // network view, so each view is handled only once; build pieces and characters, including
        // the player, are left alone.
        foreach (var col in Physics.OverlapSphere(W(4f, 0f, 4f), 40f))
        {
            var view = col.GetComponentInParent<ZNetView>();
            if (view == null || !seen.Add(view) || !view.IsValid())
            {
                continue;
            }
            if (view.GetComponent<Piece>() != null || view.GetComponent<Character>() != null)
            {
                continue;
            }
            ZNetScene.instance.Destroy(view.gameObject);
            cleared++;
        }
        Note($"cleared {cleared} trees/rocks/bushes");
        yield return new WaitForSeconds(1);

        // Floor under the whole site.
        var floors = new List<GameObject>();
        // Nine by six floor pieces (54), centred at odd local offsets from x −3 to 13 and z −2 to
        // 8, all at the origin height.
        for (float i = -4f; i <= 13f; i += 2f)
        {
            for (float k = -3f; k <= 7f; k += 2f)
            {
                floors.Add(Spawn("wood_floor", W(i + 1f, 0f, k + 1f), _frame));
            }
        }
        yield return null;

        // The top of the wood floor is the landing level.
        var floorTop = floors.Where(f => f != null).Select(f => ColliderBounds(f).max.y).DefaultIfEmpty(origin.y).Max() - origin.y;
        // Falls back to stone walls when the scene has no wood wall, and the column step follows
        // the piece width: eight columns at 2 m or four at 4 m, each two rings high.
        var wallPrefab = ZNetScene.instance.GetPrefab("woodwall") != null ? "woodwall" : "stone_wall_4x2";
        var span = wallPrefab == "woodwall" ? 2f : 4f;
        var wallFront = 0f;
        var wallTop = floorTop + 4f;
        for (float cx = -3f; cx <= 12f; cx += span)
        {
            for (var ring = 0; ring < 2; ring++)
            {
                var wall = Spawn(wallPrefab, W(cx, floorTop + ring * 2f, 0f), _frame);
                if (wall == null)
                {
                    continue;
                }
                // Local bounds are used so the checks work in site axes. A wall that is deeper
                // than it is wide is turned a quarter turn so its long side runs along the wall
                // line.
                var bounds = Local(ColliderBounds(wall));
                if (bounds.size.z > bounds.size.x)
                {
                    wall.transform.rotation = _frame * Quaternion.Euler(0f, 90f, 0f);
                    Physics.SyncTransforms();
                    bounds = Local(ColliderBounds(wall));
                }
                // Moves the wall so its centre lands on column cx, its thickness straddles local z
                // = 0, and its bottom sits on its ring height. For example, a bounds centre at x
                // 2.6 for cx 3 moves it 0.4 m along.
                wall.transform.position += _frame * new Vector3(cx - bounds.center.x, 0f, -bounds.center.z)
                                           + Vector3.up * (floorTop + ring * 2f - bounds.min.y);
                Physics.SyncTransforms();
                bounds = Local(ColliderBounds(wall));
                // Each placed wall overwrites the front, so the last one sets it; the top comes
                // from the last upper-ring wall, and floorTop + 4 stays when none is placed.
                wallFront = bounds.max.z;
                if (ring == 1)
                {
                    wallTop = bounds.max.y;
                }
            }
        }
        // Eight floor pieces on top of the wall. Each is shifted so its top is flush with the wall
        // top and its front edge sits 0.3 m behind the wall front; with a piece front at 0.2 and a
        // wall front at 0.1, it moves 0.4 m back.
        for (float cx = -3f; cx <= 11f; cx += 2f)
        {
            var cap = Spawn("wood_floor", W(cx + 1f, wallTop, -1.2f), _frame);
            if (cap == null)
            {
                continue;
            }
            var cb = Local(ColliderBounds(cap));
            cap.transform.position += Vector3.up * (wallTop - cb.max.y) + _frame * new Vector3(0f, 0f, wallFront - 0.3f - cb.max.z);
            Physics.SyncTransforms();
        }
        Note($"site at {origin} facing {_frame * Vector3.forward} ({wallPrefab}): floor top {floorTop:F2}, wall front {wallFront:F2}, wall top {wallTop:F2} (local)");

        // Every variant, two segments tall, one per slot along the wall.
        var stacks = new List<List<LadderSegment>>();
        // Slot s stands at local x = s·1.7, so the slots run along the wall from the origin.
        var spacing = 1.7f;

        // Far enough out that the rail touches the front of the wall.
        for (var s = 0; s < Prefabs.Ladders.Count; s++)
        {
            var stack = new List<LadderSegment>();
            // Ladders with no variant entry use 8 cm as the distance out from the wall.
            var depth = Prefabs.VariantOf.TryGetValue(Prefabs.Ladders[s], out var v) ? v.Style.RailRadius + 0.01f : 0.08f;
            for (var segment = 0; segment < 2; segment++)
            {
                // Two segments stacked one LadderSegment.Height apart. A failed spawn leaves the
                // stack shorter, which the wear and climb steps check for.
                var ladder = Spawn(Prefabs.Ladders[s].name, W(s * spacing, floorTop + segment * LadderSegment.Height, wallFront + depth), _frame);
                if (ladder != null)
                {
                    stack.Add(ladder.GetComponent<LadderSegment>());
                }
            }
            stacks.Add(stack);
        }
        Note($"built {stacks.Count} ladders");
        player.transform.position = W(4f, floorTop, -6f);
        Physics.SyncTransforms();
        yield return new WaitForSeconds(4);

        // Centre of the slot row; with five ladders it is 4·1.7/2 = 3.4 m along, so the overview
        // camera 10 m out sees them all.
        var mid = (Prefabs.Ladders.Count - 1) * spacing / 2f;
        Aim(W(mid, floorTop + 2.2f, wallFront + 10f), W(mid, floorTop + 2f, wallFront));
        yield return new WaitForSeconds(1.5f);
        yield return Shot("overview");

        for (var i = 0; i < stacks.Count; i++)
        {
            var x = i * spacing;
            // Two shots per ladder: a three-quarter view 4.4 m out and 1.3 m to the side, then a
            // close view 1.7 m out, both aimed at floorTop + 2 on that slot.
            Aim(W(x + 1.3f, floorTop + 2f, wallFront + 4.4f), W(x, floorTop + 2f, wallFront));
            yield return new WaitForSeconds(0.8f);
            yield return Shot($"ladder_{i}_{Prefabs.Ladders[i].name}");
            Aim(W(x + 0.35f, floorTop + 2f, wallFront + 1.7f), W(x, floorTop + 2f, wallFront));
            yield return new WaitForSeconds(0.6f);
            yield return Shot($"seam_{i}_{Prefabs.Ladders[i].name}");
        }

        // Wear the first stack down: the bottom half worn, the top nearly broken.
        if (stacks.Count > 0 && stacks[0].Count == 2)
        {
            // The health scaling is applied to the stored value and then shown through the private
            // visual refresh in SetHealth.
            SetHealth(stacks[0][0], 0.5f);
            SetHealth(stacks[0][1], 0.1f);
            Aim(W(1.3f, floorTop + 2f, wallFront + 4.4f), W(0f, floorTop + 2f, wallFront));
            yield return new WaitForSeconds(1.5f);
            yield return Shot("wear_worn_bottom_broken_top");
        }

        // Release the aim before the character is moved.
        _camPos = null;

        // Climb it for real: the top has to leave the ladder at the wall top.
        if (stacks.Count > 0 && stacks[0].Count == 2)
        {
            var foot = stacks[0][0];
            // Stands 1 m in front of the first slot, turned toward the wall; the waits let the
            // game settle before the hover text is read.
            player.transform.position = W(0f, floorTop + 0.05f, wallFront + 1f);
            player.transform.rotation = _frame * Quaternion.LookRotation(Vector3.back);
            Physics.SyncTransforms();
            yield return new WaitForSeconds(1.5f);
            Note("hover at the foot: " + foot.GetHoverText().Replace("\n", " | "));
            foot.Interact(player, false, false);
            yield return new WaitForSeconds(1.5f);
            var up = L(player.transform.position);

            // Passes when the player ends within 0.6 m of the measured wall top, in local height.
            var onTop = Mathf.Abs(up.y - wallTop) < 0.6f;
            Note($"{(onTop ? "PASS" : "FAIL")}  climb up from the foot: now at {up} local ("
                + $"wall top {wallTop:F2})");

            Note("hover at the top: " + foot.GetHoverText().Replace("\n", " | "));
            // The same foot segment is used again; the test expects the interaction from the top
            // to bring the player back down in front of the wall, so it can't pass without the
            // climb up.
            foot.Interact(player, false, false);
            yield return new WaitForSeconds(1.5f);
            var down = L(player.transform.position);
            // The way down passes only if the way up passed, the player ends within 0.6 m of the
            // floor top, and the player is in front of the wall.
            Note($"{(onTop && Mathf.Abs(down.y - floorTop) < 0.6f && down.z > wallFront ? "PASS" : "FAIL")}  climb down from the top: now at {down} local");
        }
    }

    /// <summary>
    /// Builds a stepped wall of three runs, two, three and four rings high, with a named ladder
    /// stack, torches and an outfitted player, then takes fixed shots and, when the trailer is
    /// armed, hands over to TrailerSteps.
    /// </summary>
    private IEnumerator ShowcaseSteps(Player player)
    {
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.37f;
        EnvMan.instance.SetForceEnvironment("Clear");
        if (Hud.instance != null)
        {
            Hud.instance.m_userHidden = true;
        }
        RenderIcons();
        yield return new WaitForSeconds(1);

        var sun = EnvMan.instance.m_dirLight != null ? -EnvMan.instance.m_dirLight.transform.forward : Vector3.forward;
        var quarter = Mathf.RoundToInt(Mathf.Atan2(sun.x, sun.z) * Mathf.Rad2Deg / 90f);
        _frame = Quaternion.Euler(0f, quarter * 90f, 0f);
        Crisp();

        // Unlike the test site, the origin is not rounded to whole metres; a 13 × 7 grid of ground
        // samples (91 points) lifts it to 0.3 m above the highest.
        _origin = player.transform.position + _frame * new Vector3(-10f, 0f, -22f);
        var gmax = float.MinValue;
        for (float gx = -8f; gx <= 16f; gx += 2f)
        {
            for (float gz = -4f; gz <= 8f; gz += 2f)
            {
                gmax = Mathf.Max(gmax, ZoneSystem.instance.GetGroundHeight(W(gx, 0f, gz)));
            }
        }
        _origin.y = gmax + 0.3f;

        var cleared = 0;
        var seen = new HashSet<ZNetView>();
        // A 17 m sphere, so only the area near the set is cleared.
        foreach (var col in Physics.OverlapSphere(W(4f, 0f, 6f), 17f))
        {
            var view = col.GetComponentInParent<ZNetView>();
            if (view == null || !seen.Add(view) || !view.IsValid())
            {
                continue;
            }
            if (view.GetComponent<Piece>() != null || view.GetComponent<Character>() != null)
            {
                continue;
            }
            ZNetScene.instance.Destroy(view.gameObject);
            cleared++;
        }
        Note($"showcase: cleared {cleared} objects");
        yield return new WaitForSeconds(1);

        // Eleven by six floor pieces (66) from x −5 to 15. The floor top is then taken as a fixed
        // 0.1 m instead of being measured.
        for (float fx = -6f; fx <= 15f; fx += 2f)
        {
            for (float fz = -3f; fz <= 7f; fz += 2f)
            {
                Spawn("wood_floor", W(fx + 1f, 0f, fz + 1f), _frame);
            }
        }
        yield return null;

        var floorTop = 0.1f;
        // Each run gives a local x range and its wall height in rings. The first run places walls
        // at −4, −2 and 0, two rings high, so its top is 0.1 + 4 = 4.1.
        var runs = new (float from, float to, int tall)[] { (-5f, 1f, 2), (1f, 7f, 3), (7f, 13f, 4) };
        var wallFront = 0f;
        foreach (var run in runs)
        {
            for (float cx = run.from + 1f; cx < run.to; cx += 2f)
            {
                for (var ring = 0; ring < run.tall; ring++)
                {
                    var wall = Spawn("woodwall", W(cx, floorTop + ring * 2f, 0f), _frame);
                    if (wall == null)
                    {
                        continue;
                    }
                    var b = Local(ColliderBounds(wall));
                    if (b.size.z > b.size.x)
                    {
                        wall.transform.rotation = _frame * Quaternion.Euler(0f, 90f, 0f);
                        Physics.SyncTransforms();
                        b = Local(ColliderBounds(wall));
                    }
                    wall.transform.position += _frame * new Vector3(cx - b.center.x, 0f, -b.center.z)
                                               + Vector3.up * (floorTop + ring * 2f - b.min.y);
                    Physics.SyncTransforms();
                    // Overwritten by every wall, so the last wall of the last run sets the front
                    // used for every ladder and torch.
                    wallFront = Local(ColliderBounds(wall)).max.z;
                }
            }
            // Computed from the ring count, not measured; two rows of caps, at 1.2 m and 3.2 m
            // behind the wall line, sit flush with it.
            var wallTop = floorTop + run.tall * 2f;
            for (float cx = run.from + 1f; cx < run.to; cx += 2f)
            {
                for (var back = -1.2f; back >= -3.2f; back -= 2f)
                {
                    var cap = Spawn("wood_floor", W(cx, wallTop, back), _frame);
                    if (cap == null)
                    {
                        continue;
                    }
                    var cb = Local(ColliderBounds(cap));
                    cap.transform.position += Vector3.up * (wallTop - cb.max.y);
                    Physics.SyncTransforms();
                }
            }
        }

        // Each entry is a local x and a segment count matching the run it stands in: −2 in the
        // two-ring run, 2.6 and 5.2 in the three-ring run, 8.6 and 11.4 in the four-ring run.
        // Prefabs are matched to places by index, and a missing prefab leaves its place empty.
        var place = new (float x, int n)[] { (-2f, 2), (2.6f, 3), (5.2f, 3), (8.6f, 4), (11.4f, 4) };
        var order = new[] { "Brisatro_Ladder", "Brisatro_Ladder_CoreWood", "Brisatro_Ladder_Darkwood",
                            "Brisatro_Ladder_Ashwood", "Brisatro_Ladder_Dvergr" };
        for (var i = 0; i < order.Length && i < place.Length; i++)
        {
            var prefab = Prefabs.Ladders.FirstOrDefault(l => l.name == order[i]);
            if (prefab == null)
            {
                continue;
            }
            var depth = Prefabs.VariantOf.TryGetValue(prefab, out var v) ? v.Style.RailRadius + 0.01f : 0.08f;
            for (var seg = 0; seg < place[i].n; seg++)
            {
                Spawn(prefab.name, W(place[i].x, floorTop + seg * LadderSegment.Height, wallFront + depth), _frame);
            }
        }

        // Wood torches in front of the wall, between the stacks.
        foreach (var tx in new[] { -4.3f, 0.2f, 6.8f, 12.6f })
        {
            Spawn("piece_groundtorch_wood", W(tx, floorTop, wallFront + 0.5f), _frame);
        }
        Note("showcase: built");

        try
        {
            var inv = player.GetInventory();
            // Items missing from the object database are skipped, and any failure is noted without
            // ending the showcase.
            foreach (var item in new[] { "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "HelmetTrollLeather", "CapeTrollHide", "AxeIron" })
            {
                if (ObjectDB.instance.GetItemPrefab(item) == null)
                {
                    continue;
                }
                var added = inv.AddItem(item, 1, 1, 0, 0, "", false, false);
                if (added != null)
                {
                    player.EquipItem(added, false);
                }
            }
        }
        catch (Exception e)
        {
            Note("showcase: outfit failed: " + e.Message);
        }

        // Stands in front of the three-segment stack at x 2.6, facing the wall and looking upward.
        player.transform.position = W(2.6f, floorTop + 0.05f, wallFront + 0.75f);
        player.transform.rotation = _frame * Quaternion.LookRotation(Vector3.back);
        player.SetLookDir(_frame * new Vector3(0f, 0.35f, -1f), 0f);
        Physics.SyncTransforms();
        yield return new WaitForSeconds(5);

        // In these fixed shots the height arguments are local heights above the origin, not
        // offsets from the floor top.
        Aim(W(4.2f, 2.6f, 15f), W(4.2f, 3.6f, 0f));
        yield return new WaitForSeconds(2);
        yield return Shot("showcase_hero");
        Aim(W(-2.5f, 1.2f, 9f), W(5f, 3.8f, 0f));
        yield return new WaitForSeconds(1.5f);
        yield return Shot("showcase_low");
        Aim(W(6.5f, 1.8f, 6.5f), W(4f, 2.6f, 0f));
        yield return new WaitForSeconds(1.5f);
        yield return Shot("showcase_climber");
        // Close shots are named by the order list, so an empty place still produces its picture.
        for (var i = 0; i < place.Length; i++)
        {
            Aim(W(place[i].x + 1.1f, 2.4f, wallFront + 3.2f), W(place[i].x, 2.2f, wallFront));
            yield return new WaitForSeconds(1f);
            yield return Shot($"showcase_close_{i}_{order[i]}");
        }
        Aim(W(10f, 9.6f, wallFront + 3.5f), W(8.6f, 6.5f, wallFront));
        yield return new WaitForSeconds(1.5f);
        yield return Shot("showcase_high");

        _camPos = null;
        // The layout measures are kept in fields because TrailerSteps is given only the player.
        if (TrailerOn)
        {
            _wallFront = wallFront;
            _floorTop = floorTop;
            yield return TrailerSteps(player);
        }
    }

    // Turns motion blur and depth of field off.
    private void Crisp()
    {
        try
        {
            // The instance and both setters are private and reached by reflection; a missing
            // instance or any failure is only noted.
            var inst = AccessTools.Field(typeof(CameraEffects), "m_instance").GetValue(null) as CameraEffects;
            if (inst == null)
            {
                Note("crisp: no CameraEffects");
                return;
            }
            AccessTools.Method(typeof(CameraEffects), "SetMotionBlur").Invoke(inst, new object[] { false });
            AccessTools.Method(typeof(CameraEffects), "SetDof").Invoke(inst, new object[] { false });
        }
        catch (Exception e)
        {
            Note("crisp: " + e.Message);
        }
    }

    // ---- Trailer ----------------------------------------------------------

    // One camera path, rendered frame by frame, shot after shot.
    private IEnumerator TrailerSteps(Player player)
    {
        // Old .jpg frames are removed first so the folder holds only this run's sequence.
        _frameDir = Path.Combine(Paths.GameRootPath, "Brisatro", "trailer", "frames");
        try
        {
            Directory.CreateDirectory(_frameDir);
            foreach (var stale in Directory.GetFiles(_frameDir, "*.jpg"))
            {
                File.Delete(stale);
            }
        }
        catch
        {
        }
        // Requests a windowed 1920×1080 and notes the size actually obtained after 1.5 s, since
        // every frame is read at the current screen size.
        Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
        yield return new WaitForSeconds(1.5f);
        Note($"trailer: render size {Screen.width}x{Screen.height}");
        player.SetGhostMode(true);
        Crisp();

        var floorTop = _floorTop;
        var wallFront = _wallFront;
        // Adds a four-ring wall at x 14, 16 and 18, past the end of the showcase walls, with a
        // strip of floor 2 m out in front of it.
        const float runX = 16f;
        for (float cx = runX - 2f; cx <= runX + 2f; cx += 2f)
        {
            for (var ring = 0; ring < 4; ring++)
            {
                var wall = Spawn("woodwall", W(cx, floorTop + ring * 2f, 0f), _frame);
                if (wall == null)
                {
                    continue;
                }
                var b = Local(ColliderBounds(wall));
                if (b.size.z > b.size.x)
                {
                    wall.transform.rotation = _frame * Quaternion.Euler(0f, 90f, 0f);
                    Physics.SyncTransforms();
                    b = Local(ColliderBounds(wall));
                }
                wall.transform.position += _frame * new Vector3(cx - b.center.x, 0f, -b.center.z)
                                           + Vector3.up * (floorTop + ring * 2f - b.min.y);
                Physics.SyncTransforms();
            }
        }
        for (float cx = runX - 2f; cx <= runX + 2f; cx += 2f)
        {
            Spawn("wood_floor", W(cx, floorTop - 0.1f, 2f), _frame);
        }

        // Three tall ladders standing on the ground further along.
        foreach (var (prefab, count, along) in new[] { ("Brisatro_Ladder", 8, 22f), ("Brisatro_Ladder_CoreWood", 9, 23.4f), ("Brisatro_Ladder_Dvergr", 10, 24.8f) })
        {
            var pos = W(along, 0f, 1.5f);
            pos.y = ZoneSystem.instance.GetGroundHeight(pos) - 0.2f;
            for (var seg = 0; seg < count; seg++)
            {
                Spawn(prefab, pos + Vector3.up * (seg * LadderSegment.Height), _frame);
            }
        }
        yield return new WaitForSeconds(3);

        // The ladder built up segment by segment in front of the new wall.
        var dvergr = Prefabs.Ladders.FirstOrDefault(l => l.name == "Brisatro_Ladder_Dvergr");
        var depth = dvergr != null && Prefabs.VariantOf.TryGetValue(dvergr, out var cv) ? cv.Style.RailRadius + 0.01f : 0.08f;

        var placed = new List<GameObject>();

        LadderSegment climbOn = null;
        var climbed = false;

        // Shot bounds are seconds on one trailer timeline, chosen so that each bound times 30 is a
        // whole frame: 16/3 s is frame 160. The shots join end to end from 0 to 44 s, which is
        // 1320 frames.
        var shots = new List<TrailerShot>
        {
            new TrailerShot { Name = "01_establish", From = 0f, To = 16f / 3f,
                Camera = (u, t) => (Vector3.Lerp(W(4.2f, 3.4f, 21f), W(4.2f, 2.8f, 14f), Smooth(u)), W(4.2f, 3.8f, 0f), 50f) },
            new TrailerShot { Name = "02_stack", From = 16f / 3f, To = 40f / 3f,
                Each = (u, t) =>
                {
                    // One more segment every 4/3 s, starting 0.3 s into the shot, up to four.
                    var due = Mathf.Min(4, 1 + Mathf.FloorToInt((t - 16f / 3f - 0.3f) / (4f / 3f)));
                    // Before the first 0.3 s, the floor of a small negative number is −1, so due
                    // is 0. After that one segment is due every 4/3 s, the fourth at 4.3 s into
                    // the shot, and the loop catches up if several are due on one frame.
                    while (placed.Count < due && dvergr != null)
                    {
                        var ladder = Spawn(dvergr.name, W(runX, floorTop + placed.Count * LadderSegment.Height, wallFront + depth), _frame);
                        if (ladder == null)
                        {
                            break;
                        }
                        var pc = ladder.GetComponent<Piece>();
                        // The place effect is only decoration; any failure is ignored so the
                        // segment is still counted.
                        try { pc?.m_placeEffect?.Create(ladder.transform.position, ladder.transform.rotation, ladder.transform, 1f, -1, default(ZDOID)); }
                        catch { }
                        placed.Add(ladder);
                    }
                },
                Camera = (u, t) => (W(runX + 3.4f - 1.2f * u, 1.8f + 4.5f * Smooth(u), wallFront + 6.5f), W(runX, 1.6f + 5f * Smooth(u), wallFront), 50f) },
            new TrailerShot { Name = "03_climb", From = 40f / 3f, To = 20f,
                Each = (u, t) =>
                {
                    // Searches once per frame near the base of the three-segment showcase stack at
                    // x 2.6 until a segment is found.
                    if (climbOn == null)
                    {
                        climbOn = Physics.OverlapSphere(W(2.6f, floorTop + 1f, wallFront), 0.6f)
                            .Select(c => c.GetComponentInParent<LadderSegment>())
                            .FirstOrDefault(l => l != null);
                    }
                    // Interacts only once, at 16 s on the timeline (2.67 s into this shot), with
                    // ghost mode off only for that call.
                    if (!climbed && t >= 16f && climbOn != null)
                    {
                        player.SetGhostMode(false);
                        climbOn.Interact(player, false, false);
                        player.SetGhostMode(true);
                        climbed = true;
                    }
                },
                // From 16 s the camera rises and pulls back with the climber.
                Camera = (u, t) =>
                {
                    var e = Smooth((t - 16f) / 2f);
                    var stand = Vector3.Lerp(W(3.6f, 2.2f, wallFront + 3.4f), W(4.8f, 8.2f, wallFront + 5.5f), e);
                    var look = Vector3.Lerp(W(2.6f, 1.9f, wallFront), W(2.6f, 6.6f, wallFront - 1.2f), e);
                    return (stand, look, 50f);
                } },
            new TrailerShot { Name = "04_sets", From = 20f, To = 88f / 3f,
                Camera = (u, t) =>
                {
                    // Slides the camera along from −3.5 to 12.6 past every showcase stack, eased
                    // at both ends.
                    var along = Mathf.Lerp(-3.5f, 12.6f, Smooth(u));
                    return (W(along + 1.2f, 2.3f, wallFront + 3.6f), W(along - 0.4f, 2.4f, wallFront), 45f);
                } },
            new TrailerShot { Name = "05_tall", From = 88f / 3f, To = 36f,
                Camera = (u, t) => (W(21f, 1.2f, 9.5f), W(23.4f, Mathf.Lerp(3f, 16f, Smooth(u)), 1.5f), 55f) },
            new TrailerShot { Name = "06_end", From = 36f, To = 44f,
                Camera = (u, t) => (Vector3.Lerp(W(9f, 5f, 22f), W(9f, 6f, 28f), Smooth(u)), W(9f, 4.5f, 0f), 50f) }
        };
        // Written next to the frames folder, so the frame numbers can be matched back to shots.
        WriteShotList(shots);

        // The player is put back at the three-segment stack before rendering starts, because the
        // climb shot looks for the ladder there.
        player.transform.position = W(2.6f, floorTop + 0.05f, wallFront + 0.75f);
        player.transform.rotation = _frame * Quaternion.LookRotation(Vector3.back);
        Physics.SyncTransforms();
        yield return new WaitForSeconds(2);

        foreach (var shot in shots)
        {
            yield return RenderShot(shot);
            Note($"trailer: shot {shot.Name} {shot.From:F2}-{shot.To:F2} s");
        }

        _camPos = null;
        _camFov = null;
        // The normal clock is restored after the last shot; RenderShot also clears the capture
        // rate after each shot.
        Time.captureFramerate = 0;
        Note($"trailer: {_framesSaved} frames in {_frameDir}");
    }

    // One shot rendered frame by frame: tick, aim, settle, read the pixels, write the frame.
    // Time.captureFramerate is what keeps the clock and the frames paired.
    private IEnumerator RenderShot(TrailerShot shot)
    {
        // The shot covers frames round(From·30) up to but not including round(To·30); the first
        // shot is 0..159. Time and u are worked out from the frame index, not the game clock, so
        // at frame 80 the time is 2.667 s and u is 0.5.
        var f0 = Mathf.RoundToInt(shot.From * Fps);
        var f1 = Mathf.RoundToInt(shot.To * Fps);
        // With a fixed capture rate every rendered frame advances game time by exactly 1/30 s,
        // however long it takes to render and save.
        Time.captureFramerate = Fps;
        for (var f = f0; f < f1; f++)
        {
            var time = f / (float)Fps;
            var u = (time - shot.From) / Mathf.Max(0.001f, shot.To - shot.From);
            try
            {
                // Each runs before the camera so placements made this frame are in the picture; if
                // either throws, the note is written and the previous aim stays.
                shot.Each?.Invoke(u, time);
                var framing = shot.Camera(u, time);
                _camPos = framing.pos;
                _camRot = Quaternion.LookRotation(framing.at - framing.pos);
                _camFov = framing.fov;
            }
            catch (Exception e)
            {
                Note($"trailer: {shot.Name} frame {f}: {e.Message}");
            }
            yield return new WaitForEndOfFrame();
            try
            {
                var tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
                tex.Apply();
                // Files are named by global frame index padded to five digits, such as f00160.jpg,
                // at JPEG quality 95; a failed save is noted and that frame is skipped.
                File.WriteAllBytes(Path.Combine(_frameDir, $"f{f:D5}.jpg"), tex.EncodeToJPG(95));
                Destroy(tex);
                _framesSaved++;
            }
            catch (Exception e)
            {
                Note($"trailer: frame {f} not saved: {e.Message}");
            }
            // Moves on to the next frame so that each loop iteration renders exactly one frame.
            yield return null;
        }
        Time.captureFramerate = 0;
    }

    private void WriteShotList(List<TrailerShot> shots)
    {
        try
        {
            // The CSV goes in the trailer folder above the frames, one row per shot with
            // two-decimal times; write errors are ignored.
            File.WriteAllLines(Path.Combine(Path.GetDirectoryName(_frameDir), "shots.csv"),
                new[] { "name,from,to" }.Concat(shots.Select(s => $"{s.Name},{s.From:F2},{s.To:F2}")));
        }
        catch
        {
        }
    }

    // A point under the current frame: x along the wall in metres, y up, z out from the wall.
    private static Vector3 W(float x, float y, float z) => _origin + _frame * new Vector3(x, y, z);

    /// <summary>
    /// Inverse of W, so L(W(p)) gives p back. With a 90° yaw, W(2, 0, 3) is _origin + (3, 0, −2),
    /// and L turns that back into (2, 0, 3).
    /// </summary>
    private static Vector3 L(Vector3 world) => Quaternion.Inverse(_frame) * (world - _origin);

    /// <summary>
    /// Exact only because _frame is a whole number of quarter turns, which keeps an axis-aligned
    /// box axis-aligned. The rotated size can come out negative, so each component is made
    /// positive.
    /// </summary>
    private static Bounds Local(Bounds world)
    {
        var size = Quaternion.Inverse(_frame) * world.size;
        return new Bounds(L(world.center), new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)));
    }

    private static void SetHealth(LadderSegment seg, float fraction)
    {
        var wear = seg.GetComponent<WearNTear>();
        var view = seg.GetComponent<ZNetView>();
        if (wear == null || view == null || !view.IsValid())
        {
            return;
        }
        // The stored health is set to that fraction of the component's m_health, and then the
        // private visual update is called through reflection. A missing component or an invalid
        // view leaves the segment as it is.
        view.GetZDO().Set(ZDOVars.s_health, wear.m_health * fraction);
        AccessTools.Method(typeof(WearNTear), "UpdateVisual").Invoke(wear, new object[] { false });
    }

    /// <summary>
    /// Sets position and rotation only; the field of view stays whatever it was set to before.
    /// </summary>
    private static void Aim(Vector3 from, Vector3 at)
    {
        _camPos = from;
        _camRot = Quaternion.LookRotation(at - from);
    }

    [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowMessage))]
    private static class Quiet
    {
        /// <summary>
        /// Returning false from a Harmony prefix skips the original, so game messages are kept off
        /// screen only while trailer mode is on.
        /// </summary>
        private static bool Prefix() => !TrailerOn;
    }

    // Fires the world start once the title screen exists.
    [HarmonyPatch(typeof(FejdStartup), "Start")]
    private static class MenuStart
    {
        /// <summary>
        /// Runs on every title-screen start, but _started limits it to one world start per process.
        /// </summary>
        private static void Postfix(FejdStartup __instance)
        {
            if (Enabled && !_started)
            {
                __instance.StartCoroutine(StartWorld(__instance));
            }
        }
    }

    /// <summary>
    /// One trailer shot on the shared timeline. Camera receives u, from 0 to just under 1 within
    /// the shot, and the absolute time in seconds, and returns the position, the aim point and the
    /// field of view. Each is optional and runs before Camera on every frame.
    /// </summary>
    private class TrailerShot
    {
        public string Name;
        public float From;
        public float To;
        public Func<float, float, (Vector3 pos, Vector3 at, float fov)> Camera;
        public Action<float, float> Each;
    }
}
