using System.IO;
using UnityEngine;
using Xunit;

// High scores: the top-10 table keeps its order and survives a restart.
[Collection("Engine")]
public class HiScoresTests
{
    [Fact]
    public void ScoresRankDescendingDropTheTenthAndSurviveARestart()
    {
        Engine.Reset();
        Engine.PrefsPath = Path.Combine(Path.GetTempPath(), "hiscores-" + System.Guid.NewGuid() + ".txt");
        Engine.RegisterScene("empty", () => { });
        Engine.Boot("empty");
        for (int i = 1; i <= 10; i++) Assert.Equal(0, HiScores.Insert(i * 100));
        Assert.Equal(-1, HiScores.Insert(50));       // below the tenth: out
        Assert.Equal(-1, HiScores.Insert(0));        // non-positive never enters
        Assert.Equal(2, HiScores.Insert(850));       // 1000, 900, 850, ...

        Engine.Reset();                              // a new start reads the saved table
        Engine.RegisterScene("empty", () => { });
        Engine.Boot("empty");
        int[] s = HiScores.Load();
        Assert.Equal(new[] { 1000, 900, 850, 800, 700, 600, 500, 400, 300, 200 }, s);
        File.Delete(Engine.PrefsPath);
    }
}
