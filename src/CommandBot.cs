/*
 * Plays one team as a bot. It never changes entities directly; every order goes out as a Build,
 * Produce or AttackMove command through the issue callback. Update works in three steps: an idle
 * commander expands the base, finished factories are kept supplied with armed units, and a group
 * of idle fighters is sent at the nearest enemy base. TryBuild and BuildExtractor choose build
 * sites around the team's own base. All random choices come from a Random seeded by the
 * constructor, so the same seed gives the same choices.
 */
using System;
using System.Collections.Generic;

namespace FluxWar.Sim;

// A Bot needs to look exactly like a player to the simulation: the same
// Produce and Build. That is how "play against a bot" works.
public sealed class CommandBot
{
    private readonly Game g;
    private readonly int team;
    private readonly Random rnd;
    private readonly Action<Command> issue;
    private readonly Dictionary<Role, string> roles;

    public CommandBot(Game game, int team, int seed, Action<Command> issue)
    {
        g = game;
        this.team = team;
        rnd = new Random(seed);
        this.issue = issue;
        roles = Defs.Factions[game.Factions[team]].Roles;
    }

    public void Update()
    {
        // The bot only acts on ticks that divide by 45 (0, 45, 90, …) and stops once a winner is
        // set.
        if (g.Tick % 45 != 0) return;
        if (g.Winner >= 0) return;
        var mine = g.Entities.FindAll(e => e.Team == team && !e.Dead);
        var factories = mine.FindAll(e => e.Def.Factory).Count;

        // Expand: an idle commander builds a lab, a factory, a generator or an extractor.
        var com = g.Commanders[team];
        if (com.Dead == false && com.Orders.Count == 0)
        {
            // The factory count includes unfinished ones. With none, a lab is built once ore
            // passes 400; with one, a factory once ore passes 600. Otherwise there is a
            // one-in-three chance of a generator, else an extractor.
            if (factories == 0 && g.Eco[team].Ore > 400) TryBuild(com, roles[Role.BotLab], rMin: 12, rMax: 26);
            else if (factories == 1 && g.Eco[team].Ore > 600) TryBuild(com, roles[Role.Factory], rMin: 12, rMax: 30);
            else if (rnd.Next(3) == 0) TryBuild(com, roles[Role.Generator], rMin: 10, rMax: 30);
            else BuildExtractor(com);
        }

        // Factory has nothing queued: order combat units.
        foreach (var f in mine)
        {
            if (!f.Def.Factory || !f.Complete) continue;
            // A factory that is producing one unit and has one queued counts as 2 and is skipped,
            // so each factory holds at most two jobs.
            if (f.Queue.Count + (f.Producing != null ? 1 : 0) >= 2) continue;
            // Only build options whose def has a Weapon are ordered; a factory with none gets no
            // order.
            var opts = Array.FindAll(f.Def.BuildOptions, id => Defs.Get(id).Weapon != null);
            if (opts.Length == 0) continue;
            issue(new Command { Type = CommandType.Produce, Units = new[] { f.Id }, DefId = opts[rnd.Next(opts.Length)] });
        }

        // Send idle combat units at the nearest enemy base.
        var army = mine.FindAll(e => e.IsUnit && e.Def.Weapon != null && !e.Def.Commander && e.Orders.Count == 0);
        if (army.Count >= 6)
        {
            FVec2 target = default;
            var best = Fix.MaxValue;
            for (var o = 0; o < g.Players; o++)
                if (!g.Allied(o, team) && !g.Defeated[o] && g.Terrain.Bases[o].DistTo(g.Terrain.Bases[team]) < best)
                { best = g.Terrain.Bases[o].DistTo(g.Terrain.Bases[team]); target = g.Terrain.Bases[o]; }
            issue(new Command { Type = CommandType.AttackMove, Units = army.ConvertAll(u => u.Id).ToArray(), X = target.X, Z = target.Z });
        }
    }

    private void BuildExtractor(Entity b)
    {
        var home = g.Terrain.Bases[team];
        int k = -1; var bestD = Fix.MaxValue;
        for (var i = 0; i < g.Terrain.Deposits.Count; i++)
        {
            // A deposit counts as taken only while its owner is alive.
            if (g.DepositOwner[i] != null && !g.DepositOwner[i].Dead) continue;
            var p = g.Terrain.Deposits[i];
            var d = p.DistTo(home);
            // Only free deposits within 60 of home are considered, and the nearest wins; if none
            // qualify, the commander stays idle this round.
            if (d < Fix.F(60) && d < bestD) { bestD = d; k = i; }
        }
        if (k < 0) return;
        var dep = g.Terrain.Deposits[k];
        issue(new Command { Type = CommandType.Build, Units = new[] { b.Id }, DefId = roles[Role.Extractor], X = dep.X, Z = dep.Z });
    }

    private void TryBuild(Entity b, string defId, int rMin, int rMax)
    {
        var home = g.Terrain.Bases[team];
        // Up to 20 random points on a ring between rMin and rMax around home are tried, each
        // rounded to whole units. The first one CanPlace accepts gets the Build; if all 20 fail,
        // no order is given.
        for (var t = 0; t < 20; t++)
        {
            var a = rnd.NextDouble() * Math.PI * 2;
            var r = rMin + rnd.NextDouble() * (rMax - rMin);
            var x = (Fix)(int)Math.Round(home.X.ToFloat() + Math.Cos(a) * r);
            var z = (Fix)(int)Math.Round(home.Z.ToFloat() + Math.Sin(a) * r);
            if (!g.CanPlace(defId, x, z)) continue;
            issue(new Command { Type = CommandType.Build, Units = new[] { b.Id }, DefId = defId, X = x, Z = z });
            return;
        }
    }
}
