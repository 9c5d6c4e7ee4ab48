/*
 * Drives units through Game.Step using commands from Setup.Cmd, stepping with RunUntil until a
 * condition holds. The tests cover moving, formation spread, attack and attack-move, paying for
 * construction as it progresses, placement rules, reclaiming wrecks, and factory queues with rally
 * points and repeat. Each test builds its own Duel, so no state carries over between them.
 * Positions are checked against DistTo tolerances rather than for exact equality.
 */
using FluxWar.Sim;
using Xunit;
using static FluxWar.Sim.Tests.Setup;

namespace FluxWar.Sim.Tests;

// Orders, construction, reclaim and production, driven by Commands through Step.
public class OrderTests
{
    [Fact]
    public void MoveArrivesAndAGroupSpreadsInFormation()
    {
        var g = Duel();
        var tank = g.Spawn("warden", 0, 50, 50);
        var go = Cmd(CommandType.Move, 0, tank);
        go.X = 70; go.Z = 62;
        // The order list empties when the unit arrives, so that serves as the stop condition
        // within 600 ticks.
        Assert.True(RunUntil(g, () => tank.Orders.Count == 0, 600, first: new[] { go }));
        Assert.True(tank.DistTo(70, 62) < 1);

        var group = new List<Entity>();
        // Four units are spawned one apart along x, and all get a single Move to the same point.
        for (var i = 0; i < 4; i++) group.Add(g.Spawn("skitter", 0, 50 + i, 50));
        var move = Cmd(CommandType.Move, 0, group.ToArray());
        move.X = 60; move.Z = 70;
        Assert.True(RunUntil(g, () => group.TrueForAll(u => u.Orders.Count == 0), 600, first: new[] { move }));
        for (var i = 0; i < 4; i++)
        {
            Assert.True(group[i].DistTo(60, 70) < 4);
            // Each unit must end within 4 of the goal but more than 2 from every other unit, so
            // the group spreads around the point instead of stacking on it.
            for (var j = 0; j < i; j++) Assert.True(group[i].DistTo(group[j].Pos.X, group[j].Pos.Z) > 2);
        }
    }

    [Fact]
    public void AttackMoveEngagesAnEnemyMetOnTheWay()
    {
        var g = Duel();
        var tank = g.Spawn("warden", 0, 40, 40);
        var enemy = g.Spawn("skitter", 1, 60, 60);
        var cmd = Cmd(CommandType.AttackMove, 0, tank);
        cmd.X = 80; cmd.Z = 80;
        // The enemy at (60, 60) lies on the line from (40, 40) to (80, 80), so the attack-move
        // must meet it.
        Assert.True(RunUntil(g, () => enemy.Dead, 900, first: new[] { cmd }));
        // The tank is still more than 10 from the goal after the kill and its one order is still
        // in place, so it stopped to fight rather than finishing the move.
        Assert.True(tank.DistTo(80, 80) > 10);
        Assert.Single(tank.Orders);
    }

    [Fact]
    public void AttackKillsItsTargetAndALostTargetBecomesAnAttackMove()
    {
        var g = Duel();
        var tank = g.Spawn("brute", 0, 50, 50);
        var target = g.Spawn("rigger", 1, 60, 70);
        // The target is made visible to seat 0 before the attack, because losing sight of a target
        // is what turns the order into an attack-move below.
        RunUntil(g, () => target.VisibleTo[0], 12);
        var attack = Cmd(CommandType.Attack, 0, tank);
        attack.Target = target.Id;
        Assert.True(RunUntil(g, () => target.Dead, 900, first: new[] { attack }));
        Assert.Equal(1, tank.Kills);
        Assert.Equal(1, g.Stats[0].Destroyed);
        Assert.Equal(1, g.Stats[1].UnitsLost);
        // One more step lets the finished attack order on the dead target be cleared.
        g.Step();
        Assert.Empty(tank.Orders);

        var far = g.Spawn("rigger", 1, 60, 60);
        RunUntil(g, () => far.VisibleTo[0], 12);
        attack.Target = far.Id;
        g.Step(new[] { attack });
        Assert.Equal(OrderType.Attack, tank.Orders[0].Type);
        // After the target jumps out of sight, the Attack order becomes an AttackMove whose X is
        // 100, the target's new position.
        far.Pos.X = 100; far.Pos.Z = 100;   // out of sight at once
        Assert.True(RunUntil(g, () => tank.Orders[0].Type == OrderType.AttackMove, 12));
        Assert.Equal((Fix)100, tank.Orders[0].X);

        g.Step(new[] { Cmd(CommandType.Stop, 0, tank) });
        Assert.Empty(tank.Orders);
    }

    [Fact]
    public void BuildingSpawnsASitePaysAsItGoesAndCompletes()
    {
        var g = Duel(MapLayout.Mesas);
        var com = g.Commanders[0];
        var events = new List<GameEvent>();
        var build = Cmd(CommandType.Build, 0, com);
        build.DefId = "generator"; build.X = -76; build.Z = 76;
        // Placement is confirmed legal first, so any failure below comes from the building itself.
        Assert.True(g.CanPlace("generator", -76, 76));
        Entity site = null;
        Assert.True(RunUntil(g, () => (site = g.Entities.Find(e => e.Def.Id == "generator")) != null, 300, events, new[] { build }));
        Assert.False(site.Complete);
        RunUntil(g, () => site.Built > Fix.F(0.5), 600);
        // Spending follows progress: once the site is past half built, OreSpent lies between 60
        // and 80.
        Assert.InRange(g.Stats[0].OreSpent.ToFloat(), 60, 80);    // half of its 140 ore
        Assert.True(RunUntil(g, () => site.Complete, 600, events));
        Assert.Equal(1, g.Stats[0].StructuresBuilt);
        Assert.Contains(events, e => e.Type == EventType.Message && e.Text == "Sun Array complete");
        Assert.Contains(events, e => e.Type == EventType.Built && e.Entity == site);

        // an existing site is finished by its id
        var shell = g.Spawn("capacitor", 0, -96, 80, Fix.F(0.1));
        // The capacitor spawned at 0.1 built is an unfinished site. A Build with a Target and no
        // DefId sends the commander to finish it.
        var help = Cmd(CommandType.Build, 0, com);
        help.Target = shell.Id;
        Assert.True(RunUntil(g, () => shell.Complete, 900, first: new[] { help }));
        // Finishing an existing site also counts as a structure built.
        Assert.Equal(2, g.Stats[0].StructuresBuilt);
    }

