using System;
using System.Collections.Generic;
using System.IO;

namespace FluxWar.Sim;

// One player's contribution for one input-turn. Empty Commands is normal
// (idle is a packet too — without it we couldn't tell "nothing happened"
// from "packet lost").
public sealed class TurnPacket
{
    /// <summary>
    /// Turn is the input-turn these commands execute on, not the turn the packet was sent on;
    /// Lockstep sends on Turn and stamps Turn + InputDelay.
    /// </summary>
    public int Team;
    public int Turn;
    public List<Command> Commands = new List<Command>();
    public ulong Checksum;
    /// <summary>
    /// -1 means no checksum is carried. CompareChecksum ignores any negative turn.
    /// </summary>
    public int ChecksumTurn = -1;
}

// The one-shot message that starts the match: the seed and the faction
// list are all the other side needs to build a bit-identical world.
public sealed class StartInfo
{
    public ulong Seed;
    public string[] Factions;
    public int[] Alliance;          // empty ⇒ free-for-all
    public string[] Names;          // who drives each seat
    public int[] AiTeams = Array.Empty<int>();
    public int[] AiLevels = Array.Empty<int>();
    public MapSpec Map = new MapSpec();
    public int Players => Factions.Length;

    public string NameOf(int player) => Names != null && player < Names.Length ? Names[player] ?? "" : "";

    /// <summary>
    /// A seat with no entry is its own alliance, so a short or null Alliance array reads as
    /// free-for-all.
    /// </summary>
    public int AllianceOf(int player) =>
        Alliance == null || player >= Alliance.Length ? player : Alliance[player];

    public bool IsAi(int player) => Array.IndexOf(AiTeams, player) >= 0;

    public Game NewGame() => new Game(Factions, Seed, Map, Alliance);
}

public static class Codec
{
    // ---- encode -----------------------------------------------------------

    public static byte[] Hello(string name, string faction)
    {
        var (m, w) = Open(PacketType.Hello);
        w.Write(name ?? "");
        w.Write(faction ?? "");
        return m.ToArray();
    }

    // `you` is the receiving player's team, or -1 for a spectator.
    public static byte[] Start(StartInfo s, int you = -1)
    {
        var (m, w) = Open(PacketType.Start);
        w.Write(s.Seed);
        w.Write(s.Factions.Length);
        for (var i = 0; i < s.Factions.Length; i++)
        {
            w.Write(s.Factions[i]);
            // Written through AllianceOf, so the receiver always gets one value per seat, even
            // when the sender's Alliance is empty.
            w.Write(s.AllianceOf(i));
            w.Write(s.NameOf(i));
        }
        w.Write(s.AiTeams.Length);
        for (var i = 0; i < s.AiTeams.Length; i++)
        {
            w.Write(s.AiTeams[i]);
            // AiLevels is read at AiTeams' indices, so it must be at least as long as AiTeams.
            w.Write(s.AiLevels[i]);
        }
        w.Write((byte)s.Map.Layout);
        w.Write((byte)s.Map.Richness);
        w.Write(you);
        return m.ToArray();
    }

    public static byte[] Gone(int team, int turn)
    {
        var (m, w) = Open(PacketType.Gone);
        w.Write(team);
        w.Write(turn);
        return m.ToArray();
    }

    public static (int team, int turn) ReadGone(byte[] data)
    {
        var r = Reader(data);
        return (r.ReadInt32(), r.ReadInt32());
    }

    public static byte[] Turn(TurnPacket p)
    {
        var (m, w) = Open(PacketType.Turn);
        w.Write(p.Team);
        w.Write(p.Turn);
        w.Write(p.ChecksumTurn);
        w.Write(p.Checksum);
        w.Write(p.Commands.Count);
        foreach (var c in p.Commands) Write(w, c);
        return m.ToArray();
    }

    public static byte[] Bye() => Open(PacketType.Bye).m.ToArray();

    private static (MemoryStream m, BinaryWriter w) Open(PacketType t)
    {
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        // The first byte is always the packet type. Kind reads it and Reader skips it; an empty
        // array throws in both.
        w.Write((byte)t);
        return (m, w);
    }

    internal static void Write(BinaryWriter w, Command c)
    {
        w.Write((byte)c.Type);
        w.Write(c.Team);
        w.Write(c.Units.Length);
        foreach (var u in c.Units) w.Write(u);
        w.Write(c.X.Raw);
        w.Write(c.Z.Raw);
        w.Write(c.Target);
        // Index, not id-string: the defs table is part of the binary so both
        // ends agree.
        w.Write(c.DefId != null && Defs.ById.TryGetValue(c.DefId, out var d) ? d.Index : -1);
        w.Write(c.Queue);
        w.Write(c.Count);
    }

