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

    // J1: a value edited in the .cfg file is what the plug-in reads on its next load; one outside its
    // allowed range comes back clamped to the range.
    [Fact]
    public void ConfigurationEditedInItsFileIsReadOnTheNextLoadWithinItsRange()
    {
        using var game = new TestGame(enterWorld: false);
        string path = Path.Combine(BepInEx.Paths.ConfigPath, DynastyPlugin.Id + ".cfg");
        File.WriteAllText(path, File.ReadAllText(path).Replace("PopulationLimit = 20", "PopulationLimit = 7").Replace("DaysPerYear = 1", "DaysPerYear = 500"));
        game.Restart(enterWorld: false);
        Assert.Equal(7, TestGame.Plugin.PopulationLimit.Value);
        Assert.Equal(50f, TestGame.Plugin.DaysPerYear.Value);
    }
}