    [Fact]
    public void PlacementRulesAndABuilderSentToAnImpossibleSpot()
    {
        var g = Duel(MapLayout.Mesas);
        // Deposits[0] serves as a known extractor spot for checking placement: deposit-only roles,
        // bare ore, an occupied spot, map bounds and overlap.
        var dep = g.Terrain.Deposits[0];
        Assert.True(g.CanPlace("extractor", dep.X, dep.Z));
        Assert.False(g.CanPlace("extractor", dep.X + 6, dep.Z + 6));      // off the deposit
        Assert.False(g.CanPlace("generator", dep.X, dep.Z));              // on the ore
        g.Spawn("extractor", 1, dep.X, dep.Z);
        Assert.False(g.CanPlace("siphon", dep.X, dep.Z));                 // taken
        Assert.False(g.CanPlace("generator", 115, 0));                    // out of bounds
        Assert.True(g.CanPlace("generator", -76, 76));
        g.Spawn("generator", 0, -76, 76);
        Assert.False(g.CanPlace("generator", -78, 78));                   // on another

        var events = new List<GameEvent>();
        var build = Cmd(CommandType.Build, 0, g.Commanders[0]);
        build.DefId = "extractor"; build.X = dep.X; build.Z = dep.Z;
        // Seat 1's extractor now holds the deposit, so the commander's order fails with a message
        // and is removed.
        Assert.True(RunUntil(g, () => events.Exists(e => e.Text == "Can't build Extractor there"), 900, events, new[] { build }));
        Assert.Empty(g.Commanders[0].Orders);
    }

    [Fact]
    public void ReclaimTakesAWrecksOreAndRemovesIt()
    {
        var g = Duel(MapLayout.Mesas);
        var silo = g.Spawn("capacitor", 1, -78, 78);
        // Destroying the capacitor with overwhelming damage leaves a wreck.
        g.Damage(silo, 10000);
        var wreck = g.Wrecks[0];
        Assert.InRange(wreck.Ore.ToFloat(), 71.9, 72.1);     // 60% of its 120 ore
        // Ore is set to zero so that the gain measured below comes from the wreck and income
        // alone.
        g.Eco[0].Ore = 0;
        var reclaim = Cmd(CommandType.Reclaim, 0, g.Commanders[0]);
        reclaim.Target = wreck.Id;
        Assert.True(RunUntil(g, () => g.Wrecks.Count == 0, 600, first: new[] { reclaim }));
        Assert.True(wreck.Dead);
        // Subtracting OreIn × Time removes the income, leaving about the wreck's 72 ore.
        Assert.InRange((g.Eco[0].Ore - g.Eco[0].OreIn * g.Time).ToFloat(), 71.5, 72.5);
    }

    [Fact]
    public void FactoriesShareACountProduceToTheRallyPointDequeueAndRepeat()
    {
        var g = Duel();
        var a = g.Spawn("walkeryard", 0, 40, 40);
        var b = g.Spawn("walkeryard", 0, 60, 40);
        var produce = Cmd(CommandType.Produce, 0, a, b);
        // One Produce of 3 across two factories splits the count: 2 to the first factory and 1 to
        // the second.
        produce.DefId = "skitter"; produce.Count = 3;
        g.Step(new[] { produce });
        // A factory's load is its queue plus whatever it is producing now.
        int Load(Entity f) => f.Queue.Count + (f.Producing != null ? 1 : 0);
        Assert.Equal(2, Load(a));
        Assert.Equal(1, Load(b));

        var dequeue = Cmd(CommandType.Dequeue, 0, a);
        dequeue.DefId = "skitter";
        // Each Dequeue removes one skitter from a, taking it from 2 to 1 and then to 0.
        g.Step(new[] { dequeue });
        Assert.Equal(1, Load(a));
        g.Step(new[] { dequeue });
        Assert.Equal(0, Load(a));

        var rally = Cmd(CommandType.SetRally, 0, b);
        rally.X = 50; rally.Z = 70;
        var repeat = Cmd(CommandType.Repeat, 0, b);
        // Repeat with Target 1 makes b queue the skitter again after it is made, as checked below.
        repeat.Target = 1;
        g.Step(new[] { rally, repeat });
        Entity made = null;
        Assert.True(RunUntil(g, () => (made = g.Entities.Find(e => e.Def.Id == "skitter")) != null, 600));
        Assert.Equal("skitter", b.Producing?.DefId ?? b.Queue[0]);    // queued again
        Assert.True(RunUntil(g, () => made.Orders.Count == 0, 600));
        // The new unit walks to the rally point at (50, 70), and it is counted as the seat's one
        // unit made.
        Assert.True(made.DistTo(50, 70) < 5);
        Assert.Equal(1, g.Stats[0].UnitsMade);
    }
}
