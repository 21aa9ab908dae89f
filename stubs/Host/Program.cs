// Stand-in for the host: the game's start, the loader's and the engine's part and no more. It lays out the folders
// under the root, loads the named plug-in from BepInEx/plugins (or --plugins), makes its component as the loader
// does (Awake), starts the game's world as a dedicated server or as a client that joins one, runs frames (Update,
// LateUpdate, OnGUI) until Ctrl+C or --frames, and then stops the plug-in (OnApplicationQuit, OnDestroy).
using System.Reflection;
using System.Runtime.Loader;
using ALIVE.Stubs;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ALIVE.Stubs.Host;

internal static partial class Program
{
    private const int FramesPerSecond = 30;

    private static readonly Dictionary<string, string> PluginFiles = new(StringComparer.Ordinal)
    {
        ["server"] = "ALIVE.Server.Plugin.dll",
        ["player"] = "ALIVE.Client.Player.dll",
        ["admin"] = "ALIVE.Client.Admin.dll",
        // A game with no plug-in at all.
        ["vanilla"] = string.Empty,
    };

    internal static int Main(string[] args)
    {
        if (args.Length == 0 || !PluginFiles.TryGetValue(args[0], out var file))
            return Usage("say server, player, admin or vanilla first");
        string role = args[0];
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 1; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--", StringComparison.Ordinal) || i + 1 >= args.Length)
                return Usage("cannot read " + args[i]);
            options[args[i].Substring(2)] = args[++i];
        }
        if (!options.TryGetValue("root", out var root))
            return Usage("--root is needed");
        int port = int.Parse(options.GetValueOrDefault("port", "2456"));
        int frames = int.Parse(options.GetValueOrDefault("frames", "0"));

        // The loader's folders.
        Paths.SetRoot(root);
        string pluginFolder = Path.GetFullPath(options.GetValueOrDefault("plugins", Paths.PluginPath));
        string pluginPath = Path.Combine(pluginFolder, file);
        if (file.Length > 0 && !File.Exists(pluginPath))
        {
            System.Console.Error.WriteLine("No " + file + " in " + pluginFolder + ": build the plug-in into it (see stubs/README.md) or give --plugins.");
            return 2;
        }
        Application.isBatchMode = role == "server";

        bool stop = false;
        System.Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop = true;
        };

        // The modding library is the stand-in's own, so it counts as loaded.
        Chainloader.Provide(Jotunn.Main.ModGuid, Jotunn.Main.ModName, Jotunn.Main.Version, typeof(Jotunn.Main));
        var mods = Mods(pluginFolder, options.GetValueOrDefault("with", string.Empty));
        if (mods == null) return 2;
        var plugins = file.Length > 0 ? Load(pluginPath, mods) : null;
        if (plugins?.Count == 0)
        {
            System.Console.Error.WriteLine("No plug-in in " + pluginPath + " could be loaded.");
            return 3;
        }

        // The world loads after the plug-ins woke, as in the game.
        try
        {
            if (role == "server")
                GameWorld.StartServer(port, options.GetValueOrDefault("world", "Dedicated"));
            else
                GameWorld.StartClient(options.GetValueOrDefault("connect", "127.0.0.1:" + port),
                    options.GetValueOrDefault("id", "Steam_" + (role == "admin" ? "2" : "1")),
                    options.GetValueOrDefault("name", role == "admin" ? "Admin" : "Player"));
        }
        catch (Exception e)
        {
            System.Console.Error.WriteLine("The game could not start: " + e.Message);
            Engine.Quit();
            return 4;
        }

        if (options.TryGetValue("script", out var script))
        {
            try { Script.Load(script); }
            catch (Exception e) when (e is IOException || e is ScriptException)
            {
                System.Console.Error.WriteLine("The script could not be read: " + e.Message);
                Engine.Quit();
                return 5;
            }
        }

        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (long frame = 0; !stop && !Application.QuitAsked && (frames <= 0 || frame < frames); frame++)
        {
            // A client with no server yet tries again each second.
            if (frame % FramesPerSecond == 0) GameWorld.TryJoin();
            if (!Script.Tick())
            {
                Engine.Quit();
                return 6;
            }
            Engine.Frame();
            long due = (frame + 1) * 1000 / FramesPerSecond;
            long wait = due - clock.ElapsedMilliseconds;
            if (wait > 0) Thread.Sleep((int)wait);
        }
        Engine.Quit();
        return 0;
    }

    // Loads the plug-in's assembly; what it needs comes from its own folder (its .deps.json), except what the host
    // itself has loaded (the stand-in and the patching library), which it shares.
    private static List<BaseUnityPlugin> Load(string pluginPath, List<Type> mods)
    {
        var resolver = new AssemblyDependencyResolver(pluginPath);
        string folder = Path.GetDirectoryName(pluginPath)!;
        AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            string? path = resolver.ResolveAssemblyToPath(name);
            if (path == null)
            {
                string beside = Path.Combine(folder, name.Name + ".dll");
                path = File.Exists(beside) ? beside : null;
            }
            return path == null ? null : context.LoadFromAssemblyPath(path);
        };
        AssemblyLoadContext.Default.ResolvingUnmanagedDll += (assembly, name) =>
        {
            string? path = resolver.ResolveUnmanagedDllToPath(name);
            return path == null ? IntPtr.Zero : System.Runtime.InteropServices.NativeLibrary.Load(path);
        };
        var assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(pluginPath);
        var loaded = new List<BaseUnityPlugin>();
        foreach (var type in assembly.GetTypes())
        {
            if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.GetCustomAttribute<BepInPlugin>() == null)
                continue;
            LoadMods(mods, type);
            var plugin = Chainloader.Load(type);
            if (plugin != null) loaded.Add(plugin);
        }
        LoadMods(mods, null);
        return loaded;
    }

    private static int Usage(string why)
    {
        System.Console.Error.WriteLine(why);
        System.Console.Error.WriteLine("usage: ALIVE.Host server|player|admin|vanilla --root DIR [--port N] [--connect 127.0.0.1:N] [--id PLATFORMID] [--name CHARACTER] [--frames N] [--plugins DIR] [--world NAME] [--script FILE] [--with MOD,MOD]");
        return 1;
    }
}
