/*
 * Runs the AI against a seat that gives no orders and checks that each difficulty stays within its
 * AILevel caps on builders and army every tick while getting extractors, a factory and units by
 * three minutes. A Hard AI must then go on to win. A second test drives a CommandBot whose
 * commands go through a Lockstep peer's Queue, with Send doing nothing but counting packets, and
 * checks that it expands and produces.
 */
using FluxWar.Sim;
using Xunit;
using static FluxWar.Sim.Tests.Setup;

namespace FluxWar.Sim.Tests;

public class AITests
{
    const int Minute = Game.TicksPerSecond * 60;

    [Fact]
    public void EachDifficultyBuildsAnEconomyAndAnArmyWithinItsTuning()
    {
        foreach (var level in new[] { Difficulty.Easy, Difficulty.Normal, Difficulty.Hard })
        {
            var g = Duel(MapLayout.Mesas);
            var ai = new AI(g, 1, level);
            var tuning = AILevel.For(level);
            // Scans the entity list again on each call, so the counts reflect the state after the
            // latest Step and Update.
            List<Entity> Mine(Func<Entity, bool> which) => g.Entities.FindAll(e => e.Team == 1 && which(e));
            while (g.Tick < 3 * Minute)
            {
                g.Step();
                ai.Update();
                // The caps are checked after every tick, not only at the end, so even a brief
                // overshoot fails the test.
                Assert.True(Mine(e => e.Def.Role == Role.Builder).Count <= tuning.MaxBuilders);
                Assert.True(Mine(e => e.IsUnit && e.Def.Weapon != null && !e.Def.Commander).Count <= tuning.ArmyCap);
            }
            Assert.True(Mine(e => e.Def.Role == Role.Extractor && e.Complete).Count >= 3, level.ToString());
            Assert.NotEmpty(Mine(e => e.Def.Factory && e.Complete));
            Assert.True(g.Stats[1].UnitsMade >= 3, level.ToString());

            // a Hard AI goes on to beat a seat that does nothing
            if (level != Difficulty.Hard) continue;
            // Seat 0 has no AI, so within ten minutes the Hard AI should defeat it and be reported
            // as the winner.
            while (g.Winner < 0 && g.Tick < 10 * Minute) { g.Step(); ai.Update(); }
            Assert.Equal(1, g.Winner);
            Assert.True(g.Defeated[0]);
        }
    }

    [Fact]
    public void ACommandBotExpandsAndProducesThroughLockstep()
    {
        var start = new StartInfo { Seed = 9, Factions = new[] { "lattice", "meridian" } };
        var g = start.NewGame();
        var peer = new Lockstep(g, 0, new[] { 0 }, start);
        var bot = new CommandBot(g, 0, 5, peer.Queue);
        var sent = 0;
        peer.Send = _ => sent++;
        while (g.Tick < 4 * Minute)
        {
            Assert.True(peer.TryStep());
            bot.Update();
        }
        // This expects at least one packet per turn. Over four minutes of ticks, that means at
        // least Tick / TicksPerTurn Send calls.
        Assert.True(sent >= g.Tick / Lockstep.TicksPerTurn);
        Assert.True(g.Stats[0].StructuresBuilt >= 3);
        Assert.Contains(g.Entities, e => e.Team == 0 && e.Def.Factory && e.Complete);
        Assert.True(g.Stats[0].UnitsMade >= 1);
    }
}
