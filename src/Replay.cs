using System;
using System.Collections.Generic;
using System.IO;

namespace FluxWar.Sim
{
    /// <summary>
    /// A replay is the starting state plus every player's orders, keyed by the tick they
    /// were issued on. Because the simulation draws no randomness at all, feeding the same
    /// record through the same build produces the same game; the final checksum is there to
    /// catch it when that stops being true.
    /// </summary>
    public sealed class Replay
    {
        const int Magic = 0x50525746; // 'FWRP'
        const int FormatVersion = 2;

        public string Build = "";
        public StartInfo Start;
        public int PlayerTeam;
        public bool Online;
        public long SavedAt;
        public int Ticks, Winner = -1;
        public ulong FinalChecksum;
        public readonly List<int> CommandTicks = new List<int>();
        public readonly List<Command> Commands = new List<Command>();

        public void Record(int tick, IList<Command> commands)
        {
            // A null list records nothing. Every command in one call shares the same tick.
            if (commands != null) foreach (var c in commands) { CommandTicks.Add(tick); Commands.Add(c); }
        }

        public void Finish(Game g) { Ticks = g.Tick; FinalChecksum = g.Checksum(); Winner = g.Winner; }

        public byte[] Save()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Magic); w.Write(FormatVersion); w.Write(Build ?? "");
            // The start info is written with its length first, so Load can read exactly that many
            // bytes and pass them to ReadStart.
            var start = Codec.Start(Start);
            w.Write(start.Length); w.Write(start);
            w.Write(PlayerTeam); w.Write(Online); w.Write(SavedAt);
            w.Write(Ticks); w.Write(FinalChecksum); w.Write(Winner);
            w.Write(Commands.Count);
            // Each command is written after the tick it was issued on, so Load reads the two lists
            // back in step; CommandTicks and Commands must always have the same length.
            for (int i = 0; i < Commands.Count; i++) { w.Write(CommandTicks[i]); Codec.Write(w, Commands[i]); }
            return ms.ToArray();
        }

        public static Replay Load(byte[] data)
        {
            var r = new BinaryReader(new MemoryStream(data));
            if (r.ReadInt32() != Magic) throw new InvalidDataException("not a Flux War replay");
            // Any other format number is refused outright; nothing here converts older replays.
            if (r.ReadInt32() != FormatVersion) throw new InvalidDataException("replay format from another version");
            var p = new Replay { Build = r.ReadString() };
            p.Start = Codec.ReadStart(r.ReadBytes(r.ReadInt32()));
            p.PlayerTeam = r.ReadInt32(); p.Online = r.ReadBoolean(); p.SavedAt = r.ReadInt64();
            p.Ticks = r.ReadInt32(); p.FinalChecksum = r.ReadUInt64(); p.Winner = r.ReadInt32();
            int n = r.ReadInt32();
            // A corrupt or hostile count is refused before the loop, so a bad file throws here
            // instead of reading up to ten million commands.
            if (n < 0 || n > 10_000_000) throw new InvalidDataException("bad command count");
            for (int i = 0; i < n; i++) { p.CommandTicks.Add(r.ReadInt32()); p.Commands.Add(Codec.ReadCommand(r)); }
            return p;
        }
    }

    public sealed class ReplayPlayer
    {
        public readonly Replay Replay;
        public readonly Game Game;
        readonly List<AI> ais = new List<AI>();
        readonly List<Command> batch = new List<Command>();
        int next;

        public ReplayPlayer(Replay replay)
        {
            Replay = replay;
            Game = replay.Start.NewGame();
            for (int i = 0; i < replay.Start.AiTeams.Length; i++)
                ais.Add(new AI(Game, replay.Start.AiTeams[i], (Difficulty)replay.Start.AiLevels[i]));
        }

        /// <summary>
        /// Playback stops at the recorded tick count; Step does nothing after that point.
        /// </summary>
        public bool Finished => Game.Tick >= Replay.Ticks;

        /// <summary>Null until the run reaches the recorded end, then whether its checksum
        /// matches the saved one, for checking the game has not silently drifted out of step.</summary>
        public bool? Matched => Game.Tick == Replay.Ticks ? Game.Checksum() == Replay.FinalChecksum : (bool?)null;

        public void Step()
        {
            if (Finished) return;
            batch.Clear();
            while (next < Replay.Commands.Count && Replay.CommandTicks[next] <= Game.Tick) batch.Add(Replay.Commands[next++]);
            Game.Step(batch);
            // TakeOver runs after the game step and before the AIs update, in the same order every
            // playback, since changing it would change the checksum.
            AI.TakeOver(Game, ais);
            foreach (var a in ais) a.Update();
        }
    }
}
