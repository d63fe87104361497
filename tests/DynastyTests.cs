using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using ZalvaTor;

public class DynastyTests
{
    // J2: the player builds the altar, opens the panel there and begins the dynasty; the game saves the
    // player on logout, and the next spawn of the character in that world reads the dynasty back.
    [Fact]
    public void AFoundedDynastyIsSavedWithTheCharacterAndReadBackOnTheNextSpawn()
    {
        using var game = new TestGame();
        var altar = TestGame.Build(SummonAltar.PrefabName, new Vector3(2f, 0f, 0f));
        game.Run(0.5f);
        Assert.True(TestGame.Use(altar.GetComponent<SummonAltar>()));
        game.Run(0.5f);
        TestGame.Click("Begin my dynasty here");
        var founded = TestGame.Family;
        Assert.NotNull(founded);
        Assert.Equal("Founder", founded.Active.Name);

        game.Restart();
        Assert.Equal("", TestGame.Plugin.LoadError);
        Assert.NotNull(TestGame.Family);
        Assert.Equal(founded.Active.Id, TestGame.Family.Active.Id);
        Assert.Contains(TestGame.Player.m_customData.Keys, k => k.StartsWith(DynastyPlugin.SaveKey));
    }
}
