using FluxWar.Sim;
using Xunit;

namespace FluxWar.Sim.Tests;

public class WorldTests
{
    [Fact]
    public void CommandersStandOnTheirBasesAndStepAdvancesTheTick()
    {
        var g = new Game(new[] { "meridian", "lattice" }, 42, new MapSpec { Layout = MapLayout.Rift, Richness = Richness.Rich });
        for (var p = 0; p < 2; p++)
        {
            Assert.Equal(g.Terrain.Bases[p].X, g.Commanders[p].Pos.X);
            Assert.Equal(g.Terrain.Bases[p].Z, g.Commanders[p].Pos.Z);
        }
        Assert.Equal("architect", g.Commanders[0].Def.Id);
        g.Step();
        g.Step();
        Assert.Equal(2, g.Tick);
    }
}
