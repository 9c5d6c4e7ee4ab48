/*
 * Checks the game rules on fresh Duel or three-seat games. The rules covered are: income and
 * storage, partial spending, and the charge reserve; gifts between allies; weapon layers and
 * ballistic solutions; damage from every attack kind; beam charge use; splash, wrecks and death
 * blasts; promotion; fog, radar and shared allied sight; defeat and victory by team; and pings and
 * AI hand-over. Most tests set entity or economy values directly, then Step once or use RunUntil
 * to see the outcome.
 */
using FluxWar.Sim;
using Xunit;
using static FluxWar.Sim.Tests.Setup;

namespace FluxWar.Sim.Tests;

// Economy, combat, fog and radar, victory, pings and hand-overs.
public class RuleTests
{
    /// <summary>
    /// Seats 0 and 2 play meridian and seat 1 plays lattice; alliance gives each seat's team
    /// number.
    /// </summary>
    static Game ThreeSeats(int[] alliance) =>
        new Game(new[] { "meridian", "lattice", "meridian" }, 7, new MapSpec { Layout = MapLayout.Steppe }, alliance);

    [Fact]
    public void IncomeStorageSpendingAndTheChargeReserve()
    {
        var g = Duel();
        g.Spawn("extractor", 0, 40, 40);
        g.Spawn("capacitor", 0, 50, 40);
        g.Spawn("capacitor", 0, 60, 40, Fix.F(0.5));    // a site adds nothing
        g.Step();
        // Income is the sum of the finished extractor and capacitor, 1.5 plus 2.5; the half-built
        // capacitor adds nothing.
        Assert.Equal(Fix.F(1.5) + Fix.F(2.5), g.Eco[0].OreIn);
        Assert.Equal((Fix)2000, g.Eco[0].OreMax);

        g.Eco[0].Ore = 50;
        // Spend returns the fraction it could pay. With 50 ore against 100 asked, it takes all 50
        // and returns one half.
        Assert.Equal(Fix.Half, g.Spend(0, 100, 0));
        Assert.Equal(Fix.Zero, g.Eco[0].Ore);
        // lattice fires charge, so its last 150 are held back from building
        Assert.Equal(Fix.Zero, g.Reserve[0]);
        g.Eco[1].Charge = 200;
        // Seat 1 has 200 charge, but 150 of it is held back, so only 50 of the 100 asked is paid.
        // That is a half, leaving 150.
        Assert.Equal(Fix.Half, g.Spend(1, 0, 100));
        Assert.Equal((Fix)150, g.Eco[1].Charge);
    }

    [Fact]
    public void GiveGoesToAnAllyUpToItsRoomAndNotToAnEnemy()
    {
        var g = ThreeSeats(new[] { 0, 0, 1 });
        g.Step();
        g.Eco[1].Ore = 900;
        var give = new Command { Type = CommandType.Give, Team = 0, Target = 1, X = 500 };
        g.Step(new[] { give });
        var gift = Assert.Single(g.Events, e => e.Type == EventType.Gift);
        // The gift is capped by the recipient's room: 100 was free above its 900, so the event
        // reports 100 and seat 1 ends at OreMax.
        Assert.Equal((0, 1, (Fix)100), (gift.From, gift.Recipient, gift.Pos.X));
        Assert.Equal(g.Eco[1].OreMax, g.Eco[1].Ore);
        Assert.True(g.Eco[0].Ore < 901);

        give.Target = 2;
        g.Eco[2].Ore = 500;
        g.Step(new[] { give });
        // Seat 2 is not allied with seat 0, so no gift event is raised.
        Assert.DoesNotContain(g.Events, e => e.Type == EventType.Gift);
        Assert.True(g.Eco[2].Ore < 501);
    }

