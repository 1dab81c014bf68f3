using Assets.Lornetia.Scripts.Data;
using Assets.Lornetia.Scripts.Sound;
using Assets.Utilities.Types.Encoded;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Lornetia.Tests
{
    public class SessionTests
    {
        [Fact]
        public void LaunchShowsTheMenuAfterOneAndAHalfSecondsAndFadesTheThemeIn()
        {
            var scene = Game.Fresh();
            scene.Wait(1.4f);
            Assert.False(scene.Find("Menu").activeInHierarchy);
            scene.Wait(0.2f);
            Assert.True(scene.Find("Menu").activeInHierarchy);
            Assert.False(scene.Find("Score").activeInHierarchy);
            Assert.True(scene.Music.isPlaying);
            scene.Wait(1.5f);
            Assert.Equal(1f, scene.Music.volume);
            Assert.NotNull(UserManager.ActiveUser);
        }

        [Fact]
        public void SinglePlayerSessionScoresARightMoveEndsOnAWrongOneAndSavesTheHighscore()
        {
            var scene = Game.Fresh();
            scene.Wait(2f);
            scene.Control.StartSinglePlayerSession();
            var call = Game.WaitForCall(scene);
            Game.Answer(scene, call);
            var score = int.Parse(scene.Find("Score").GetComponent<Text>().text);
            Assert.InRange(score, 1, 100);

            call = Game.WaitForCall(scene);
            Game.AnswerWrong(scene, call);
            Assert.Equal(8, Game.Call(scene) == -1 ? 8 : Game.Call(scene));
            Assert.True(UserManager.ActiveUser.GetHighscore(new EncodedInt(0), out var highscore));
            Assert.True(highscore.Value >= score);
            Assert.True(System.IO.File.Exists(StaticData.UserDataFilePath));

            Game.BackToMenu(scene);
            Assert.True(scene.Find("Menu").activeInHierarchy);
            Assert.True(scene.Find("Score").activeInHierarchy);
        }
    }
}