    internal static Command ReadCommand(BinaryReader r)
    {
        var c = new Command { Type = (CommandType)r.ReadByte(), Team = r.ReadInt32() };
        var n = r.ReadInt32();
        // The count is checked before allocating, so a corrupt length cannot request a huge array.
        if (n < 0 || n > 2000) throw new InvalidDataException("bad unit count");
        c.Units = new int[n];
        for (var i = 0; i < n; i++) c.Units[i] = r.ReadInt32();
        c.X = Fix.FromRaw(r.ReadInt64());
        c.Z = Fix.FromRaw(r.ReadInt64());
        c.Target = r.ReadInt32();
        var k = r.ReadInt32();
        c.DefId = k >= 0 && k < Defs.All.Count ? Defs.All[k].Id : null;
        c.Queue = r.ReadBoolean();
        // Clamped to 1..20 whatever arrives: 0 becomes 1 and 50 becomes 20.
        c.Count = Math.Max(1, Math.Min(20, r.ReadInt32()));
        return c;
    }

    // ---- decode -----------------------------------------------------------

    public static PacketType Kind(byte[] data) => (PacketType)data[0];

    private static BinaryReader Reader(byte[] data)
    {
        var r = new BinaryReader(new MemoryStream(data));
        r.ReadByte();
        return r;
    }

    public static (string name, string faction) ReadHello(byte[] data)
    {
        var r = Reader(data);
        return (r.ReadString(), r.ReadString());
    }

    public static StartInfo ReadStart(byte[] data, out int you)
    {
        var r = Reader(data);
        var s = new StartInfo { Seed = r.ReadUInt64() };
        var n = r.ReadInt32();
        // Only 2 to 6 seats are accepted. A truncated message throws EndOfStreamException from the
        // reader.
        if (n < 2 || n > Terrain.MaxPlayers) throw new InvalidDataException("bad player count");
        s.Factions = new string[n];
        s.Alliance = new int[n];
        s.Names = new string[n];
        for (var i = 0; i < n; i++)
        {
            s.Factions[i] = r.ReadString();
            s.Alliance[i] = r.ReadInt32();
            s.Names[i] = r.ReadString();
        }
        var a = r.ReadInt32();
        // There can never be more bots than seats.
        if (a < 0 || a > n) throw new InvalidDataException("bad bot count");
        s.AiTeams = new int[a]; s.AiLevels = new int[a];
        for (var i = 0; i < a; i++) { s.AiTeams[i] = r.ReadInt32(); s.AiLevels[i] = r.ReadInt32(); }
        s.Map = new MapSpec
        {
            Layout = (MapLayout)Math.Min(r.ReadByte(), MapSpec.Layouts.Length - 1),
            Richness = (Richness)Math.Min((int)r.ReadByte(), (int)Richness.Rich),
        };
        you = r.ReadInt32();
        return s;
    }

    public static StartInfo ReadStart(byte[] data) => ReadStart(data, out _);

    public static TurnPacket ReadTurn(byte[] data)
    {
        var r = Reader(data);
        var p = new TurnPacket
        {
            Team = r.ReadInt32(),
            Turn = r.ReadInt32(),
            ChecksumTurn = r.ReadInt32(),
            Checksum = r.ReadUInt64(),
        };
        var n = r.ReadInt32();
        if (n < 0 || n > 500) throw new InvalidDataException("bad command count");
        for (var i = 0; i < n; i++)
        {
            var c = ReadCommand(r);
            // Any team written inside a command is overwritten, so a sender cannot order another
            // team's units.
            c.Team = p.Team;        // the sender's and the packet's teams must agree
            p.Commands.Add(c);
        }
        return p;
    }
}

// Lock-step coordinator. The clients only ever exchange *commands*.
// Executing a turn has to wait until every player's turn-packet has
// arrived; since everyone steps the same committed turn, the worlds stay
// on the same tick.
public sealed class Lockstep
{
    public readonly Game Game;
    public readonly int LocalTeam;
    public int Turn { get; private set; }
    // (turn, ours, theirs, whose) — everything a bug report needs.
    public (int turn, ulong mine, ulong theirs, int from)? Desync { get; private set; }
    public int ChecksumsCompared { get; private set; }
    // Bot teams are owned and stepped here, alongside the simulation.
    private readonly List<AI> ais = new List<AI>();

