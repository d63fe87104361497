using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;
using ZalvaTor;

public class StartupTests
{
    // J1: the loader adds the plug-in; Awake binds the configuration into its .cfg file, applies the
    // Harmony patches and adds the plug-in's components.
    [Fact]
    public void LoadingThePluginBindsItsConfigurationPatchesTheGameAndAddsItsComponents()
    {
        using var game = new TestGame(enterWorld: false);
        var plugin = TestGame.Plugin;
        Assert.NotNull(plugin);
        string cfg = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, DynastyPlugin.Id + ".cfg"));
        Assert.Contains("PopulationLimit = 20", cfg);
        Assert.Contains("[Progression]", cfg);
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        Assert.Contains("Player.OnSpawned", patched);
        Assert.Contains("Player.Save", patched);
        Assert.Contains("Container.Interact", patched);
        Assert.NotNull(plugin.GetComponent<FamilyPanel>());
        Assert.NotNull(plugin.GetComponent<CompanionConversation>());
        Assert.NotNull(plugin.GetComponent<HostedVillageNetwork>());
    }
}
