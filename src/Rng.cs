using System;

namespace FluxWar.Sim
{
    /// <summary>xorshift64* — an xorshift with a multiplication tacked on, so each output is an
    /// avalanche of the whole state rather than a shifted copy. No dependence on the platform's
    /// BCL, same bits on every machine.</summary>
    public sealed class Rng
    {
        ulong state;

        /// <summary>
        /// An all-zero state stays zero under xorshift, so a zero seed is replaced with a fixed
        /// non-zero one.
        /// </summary>
        public Rng(ulong seed) { state = seed == 0 ? 0x9E3779B97F4A7C15UL : seed; }
        public ulong State { get { return state; } }

        public ulong NextU64()
        {
            // These shifts and the multiplier below fix the sequence for a seed; changing any one
            // changes every sequence drawn from that seed.
            state ^= state >> 12;
            state ^= state << 25;
            state ^= state >> 27;
            // Only the returned value is multiplied; state keeps the plain xorshift result.
            return state * 2685821657736338717UL;
        }

        /// <summary>A uniform fraction in [0, 1): the top 16 bits of one output.</summary>
        public Fix Next() { return Fix.FromRaw((long)(NextU64() >> 48)); }

        /// <summary>Uniform over [lo, hi].</summary>
        public Fix Range(Fix lo, Fix hi) { return lo + (hi - lo) * Next(); }

        /// <summary>Uniform integer in [0, n). n must be positive.</summary>
        public int Int(int maxExclusive) { return (int)(NextU64() % (ulong)maxExclusive); }
    }

    // Fog of war — per player, on a 128×128 grid of 2-wu cells.
    // Visible is recomputed each tick. Explored is sticky: cells once seen stay explored.
    // Radar is cleared and repainted each tick from the radar ranges of complete structures and units.
    // Allied players share one map.
    public sealed class Fog
    {
        /// <summary>
        /// Ci and Stamp offset positions by Res world units, which is half of Res · Cell only while
        /// Cell is 2, so the grid covers -128 to 128 wu.
        /// </summary>
        public const int Res = 128;          // cells per side
        public const int Cell = 2;           // wu per cell
        public readonly byte[][] Visible;    // [player][index] — this tick
        public readonly byte[][] Explored;   // [player][index] — sticky
        public readonly byte[][] Radar;      // [player][index] — this tick
        readonly int[] alliance;

        public Fog(int players, int[] alliance)
        {
            this.alliance = alliance;
            Visible = new byte[players][];
            Explored = new byte[players][];
            Radar = new byte[players][];
            for (int p = 0; p < players; p++)
            {
                Radar[p] = new byte[Res * Res];
                Visible[p] = new byte[Res * Res];
                Explored[p] = new byte[Res * Res];
            }
        }

        /// <summary>
        /// x = 0 maps to cell 64; positions off the grid clamp to an edge cell.
        /// </summary>
        static int Ci(Fix x) { int c = (x + Res).FloorToInt()/Cell; return c < 0 ? 0 : c >= Res ? Res - 1 : c; }

        /// <summary>
        /// Row-major: z picks the row.
        /// </summary>
        public bool VisibleAt(int team, Fix x, Fix z) { return Visible[team][Ci(z) * Res + Ci(x)] == 1; }
        public bool ExploredAt(int team, Fix x, Fix z) { return Explored[team][Ci(z) * Res + Ci(x)] == 1; }
        public bool RadarAt(int team, Fix x, Fix z) { return Radar[team][Ci(z) * Res + Ci(x)] == 1; }

        /// <summary>Stamps a disc into this tick's map and, when given, the sticky map.</summary>
        static void Stamp(byte[] visible, byte[] explored, Fix x, Fix z, Fix r)
        {
            // Everything moves to cell units. r = 10 wu gives cr = 5 and rr = 25, compared against
            // squared distances so no square root is needed.
            Fix cr = r/Cell, rr = cr * cr, fx = (x + Res)/Cell, fz = (z + Res)/Cell;
            // One extra cell so the box covers cells only partly inside the disc.
            int reach = cr.FloorToInt() + 1;
            int x0 = Math.Max(0, fx.FloorToInt() - reach), x1 = Math.Min(Res - 1, fx.FloorToInt() + reach);
            int z0 = Math.Max(0, fz.FloorToInt() - reach), z1 = Math.Min(Res - 1, fz.FloorToInt() + reach);
            for (int i = z0; i <= z1; i++)
            {
                Fix dz = i + Fix.Half - fz, dz2 = dz * dz;
                for (int j = x0; j <= x1; j++)
                {
                    Fix dx = j + Fix.Half - fx;
                    // A cell counts when its center is within the radius, boundary included.
                    if (dx * dx + dz2 > rr) continue;
                    int ci = i * Res + j;
                    visible[ci] = 1;
                    if (explored != null) explored[ci] = 1;
                }
            }
        }

        /// <summary>Recomputes every player's sight and radar, then marks what each player sees.</summary>
        public void Update(System.Collections.Generic.List<Entity> entities, System.Collections.Generic.List<Wreck> wrecks)
        {
            for (int p = 0; p < Visible.Length; p++)
            {
                byte[] v = Visible[p], e = Explored[p], ra = Radar[p];
                // The first player sharing p's alliance value leads, and the others copy its maps.
                int ally = Array.IndexOf(alliance, alliance[p]);
                // The leader has a lower index, so its maps are already done this tick. Explored
                // must be marked here because Stamp never runs for this player.
                if (ally < p) { Array.Copy(Visible[ally], v, v.Length); Array.Copy(Radar[ally], ra, ra.Length); for (int i = 0; i < v.Length; i++) if (v[i] == 1) e[i] = 1; }
                else { Array.Clear(v, 0, v.Length); Array.Clear(ra, 0, ra.Length); }
                // Dead entities give no sight, but the loop below still classifies them.
                foreach (var u in entities) if (ally >= p && alliance[u.Team] == alliance[p] && !u.Dead)
                {
                    // Under construction, an entity sees only just past its own radius.
                    Stamp(v, e, u.Pos.X, u.Pos.Z, u.Complete ? u.Def.Sight : u.Def.Radius + 2);
                    if (u.Complete && u.Def.RadarRange > 0) Stamp(ra, null, u.Pos.X, u.Pos.Z, u.Def.RadarRange);
                }
                foreach (var u in entities)
                {
                    // Entities of the same alliance are always seen, whatever the map says.
                    bool sees = alliance[u.Team] == alliance[p] || VisibleAt(p, u.Pos.X, u.Pos.Z);
                    u.VisibleTo[p] = sees;
                    if (sees) u.SeenBy[p] = true;
                    // Radar marks only what is out of sight.
                    u.OnRadar[p] = !sees && RadarAt(p, u.Pos.X, u.Pos.Z);
                }
                foreach (var w in wrecks) if (VisibleAt(p, w.Pos.X, w.Pos.Z)) w.SeenBy[p] = true;
            }
        }
    }
}