    [Fact]
    public void WeaponsHitTheirLayersAndEachKindDealsDamage()
    {
        Def brute = Defs.Get("brute"), talon = Defs.Get("talon");
        // Brute and talon weapons each hit only their own kind of target, while the architect's
        // weapon hits both.
        Assert.True(brute.Weapon.CanHit(brute) && !brute.Weapon.CanHit(talon));
        Assert.True(talon.Weapon.CanHit(talon) && !talon.Weapon.CanHit(brute));
        Assert.True(Defs.Get("architect").Weapon.CanHit(talon) && Defs.Get("architect").Weapon.CanHit(brute));
        // The first set of arguments has no solution. For the same shot, the high-arc flag gives a
        // larger Y than the low one.
        Assert.Null(Game.SolveBallistic(300, 0, 0, 30, false));
        Assert.True(Game.SolveBallistic(20, 0, 0, 30, true).Value.Y > Game.SolveBallistic(20, 0, 0, 30, false).Value.Y);

        var g = Duel();
        // ballistic, high arc, homing, drop and beam
        foreach (var (shooter, target, shot) in new[] { ("warden", "rigger", EventType.Impact), ("lobber", "generator", EventType.Impact),
            ("flakker", "talon", EventType.Impact), ("anvil", "generator", EventType.Impact), ("prism", "rigger", EventType.Beam) })
        {
            var s = g.Spawn(shooter, 0, 45, 45);
            var t = g.Spawn(target, 1, 55, 60);
            RunUntil(g, () => t.VisibleTo[0], 12);
            var attack = Cmd(CommandType.Attack, 0, s);
            attack.Target = t.Id;
            var events = new List<GameEvent>();
            // Each pair must register damage within 900 ticks; the shooter's id is used as the
            // failure message.
            Assert.True(RunUntil(g, () => t.Hp < t.MaxHp, 900, events, new[] { attack }), shooter);
            Assert.Contains(events, e => e.Type == shot);
            // Both entities are destroyed and a Step is taken, so the next pair starts without
            // them.
            g.Damage(s, 10000);
            g.Damage(t, 10000);
            g.Step();
        }
    }

    [Fact]
    public void ABeamSpendsChargeAndHoldsFireWithout()
    {
        var g = Duel();
        var beam = g.Spawn("prism", 1, 50, 50);
        var target = g.Spawn("rigger", 0, 55, 62);
        // Setting charge back to zero before each of 90 steps keeps the prism from firing and sets
        // NoCharge.
        for (var i = 0; i < 90; i++) { g.Eco[1].Charge = 0; g.Step(); }
        Assert.True(beam.NoCharge);
        Assert.Equal(target.MaxHp, target.Hp);
        g.Eco[1].Charge = 500;
        RunUntil(g, () => g.Events.Exists(e => e.Type == EventType.Beam), 90);
        Assert.False(beam.NoCharge);
        Assert.InRange(g.Eco[1].Charge.ToFloat(), 478, 479);     // 22 a shot, less a tick's income
        Assert.True(target.Hp < target.MaxHp);
    }

    [Fact]
    public void SplashWrecksAndDeathBlasts()
    {
        var g = Duel();
        var lobber = g.Spawn("lobber", 0, 40, 40);
        var aim = g.Spawn("dish", 1, 55, 55);
        var beside = g.Spawn("dish", 1, 58, 55);
        RunUntil(g, () => aim.VisibleTo[0], 12);
        var attack = Cmd(CommandType.Attack, 0, lobber);
        attack.Target = aim.Id;
        // The lobber is aimed at one dish; damage to the dish 3 units away can only come from
        // splash.
        Assert.True(RunUntil(g, () => beside.Hp < beside.MaxHp, 900, first: new[] { attack }));
        // The lobber's order still targets the first dish, so the neighbour was hit only by
        // splash.
        Assert.Contains(lobber.Orders, o => o.Target == aim);

        // a wreck is left only where 60% of the ore put in reaches 10
        var wrecks = g.Wrecks.Count;
        // A generator that is only 0.1 built holds too little ore to leave a wreck, but a skitter
        // leaves one.
        g.Damage(g.Spawn("generator", 1, 70, 40, Fix.F(0.1)), 10000);
        Assert.Equal(wrecks, g.Wrecks.Count);
        g.Damage(g.Spawn("skitter", 1, 70, 40), 10000);
        Assert.Equal(wrecks + 1, g.Wrecks.Count);

        // a reactor's blast, with its event, and a commander's, without one
        var reactor = g.Spawn("reactor", 1, 40, 70);
        var near = g.Spawn("warden", 0, 44, 70);
        g.Damage(reactor, 10000);
        Assert.Contains(g.Events, e => e.Type == EventType.Blast && e.Entity == reactor);
        // The reactor's blast takes more than 200 hp from a warden 4 units away.
        Assert.True(near.Hp < near.MaxHp - 200);
        var com = g.Commanders[1];
        // A brute 4 units from the enemy commander dies with it, yet no Blast event names the
        // commander.
        var guard = g.Spawn("brute", 0, com.Pos.X + 4, com.Pos.Z);
        g.Step();
        g.Damage(com, 10000);
        Assert.True(guard.Dead);
        Assert.DoesNotContain(g.Events, e => e.Type == EventType.Blast && e.Entity == com);
    }

    [Fact]
    public void AKillPromotes()
    {
        var g = Duel();
        var skitter = g.Spawn("skitter", 0, 50, 50);
        var brute = g.Spawn("brute", 1, 60, 60);
        brute.Hp = 1;
        var events = new List<GameEvent>();
        Assert.True(RunUntil(g, () => brute.Dead, 600, events));
        // a brute is worth more than three skitters
        Assert.Equal(2, skitter.Rank);
        Assert.InRange(skitter.MaxHp.ToFloat(), 263.9, 264.1);   // 220 and 20%
        // Two Promoted events are raised, one per rank gained, and the last one names Elite.
        Assert.Equal(2, events.FindAll(e => e.Type == EventType.Promoted && e.Entity == skitter).Count);
        Assert.Contains(events, e => e.Text == "Skitter promoted to Elite");
    }