    private readonly List<int> humanTeams;
    // Commands are delayed by InputDelay turns, giving the network time to
    // deliver before anyone needs the data.
    public int InputDelay = 2;
    // The bot that conducts a seat once its player walks away.
    public Difficulty StandIn = Difficulty.Normal;
    public Replay Recorder;
    // Commands accumulate and ride in the next end-of-turn packet; turns
    // with nothing queued still send one, because they carry the checksum
    // the far end compares.
    private readonly List<Command> outgoing = new List<Command>();
    private readonly Dictionary<int, TurnPacket>[] received;
    private readonly int[] lastTurn;
    private readonly int[] goneAt;       // first turn to stand in for a leaver; MaxValue = not gone
    // Our checksum per turn, remembered until the far end reports theirs.
    private readonly Dictionary<int, ulong> myChecksums = new Dictionary<int, ulong>();
    // Theirs, when they speak for a turn we have not reached ourselves.
    private readonly Dictionary<(int turn, int team), ulong> early = new();
    /// <summary>
    /// Returns the first turn a bot stands in for this seat, or -1 for an invalid or local team.
    /// Math.Min keeps an earlier drop from being pushed later. Example: lastTurn 7 and Turn 10 give
    /// 10; lastTurn 12 and Turn 10 give 13.
    /// </summary>
    public int Drop(int team)
    {
        if (team < 0 || team >= Game.Players || team == LocalTeam) return -1;
        // Stand in for turns nobody has heard from, not the ones already in
        // hand: a drop detected on timeout sits several turns behind, and
        // cancelling those would throw away orders that were already sent.
        goneAt[team] = Math.Min(goneAt[team], Math.Max(lastTurn[team] + 1, Turn));
        return goneAt[team];
    }
    public bool IsGone(int team) => goneAt[team] != int.MaxValue;

    // Called on every inbound packet; cheap, so integrity is visible
    // within a turn or two of a desync appearing.
    private void CompareChecksum(int turn, ulong theirs, int team)
    {
        // Only the first mismatch is kept; once Desync is set, no further comparisons run.
        if (turn < 0 || Desync != null) return;
        if (!myChecksums.TryGetValue(turn, out var mine))
        {
            // A report for a turn we have not reached is held until BeginTurn records ours. A past
            // turn with no entry has already been pruned from the 200-turn window and is dropped.
            if (turn >= Turn) early[(turn, team)] = theirs;
            return;
        }
        ChecksumsCompared++;
        if (mine != theirs) Desync = (turn, mine, theirs, team);
    }

    public Lockstep(Game game, int localTeam, IList<int> humanTeams, StartInfo start)
    {
        Game = game;
        LocalTeam = localTeam;
        this.humanTeams = new List<int>(humanTeams);
        received = new Dictionary<int, TurnPacket>[game.Players];
        lastTurn = new int[game.Players];
        goneAt = new int[game.Players];
        for (var p = 0; p < game.Players; p++)
        {
            received[p] = new Dictionary<int, TurnPacket>();
            goneAt[p] = int.MaxValue;
            // Turns 0..InputDelay-1 are pre-seeded below, so the highest turn known so far starts
            // at InputDelay-1. This uses InputDelay's initializer value.
            lastTurn[p] = InputDelay - 1;
        }

        // The first InputDelay turn-packets are known in advance, so we queue
        // empty ones and the very first executed commands already reflect
        // real network behaviour rather than a special case.
        foreach (var t in humanTeams)
            for (var k = 0; k < InputDelay; k++)
                received[t][k] = new TurnPacket { Team = t, Turn = k };
        for (var i = 0; i < start.AiTeams.Length; i++)
            ais.Add(new AI(game, start.AiTeams[i], (Difficulty)start.AiLevels[i]));
    }

    // Who are we still waiting on? (Diagnostics: this is the first place to
    // look if the game stalls.)
    public IEnumerable<int> Waiting()
    {
        foreach (var t in humanTeams)
            if (t != LocalTeam && Turn < goneAt[t] && !received[t].ContainsKey(Turn)) yield return t;
    }

    public void Queue(Command c)
    {
        c.Team = LocalTeam;
        outgoing.Add(c);
    }

