/*
 * Runs a defeat and then a win through the history, stats and cycle updaters and checks that only
 * the win leaves a mark. It then checks that fixing a loaded world state drops the failed cities
 * it already holds.
 */
using Eremite.Services;
using Eremite.WorldMap;
using Xunit;

namespace WelroDex.Tests
{
    // J16: a defeat leaves no history, stats, failed city or cycle progress; a win does its plain work.
    public class DefeatTests
    {
        public DefeatTests() => Game.Load();

        [Fact]
        public void ADefeatLeavesNoTraceAndAWinCounts()
        {
            var (stats, history, cycle) = (new StatsService(), new GameHistoryCreator(), new CycleStateGameUpdater());
            // The defeat comes first, so any trace it left would still show after the win's calls.
            foreach (bool won in new[] { false, true })
            {
                history.SaveHistory(won);
                stats.GameFinished(won);
                cycle.AddFailedCity(won, "Lost City");
                cycle.GameFinished(won, won ? "Won City" : "Lost City");
            }
            Assert.Equal(new[] { true }, history.history);
            // One win and no defeat recorded, and the single year comes from the win alone.
            Assert.Equal((1, 0), (stats.wins, stats.defeats));
            Assert.Empty(cycle.World.failedCities);
            Assert.Equal(1, cycle.years);

            var loaded = new WorldStateService().FixState(new WorldState { failedCities = { "Old City", "Older City" } });
            Assert.Empty(loaded.failedCities);
        }
    }
}
