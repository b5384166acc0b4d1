using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The music video from the hangar's console, bar by bar on the song.
[Collection("Engine")]
public class VideoTests
{
    static VideoDirector Director => VideoDirector.Instance;

    /// <summary>Steps the player loop until the video's song reaches the bar.</summary>
    static void RunToBar(float bar)
    {
        float end = Time.unscaledTime + 60f;
        while (Time.unscaledTime < end && !(Director != null && SongClock.Running && Director.BarNow >= bar)) Engine.Step();
        Assert.NotNull(Director);
        Assert.InRange(Director.BarNow, bar, bar + 0.05f);
    }

    /// <summary>Segments of the game's text beams in the white the credits write a name in (as many as
    /// VectorFont writes for the name once it is written in full).</summary>
    static int CreditNameSegments()
    {
        var text = Object.FindObjectsByType<BeamMesh>(FindObjectsSortMode.None).First(b => b.name == "GameText");
        return text.GetComponent<MeshFilter>().sharedMesh.colors.Count(c => c.Equals(new Color(1f, 1f, 1f, 0.9f))) / 2;
    }

    [Fact]
    public void TheVideoFromTheHubPlaysTheStoryTheRaceTheCreditsAndTheTitleOnTheSongsBarsAndGoesBack()
    {
        Play.Boot(Host.Scenes.Race);
        Engine.Run(1f);
        var game = Play.Game;
        Assert.Equal("Title", game.MenuState);
        VideoDirector.LaunchFromHub(game.stages[game.SongStageIndex].song);   // the hangar's video console
        Assert.True(VideoDirector.Active && Director.FromHub);

        // The story covers the hangar from the song's first bar; the vehicle tour runs from bar 9.25.
        RunToBar(6f);
        Assert.True(StoryCinematic.Covering);
        Assert.Equal("Title", Play.Game.MenuState);
        RunToBar(10f);
        Assert.True(Director.TourActive);
        // The video's test jump: the race the tour launches starts at bar 74.5 instead of the GO bar.
        VideoDirector.JumpTarget = (74.5f - Director.firstBar) * Director.BarSeconds;
        Assert.True(Play.RunUntil("Racing", 20));
        Assert.InRange(Director.BarNow, 74.5f, 74.55f);
        Assert.False(StoryCinematic.Covering);
        Assert.True(SongStage.Active && SongStage.Skipped && SongPilot.Armed);

        // The credits write their names in the breakdown's cinematic view, bars 75.25-79.
        RunToBar(76.3f);
        Assert.True(ChaseCamera.CinematicNow);
        Assert.Equal(JobTests.TextSegments("KESTREL7"), CreditNameSegments());
        RunToBar(78.3f);
        Assert.Equal(JobTests.TextSegments("VOLT CANTOR"), CreditNameSegments());
        // The title cinematic covers the race over bars 87-89, the hangar fly-away over 89-93.
        RunToBar(88f);
        Assert.True(TitleCinematic.Covering && !HangarFlyby.Covering);
        RunToBar(91f);
        Assert.True(HangarFlyby.Covering && !TitleCinematic.Covering);
        Assert.Equal("Racing", Play.Game.MenuState);
        RunToBar(93.5f);
        Assert.False(HangarFlyby.Covering);
        Assert.Null(Director.GetComponent<TitleCinematic>());
        // The finish on the song's last crash (bar 105); 9 s after "Finish" the director reloads
        // the hub's scene and takes its leave.
        Assert.True(Play.RunUntil("Outro", 25));
        Assert.InRange(Director.BarNow, 104.8f, 105.2f);
        Assert.True(Play.RunUntil("Finish", 10));
        var raced = Play.Game;
        float finished = Time.unscaledTime;
        while (Director != null && Time.unscaledTime < finished + 10f) Engine.Step();
        Assert.InRange(Time.unscaledTime - finished, 9f, 9.1f);
        Assert.False(VideoDirector.Active || GameInput.Driven);
        Assert.NotSame(raced, Play.Game);
    }
}