    [Fact]
    public void FogRadarSharedSightAndExploredGround()
    {
        var g = ThreeSeats(new[] { 0, 0, 1 });
        var foe = g.Commanders[2];
        Assert.False(foe.VisibleTo[0]);
        // The dish is 50 from the enemy commander (a 3-4-5 triangle of 30 and 40). After 6 steps
        // the commander is on seat 0's radar but not in its sight.
        var dish = g.Spawn("dish", 0, foe.Pos.X - 40, foe.Pos.Z - 30);
        var scout = g.Spawn("skitter", 0, 30, 30);
        var other = g.Spawn("skitter", 2, 40, 30);
        for (var i = 0; i < 6; i++) g.Step();
        Assert.True(foe.OnRadar[0] && !foe.VisibleTo[0]);
        // Seat 1 is allied with seat 0, so it also sees seat 2's skitter through seat 0's scout.
        Assert.True(other.VisibleTo[0] && other.VisibleTo[1]);     // seen by the ally too
        Assert.True(g.Fog.VisibleAt(0, 30, 30));

        // Moving the scout away and destroying the dish removes both sight and radar, but the
        // ground stays explored.
        scout.Pos.X = -30;
        g.Damage(dish, 10000);
        for (var i = 0; i < 6; i++) g.Step();
        Assert.False(foe.OnRadar[0]);
        Assert.False(g.Fog.VisibleAt(0, 30, 30));
        Assert.True(g.Fog.ExploredAt(0, 30, 30));
    }

    [Fact]
    public void ACommandersDeathOrResignationDecidesTheGame()
    {
        var g = Duel();
        g.Damage(g.Commanders[1], 100000);
        g.Step();
        Assert.True(g.Defeated[1]);
        Assert.Equal(0, g.Winner);

        g = Duel();
        g.Step(new[] { new Command { Type = CommandType.Resign, Team = 0 } });
        Assert.Equal(1, g.Winner);

        // two against two: one ally falling leaves its team-mate playing
        g = new Game(new[] { "meridian", "lattice", "lattice", "meridian" }, 7, new MapSpec(), new[] { 5, 6, 5, 6 });
        // Seats 0 and 2 form team 5, and seats 1 and 3 form team 6. Winner reports a team number,
        // 6, once both commanders of team 5 have fallen.
        var extra = g.Spawn("skitter", 0, 0, 30);
        g.Damage(g.Commanders[0], 100000);
        var events = new List<GameEvent>();
        RunUntil(g, () => false, 1, events);
        // A defeated seat's other units are destroyed along with it.
        Assert.True(g.Defeated[0] && extra.Dead);
        Assert.Equal(-1, g.Winner);
        Assert.Contains(events, e => e.Text == "Meridian (player 1) has been defeated");
        g.Damage(g.Commanders[2], 100000);
        g.Step();
        Assert.Equal(6, g.Winner);
    }

    [Fact]
    public void PingAndHandoverToAnAIAtTheDifficultyCarried()
    {
        var g = Duel();
        // A ping is the only event of its step and carries the sender and the point.
        g.Step(new[] { new Command { Type = CommandType.Ping, Team = 1, X = 10, Z = -20 } });
        var ping = Assert.Single(g.Events);
        Assert.Equal((EventType.Ping, 1, (Fix)10, (Fix)(-20)), (ping.Type, ping.From, ping.Pos.X, ping.Pos.Z));

        // Hard re-plans every 15 ticks and Easy every 54, each on its team's remainder
        foreach (var level in new[] { Difficulty.Hard, Difficulty.Easy })
        {
            g = Duel();
            var ais = new List<AI>();
            // The hand-over's Count carries the difficulty level plus one.
            g.Step(new[] { new Command { Type = CommandType.Handover, Team = 1, Count = (int)level + 1 } });
            // TakeOver adds an AI for a handed-over seat; calling it on every later tick adds no
            // second one.
            AI.TakeOver(g, ais);
            Assert.Equal(1, Assert.Single(ais).Team);
            while (g.Tick < 20) { g.Step(); AI.TakeOver(g, ais); ais[0].Update(); }
            Assert.Single(ais);
            // By tick 20 only Hard's schedule has come round to planning, so only its commander
            // has orders.
            Assert.Equal(level == Difficulty.Hard, g.Commanders[1].Orders.Count > 0);
        }
    }
}
