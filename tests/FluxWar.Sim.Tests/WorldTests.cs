/*
 * Checks world generation and the fixed rule data. Every layout and richness must place each
 * commander on its base with the right faction and deal out deposits evenly for 2 to 6 seats. The
 * same seed must replay to an equal checksum. Each faction must fill the structure roles with
 * fixed hotkeys, and its factories must list all of its units. Paths must skirt rock and
 * structures and stop beside unreachable goals. The fixed-point trig and square root must stay
 * within 0.002 of Math.
 */
using FluxWar.Sim;
using Xunit;
using static FluxWar.Sim.Tests.Setup;

namespace FluxWar.Sim.Tests;

public class WorldTests
{
    [Fact]
    public void EveryLayoutAndRichnessBuildsAFieldForTwoToSixPlayers()
    {
        var riches = new[] { Richness.Sparse, Richness.Normal, Richness.Rich };
        foreach (var layout in MapSpec.Layouts)
        {
            var i = (int)layout;
            // Each layout once as a duel and once with 3 to 6 seats, the richness turning over.
            foreach (var players in new[] { 2, 3 + i % 4 })
            {
                // The second seat count, 3 + i % 4, gives 3 to 6 seats across layouts; layout 5,
                // for example, gets 4. Richness turns over as (i + players) % 3.
                var spec = new MapSpec { Layout = layout, Richness = riches[(i + players) % 3] };
                var factions = new string[players];
                for (var p = 0; p < players; p++) factions[p] = p % 2 == 0 ? "meridian" : "lattice";
                // The four-seat game plays as two alliances, seats 0 and 2 against seats 1 and 3.
                var alliance = players == 4 ? new[] { 0, 1, 0, 1 } : null;
                var g = new Game(factions, 11, spec, alliance);
                for (var p = 0; p < players; p++)
                {
                    Assert.Equal(g.Terrain.Bases[p].X, g.Commanders[p].Pos.X);
                    Assert.Equal(g.Terrain.Bases[p].Z, g.Commanders[p].Pos.Z);
                    Assert.Equal(factions[p], g.Commanders[p].Def.Faction);
                }
                Assert.NotEmpty(g.Terrain.Deposits);
                // Deposits are dealt in equal shares, one share per seat.
                Assert.Equal(0, g.Terrain.Deposits.Count % players);
                if (players == 2)
                    Assert.Equal(new[] { 12, 20, 28 }[(int)spec.Richness], g.Terrain.Deposits.Count);
                if (alliance != null) Assert.True(g.Allied(0, 2) && !g.Allied(0, 1));
            }
        }
    }

    [Fact]
    public void TheSameSeedGivesTheSameGameAndAnotherSeedOtherGround()
    {
        var a = Duel(MapLayout.Mesas, 3);
        var b = Duel(MapLayout.Mesas, 3);
        for (var i = 0; i < 60; i++) { a.Step(); b.Step(); }
        Assert.Equal(60, a.Tick);
        Assert.Equal(a.Checksum(), b.Checksum());
        // Only the seed differs, 3 against 4, and the height fields must differ.
        Assert.NotEqual(a.Terrain.Heights, Duel(MapLayout.Mesas, 4).Terrain.Heights);

        var spec = new MapSpec { Layout = MapLayout.Lakes, Richness = Richness.Rich };
        Assert.Equal("Twin Lakes, rich ore", spec.Describe());
        Assert.Equal("The Rift", MapSpec.Name(MapLayout.Rift));
        Assert.StartsWith("Flat, open grassland", MapSpec.Blurb(MapLayout.Steppe));
    }

    [Fact]
    public void EachFactionCoversTheStructureRolesAndItsFactoriesListTheirUnits()
    {
        Role[] structures = { Role.Extractor, Role.Generator, Role.Storage, Role.BotLab, Role.Factory,
            Role.Airfield, Role.Defense, Role.AirDefense, Role.Assist, Role.Radar };
        // Expected hotkeys, listed in the same order as the structures array.
        var keys = new[] { "Z", "X", "C", "V", "B", "N", "F", "G", "H", "J" };
        var classOf = new Dictionary<Role, UnitClass> { [Role.BotLab] = UnitClass.Bot, [Role.Factory] = UnitClass.Vehicle, [Role.Airfield] = UnitClass.Air };
        Assert.Equal(2, Defs.FactionList.Count);
        foreach (var f in Defs.FactionList)
        {
            var ids = new List<string>();
            for (var i = 0; i < structures.Length; i++)
            {
                var s = Defs.Get(f.Roles[structures[i]]);
                Assert.Equal(Kind.Building, s.Kind);
                Assert.Equal(keys[i], s.Hotkey);
                ids.Add(s.Id);
            }
            var units = Defs.All.FindAll(d => d.Faction == f.Id && d.IsUnit && !d.Commander);
            var listed = new List<string>();
            foreach (var fac in Defs.All.FindAll(d => d.Faction == f.Id && d.Factory))
                for (var i = 0; i < fac.BuildOptions.Length; i++)
                {
                    var u = Defs.Get(fac.BuildOptions[i]);
                    Assert.Equal(classOf[fac.Role], u.Class);
                    // A factory's options take the hotkeys Z, X, C, V and B in the order they are
                    // listed.
                    Assert.Equal("ZXCVB"[i].ToString(), u.Hotkey);
                    listed.Add(u.Id);
                }
            // Every non-commander unit of the faction must appear in some factory list; sorting by
            // Index lines the listed units up with Defs.All's order.
            Assert.Equal(units.ConvertAll(u => u.Id), listed.OrderBy(id => Defs.Get(id).Index));
            // Builders and commanders must offer exactly the faction's structures, in the order of
            // the roles array.
            foreach (var b in Defs.All.FindAll(d => d.Faction == f.Id && d.IsUnit && (d.Role == Role.Builder || d.Commander)))
                Assert.Equal(ids, b.BuildOptions);
        }
    }

