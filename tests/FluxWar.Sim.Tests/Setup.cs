using FluxWar.Sim;

namespace FluxWar.Sim.Tests;

// Shared set-up: games, commands and stepping until something holds.
static class Setup
{
    public static Game Duel(MapLayout layout = MapLayout.Steppe, ulong seed = 7) =>
        new Game(new[] { "meridian", "lattice" }, seed, new MapSpec { Layout = layout });

    public static Command Cmd(CommandType type, int team, params Entity[] units) =>
        new Command { Type = type, Team = team, Units = Array.ConvertAll(units, u => u.Id) };

    // Applies `first` in one step, then steps until the condition holds, at most `ticks` times;
    // returns whether it held. Every event on the way is kept in `events` when one is given.
    public static bool RunUntil(Game g, Func<bool> done, int ticks, List<GameEvent> events = null, IList<Command> first = null)
    {
        if (first != null) { g.Step(first); events?.AddRange(g.Events); }
        for (var i = 0; i < ticks && !done(); i++) { g.Step(); events?.AddRange(g.Events); }
        return done();
    }
}