    public void Receive(byte[] data)
    {
        if (Codec.Kind(data) == PacketType.Gone)
        {
            var (team, turn) = Codec.ReadGone(data);
            if (team >= 0 && team < Game.Players && team != LocalTeam)
                goneAt[team] = Math.Min(goneAt[team], Math.Max(turn, Turn));
            return;
        }
        if (Codec.Kind(data) != PacketType.Turn) return;
        var p = Codec.ReadTurn(data);
        if (p.Team < 0 || p.Team >= Game.Players || p.Team == LocalTeam || p.Turn >= goneAt[p.Team]) return;
        // A duplicate for the same turn replaces the earlier one.
        received[p.Team][p.Turn] = p;
        lastTurn[p.Team] = Math.Max(lastTurn[p.Team], p.Turn);
        CompareChecksum(p.ChecksumTurn, p.Checksum, p.Team);
    }

    // Has everyone's contribution for `Turn` arrived?
    public bool Ready
    {
        get
        {
            // Inside a turn the main loop steps freely; only a *new* turn
            // needs the gate. Without this, the last tick of a turn would
            // come back unready — received[] having just been consumed.
            if (tickInTurn > 0) return true;
            foreach (var t in humanTeams)
                if (t != LocalTeam && Turn < goneAt[t] && !received[t].ContainsKey(Turn)) return false;
            return true;
        }
    }

    // ---- per-tick stepping ------------------------------------------------
    //
    // Lock-step advances by whole turns (each client sends one packet per
    // turn), but a client mid-turn has nothing to apply and no reason to
    // stall the main loop. Stepping one tick at a time, with a turn
    // boundary after every 3rd step, lets the simulation run smoothly while
    // every client still steps the same committed turns.
    public const int TicksPerTurn = 3;
    private int tickInTurn;

    // Run one tick. Returns false if this turn's network data isn't in
    // hand yet; the caller should then stall. Only honours Ready at a
    // turn boundary.
    public bool TryStep()
    {
        if (!Ready) return false;

        if (tickInTurn == 0)
        {
            BeginTurn();
        }

        // commands for this tick
        List<Command> cmds = null;
        if (tickInTurn == 0)
        {
            cmds = new List<Command>();
            // Commands are merged in team-index order, not arrival order, so every client feeds
            // Step the same list.
            for (var p = 0; p < Game.Players; p++)
                if (received[p].TryGetValue(Turn, out var pkt))
                {
                    cmds.AddRange(pkt.Commands);
                    // Consumed entries are removed here, which is why Ready skips its check
                    // mid-turn.
                    received[p].Remove(Turn);
                }
            // A seat that walked away is handed over once, at its boundary.
            for (var g = 0; g < Game.Players; g++)
                if (goneAt[g] == Turn)
                    cmds.Add(new Command { Type = CommandType.Handover, Team = g, Count = (int)StandIn + 1 });
        }

        // Ticks inside a turn record and step with a null command list.
        Recorder?.Record(Game.Tick, cmds);
        Game.Step(cmds);
        AI.TakeOver(Game, ais);
        foreach (var ai in ais) ai.Update();

        // One packet covers three Step calls; Turn advances only after the third.
        if (++tickInTurn >= TicksPerTurn)
        {
            tickInTurn = 0;
            Turn++;
        }
        return true;
    }

    private void BeginTurn()
    {
        // The checksum is taken before the turn's first Step, so every client hashes the same
        // boundary state.
        var sum = Game.Checksum();
        myChecksums[Turn] = sum;
        // This keeps 200 turns of our checksums. At turn 250, turn 50 is dropped; each boundary
        // removes exactly one entry.
        myChecksums.Remove(Turn - 200);
        // The early reports can only be compared once myChecksums holds this turn, which is why
        // they are drained after it is stored.
        for (var p = 0; p < Game.Players; p++)
            if (early.TryGetValue((Turn, p), out var theirs))
            {
                early.Remove((Turn, p));
                CompareChecksum(Turn, theirs, p);
            }

        var pkt = new TurnPacket
        {
            Team = LocalTeam,
            Turn = Turn + InputDelay,
            ChecksumTurn = Turn,
            Checksum = sum,
        };
        pkt.Commands.AddRange(outgoing);
        outgoing.Clear();
        // Storing our own packet here lets TryStep merge local commands exactly like remote ones.
        received[LocalTeam][pkt.Turn] = pkt;   // local loop
        Send(Codec.Turn(pkt));
    }

    // Transport hook.
    public Action<byte[]> Send = _ => { };
}
