// Stand-in for the host: the loader's part for other mods beside the plug-in. A run asks for them with --with NAME,NAME;
// each is NAME.dll in the plug-in folder (the stand-ins in stubs/Mods build there). They load in the order given, and, as
// the loader puts dependencies first, the plug-in loads right after the last of them that it names as a dependency.
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Bootstrap;

namespace ALIVE.Stubs.Host;

internal static partial class Program
{
    // The plug-in classes of the mods asked for, or null when one of them is not in the folder.
    private static List<Type>? Mods(string folder, string names)
    {
        var mods = new List<Type>();
        foreach (var name in names.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string path = Path.Combine(folder, name + ".dll");
            if (!File.Exists(path))
            {
                System.Console.Error.WriteLine("No " + name + ".dll in " + folder + ": build its stand-in into it (stubs/Mods/" + name + ").");
                return null;
            }
            mods.AddRange(AssemblyLoadContext.Default.LoadFromAssemblyPath(path).GetTypes()
                .Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null));
        }
        return mods;
    }

    // Loads the mods up to the last one the plug-in class depends on, or all that are left when it is null.
    private static void LoadMods(List<Type> mods, Type? plugin)
    {
        var wanted = plugin?.GetCustomAttributes<BepInDependency>().Select(d => d.DependencyGUID).ToHashSet();
        int count = wanted == null ? mods.Count : mods.FindLastIndex(m => wanted.Contains(m.GetCustomAttribute<BepInPlugin>()!.GUID)) + 1;
        foreach (var mod in mods.GetRange(0, count)) Chainloader.Load(mod);
        mods.RemoveRange(0, count);
    }
}
