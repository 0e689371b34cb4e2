using System.IO;
using UnityEngine;
using Xunit;

public class JobTests
{
    [Fact]
    public void StartShowsTheMainMenuWithItsMusic()
    {
        using (Harness h = new Harness())
        {
            Assert.True(h.Visible("StartButtonMainMenu"));
            AudioSource music = (AudioSource)h.Get("audio");
            Assert.Equal("MainMenuMusic", music.clip.name);
            Assert.True(music.isPlaying);
            Assert.Equal(1, h.Save("level"));
        }
    }
}