    [Fact]
    public void PathsGoAroundRockAndStructuresAndAnUnreachableGoalIsReported()
    {
        var g = Duel(MapLayout.Mesas);
        var nav = g.Nav;
        Fix x0 = -20, x1 = 20;
        // The straight line from x -20 to x 20 along z 0 crosses the centre rock.
        Assert.False(nav.LineClear(x0, 0, x1, 0));   // the centre rock
        AssertPathClear(nav, x0, 0, x1, 0, out var reached);
        Assert.True(reached);

        // a wall of structures across an open stretch
        Fix sx = -70, sz = 60;
        Assert.True(nav.LineClear(sx, sz, sx + 20, sz));
        // Seven structures 2 apart in z, from sz - 6 to sz + 6 at x = sx + 10, wall off the
        // straight line.
        for (var k = -3; k <= 3; k++) nav.SetStructure(sx + 10, sz + k * 2, 2, 1);
        Assert.False(nav.Walkable(sx + 10, sz));
        Assert.False(nav.LineClear(sx, sz, sx + 20, sz));
        AssertPathClear(nav, sx, sz, sx + 20, sz, out reached);
        Assert.True(reached);

        // the top of the centre rock cannot be reached: the path ends beside it
        var path = nav.FindPath(x0, 0, 0, 0, out reached);
        // The goal (0, 0) is on top of the rock; the path ends instead on walkable ground beside
        // it.
        Assert.False(reached);
        Assert.True(nav.Walkable(path[^1].X, path[^1].Z));

        // flat ground split by a ridge at x = 32 but for a neck two cells wide, too narrow for a
        // footprint: the far side cannot be reached either
        var t = new Terrain(7);
        const int row = Terrain.Res + 1;
        for (var k = 0; k < t.Heights.Length; k++)
            t.Heights[k] = k % row == 80 && (k / row < 60 || k / row > 64) ? Fix.I(30) : Fix.Zero;
        nav = new NavGrid(t, Game.Bound);
        path = nav.FindPath(0, 0, 60, 0, out reached);
        Assert.False(reached);
        Assert.True(nav.Walkable(path[^1].X, path[^1].Z));
    }

    /// <summary>
    /// Walks a found path, checking that each leg is a clear straight line from the previous point
    /// and that the path ends exactly on the goal.
    /// </summary>
    static void AssertPathClear(NavGrid nav, Fix x, Fix z, Fix tx, Fix tz, out bool reached)
    {
        var path = nav.FindPath(x, z, tx, tz, out reached);
        Assert.True(path.Count > 1);
        foreach (var p in path)
        {
            Assert.True(nav.LineClear(x, z, p.X, p.Z));
            x = p.X; z = p.Z;
        }
        Assert.Equal(tx, x);
        Assert.Equal(tz, z);
    }

    [Fact]
    public void FixedPointFunctionsStayCloseToTheMathLibrary()
    {
        for (var i = -40; i <= 40; i++)
        {
            // Angles run from -6.8 to 6.8 in steps of 0.17.
            var a = i * 0.17;
            Assert.InRange(Fix.Sin(Fix.F(a)).ToFloat() - Math.Sin(a), -0.002, 0.002);
            Assert.InRange(Fix.Cos(Fix.F(a)).ToFloat() - Math.Cos(a), -0.002, 0.002);
            var y = i * 1.3 - 7;
            var x = 13 - i * 0.9;
            Assert.InRange(Fix.Atan2(Fix.F(y), Fix.F(x)).ToFloat() - Math.Atan2(y, x), -0.002, 0.002);
            // Square roots are checked from 0 up to 1500, in steps of 37.5.
            var s = Math.Abs(i) * 37.5;
            Assert.InRange(Fix.Sqrt(Fix.F(s)).ToFloat() - Math.Sqrt(s), -0.002, 0.002);
        }
    }
}
