using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test gets its own game folder, the example's world and a fresh load of the plug-in through
// BepInEx, with the console log captured. The game is one static world, so tests run one at a time.
public abstract class HostTest : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("fenranor").FullName;
    protected readonly StringWriter Log = new StringWriter();
    protected BepInEx.BaseUnityPlugin Plugin;

    protected HostTest()
    {
        Console.SetOut(Log);
        BepInEx.Paths.SetRoot(Root);
        ResetPlugin();
    }

    protected string ConfigFile(string name) => Path.Combine(Root, "BepInEx", "config", "DallaNo.MiviVan" + name);

    // Writes files into BepInEx/config before the load, as a player's edits would be.
    protected void Start(params (string name, string text)[] configFiles)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile("")));
        foreach (var f in configFiles) File.WriteAllText(ConfigFile(f.name), f.text);
        Plugin = World.Load(Root);
        World.Start();
    }

    protected string Run(string line)
    {
        int shown = World.Console.m_chatBuffer.Count;
        World.Console.TryRunCommand(line);
        return string.Join("\n", World.Console.m_chatBuffer.Skip(shown));
    }

    protected static Inventory Bag => World.Player.GetInventory();

    protected static void Click(UnityEngine.UI.Button button) => button.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null));

    protected static void Frames(int n)
    {
        for (int i = 0; i < n; i++) EngineLoop.Frame(0.1f);
    }

    // The plug-in keeps its caches in statics, as it may in the game where it loads once; a new load
    // here starts them afresh.
    private static void ResetPlugin()
    {
        foreach (Type t in typeof(MiviVan.Plugin).Assembly.GetTypes().Where(t => !t.IsGenericTypeDefinition))
            foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.IsLiteral && !f.IsInitOnly) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
        Set(typeof(MiviVan.SalvageTab), "_lastMainRow", -1);
        Set(typeof(MiviVan.SalvageTab), "HoldCount", int.MaxValue);
        Set(typeof(MiviVan.SalvageEngine), "_recipeCount", -1);
        ((IDictionary)Get(typeof(MiviVan.ScrapRules), "StandIns")).Clear();
        Get(typeof(MiviVan.ScrapRules), "StandInSet").GetType().GetMethod("Clear").Invoke(Get(typeof(MiviVan.ScrapRules), "StandInSet"), null);
    }

    private static object Get(Type t, string field) => t.GetField(field, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
    private static void Set(Type t, string field, object value) => t.GetField(field, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).SetValue(null, value);

    public void Dispose()
    {
        foreach (MonoBehaviour m in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>()) UnityEngine.Object.Destroy(m.gameObject);
        Chainloader.PluginInfos.Clear();
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        Directory.Delete(Root, true);
    }
}
