using System.Collections.Generic;

namespace FluxWar.Sim
{
    /// <summary>
    /// Heightmap, metal deposits and a spawn point per player. Built entirely in fixed-point
    /// and integer noise so it is identical on every platform; there is no Perlin table or
    /// float randomness, because both of those drift across C# runtimes and would split
    /// the map between the players before the first tick.
    /// </summary>
    public sealed class Terrain
    {
        private static readonly FVec2[] DuelBases = { new FVec2(-88, 88), new FVec2(88, -88) };
        private static readonly int[,] BaseDeposits = { { -106, 80 }, { -80, 106 }, { -66, 96 }, { -96, 66 }, { -40, 104 }, { -104, 40 } };

        public const int Map = 256;        // world units across, origin at the centre
        public const int Half = 128;
        public const int Res = 128;        // cells per side
        public const int Step = Map / Res; // 2 units per cell
        public const int MaxPlayers = 6;

        static readonly Fix PlateauHeight = 12;
        static readonly Fix RampTurn = Fix.F(0.62);
        static readonly Fix LakeFloor = -9;
        static readonly Fix FirstAngle = Fix.Pi * 3 / 4;
        static readonly Fix DuelRadius = Fix.F(124.45); // the duel bases' distance from the centre

        public readonly MapSpec Spec;
        public readonly int Players;
        public FVec2[] Bases { get; private set; }

        static int[,] Deps(params int[] rest)
        {
            var a = new int[BaseDeposits.GetLength(0) + rest.Length / 2, 2];
            for (int i = 0; i < BaseDeposits.GetLength(0); i++) { a[i, 0] = BaseDeposits[i, 0]; a[i, 1] = BaseDeposits[i, 1]; }
            for (int i = 0; i < rest.Length / 2; i++) { a[BaseDeposits.GetLength(0) + i, 0] = rest[i * 2]; a[BaseDeposits.GetLength(0) + i, 1] = rest[i * 2 + 1]; }
            return a;
        }

        /// <summary>Everything that shapes a field: which metal patches it holds, where
        /// the rock and the water are, and how uneven the ground is. Deposits are listed for
        /// the two-player field; with more players they are laid out again around each
        /// base's own angle.</summary>
        internal sealed class Layout
        {
            public string Name, Blurb;
            public int[,] Deposits;
            public int[,] Rocks = new int[0, 5];
            public int[,] Lakes = new int[0, 3];
            public int CenterRock;
            public int RockHeight = 13;
            public Fix Roughness = Fix.One;
            public bool Plateaus;
        }

        static readonly Layout[] Layouts = {
            new Layout { Name = "Mesa Fields", Blurb = "Rolling desert broken up by rock outcrops.",
                Deposits = Deps(-46, 46, -12, 76, -76, 12, 24, 24, 12, 60, -60, -12, -28, 42, -42, 28),
                Rocks = new[,] { { -62, 22, -38, -2, 6 }, { -22, 62, 2, 38, 6 }, { -100, -6, -84, -22, 5 } }, CenterRock = 8,
            },
            new Layout { Name = "The Rift", Blurb = "A cliff wall splits the map. Three passes, or fly over.",
                Deposits = Deps(-46, 46, -14, 14, -72, -48, 48, 72, -70, 30, -30, 70, 0, 40, -40, 0),
                Rocks = new[,] { { -118, -118, -76, -76, 6 }, { -50, -50, -17, -17, 6 } }, RockHeight = 17,
            },
            new Layout { Name = "Twin Lakes", Blurb = "Two lakes guard the flanks. The middle is wide open.",
                Lakes = new[,] { { -60, -60, 30 } }, CenterRock = 5,
                Deposits = Deps(-46, 46, -12, 76, -76, 12, 24, 24, -100, -36, 36, 100, -24, 58, -58, 24),
            },
            new Layout { Name = "Highlands", Blurb = "Bases on high plateaus, two ramps each. Hold the high ground.",
                Deposits = Deps(-46, 46, -12, 76, -76, 12, 24, 24, 12, 60, -60, -12, -28, 42, -42, 28),
                Rocks = new[,] { { -20, -40, -20, -40, 6 }, { -56, -36, -56, -36, 5 }, { 36, 56, 36, 56, 5 } }, CenterRock = 9,
                Roughness = Fix.F(0.6), Plateaus = true,
            },
            // Low relief and little rock, so there is nowhere to hide and games are short.
            new Layout { Name = "Open Steppe", Blurb = "Flat, open grassland. Nowhere to hide; games are quick.",
                Deposits = Deps(-46, 46, -12, 76, -76, 12, 24, 24, -20, 36, -36, 20, -70, 56, -56, 70),
                Rocks = new[,] { { -40, 10, -40, 10, 3 }, { -10, 40, -10, 40, 3 }, { -70, -40, -70, -40, 3 }, { 40, 70, 40, 70, 3 } },
                Roughness = Fix.F(0.4),
            },
        };

        static readonly Fix Lacunarity = Fix.F(2.03);

        /// <summary>
        /// The table is read by the enum's byte value, so Layouts must stay in the same order as
        /// MapLayout; a new layout needs an entry at the matching index.
        /// </summary>
        internal static Layout Data(MapLayout l) => Layouts[(byte)l]; // index matches the MapLayout enum

        public readonly Fix[] Heights = new Fix[(Res + 1) * (Res + 1)];
        public readonly List<FVec2> Deposits = new List<FVec2>();
        public readonly Fix Water = Fix.F(-1000); // no water unless the layout has lakes
        public readonly List<(FVec2 Center, Fix Radius)> Lakes = new List<(FVec2, Fix)>();
        public bool HasWater => Water > Fix.F(-1000);

        public Terrain(uint seed, MapSpec spec = null, int players = 2)
        {
            Spec = spec ?? new MapSpec();
            Players = System.Math.Max(2, System.Math.Min(MaxPlayers, players));
            var L = Data(Spec.Layout);
            // Sparse takes the first 6 deposit rows and Normal the first 10. Rows 0 to 5 are the
            // base deposits from BaseDeposits, so Sparse leaves only the ore around each base and
            // Rich takes every row.
            int nDeposits = Spec.Richness == Richness.Sparse ? 6 : Spec.Richness == Richness.Normal ? 10 : L.Deposits.GetLength(0);
            var rocks = new List<(FVec2, FVec2, Fix)>();

            if (Players == 2)
            {
                // Two players keep the original maps exactly as they were, so a replay
                // from a two-player game still plays back true.
                Bases = DuelBases;
                // Every deposit is added with its mirror through the centre, so the two players'
                // ore forms pairs and the two bases stay equal.
                for (int i = 0; i < nDeposits; i++) { Deposits.Add(new FVec2(L.Deposits[i, 0], L.Deposits[i, 1])); Deposits.Add(new FVec2(-L.Deposits[i, 0], -L.Deposits[i, 1])); }
                for (int i = 0; i < L.Lakes.GetLength(0); i++)
                { Lakes.Add((new FVec2(L.Lakes[i, 0], L.Lakes[i, 1]), L.Lakes[i, 2])); Lakes.Add((new FVec2(-L.Lakes[i, 0], -L.Lakes[i, 1]), L.Lakes[i, 2])); }
                for (int i = 0; i < L.Rocks.GetLength(0); i++)
                { FVec2 a = new FVec2(L.Rocks[i, 0], L.Rocks[i, 1]), b = new FVec2(L.Rocks[i, 2], L.Rocks[i, 3]); rocks.Add((a, b, L.Rocks[i, 4])); rocks.Add((new FVec2(-a.X, -a.Z), new FVec2(-b.X, -b.Z), L.Rocks[i, 4])); }
            }
            else
            {
                Spread(L, nDeposits, rocks);
            }
            // Setting Water is also what turns HasWater on, and the height loop depends on it; a
            // layout with no lakes keeps water at -1000.
            if (L.Lakes.GetLength(0) > 0) Water = Fix.F(-2.5);

            var ramps = new List<(FVec2 start, Fix dirX, Fix dirZ)>();
            Fix maxDist = Players == 2 ? 5 : 7;
            // With more players the ramps reach out from 30 plus 36 times how far the bases sit
            // from the centre compared with the duel radius. With bases at the full duel distance
            // this gives 66, the same as the two-player value.
            Fix plateauJoinOut = Players == 2 ? 66 : 30 + 36 * Fix.Hypot(Bases[0].X, Bases[0].Z) / DuelRadius;
            if (L.Plateaus)
                foreach (var bb in Bases)
                {
                    Fix toward = Fix.Atan2(-bb.X, -bb.Z);
                    // Each base gets two ramps, turned to either side of the line towards
                    // the centre, so every player has the same two routes down.
                    foreach (Fix swing in new[] { -RampTurn, RampTurn })
                    {
                        Fix a = toward + swing;
                        ramps.Add((bb, Fix.Sin(a), Fix.Cos(a)));
                    }
                }
            for (int j = 0; j <= Res; j++)
            {
                for (int i = 0; i <= Res; i++)
                {
                    Fix x = -Half + i * Step, z = -Half + j * Step;
                    Fix h = Players == 2
                        ? (Raw(x, z, seed) + Raw(-x, -z, seed)) / 2 * L.Roughness
                        : SymmetricRaw(x, z, seed) * L.Roughness;
                    if (HasWater)
                    {
                        // Force water up to just above sea level across every lake, rather than
                        // subtracting a fixed dip. A subtracted dip is smaller than the noise
                        // hills, so the bed was a ragged ridge and the lake read as a few
                        // scattered pools.
                        h = Fix.Max(h, Water + Fix.F(1.5));
                        foreach (var (c, r) in Lakes)
                        {
                            Fix d = Fix.Hypot(x - c.X, z - c.Z);
                            // Lake banks blend in over the outer ring from r+26 to r+8, and the
                            // bed drops to LakeFloor from r+8 to r-4. For r=30 the floor is flat
                            // from 26 units out and lower.
                            h = Fix.Lerp(h, Water + Fix.F(1.2), Smooth(r + 26, r + 8, d));
                            h = Fix.Lerp(h, LakeFloor, Smooth(r + 8, r - 4, d));
                        }
                    }
                    // Ground within 24 units of a base is flattened to height 2, blending back
                    // into the terrain by 42 units, so every base stands on even ground.
                    foreach (var bb in Bases) h = Fix.Lerp(2, h, Smooth(24, 42, Fix.Hypot(x - bb.X, z - bb.Z)));
                    // Ground within 3 units of a deposit is lowered to 70% of its height, blending
                    // back by 8 units.
                    foreach (var mm in Deposits) { Fix t = Smooth(3, 8, Fix.Hypot(x - mm.X, z - mm.Z)); h = Fix.Lerp(h * Fix.F(0.7), h, t); }
                    // Rock is a step, not a cone, with an edge three units wide.
                    Fix rock = L.CenterRock > 0 ? Smooth(L.CenterRock + 3, L.CenterRock, Fix.Hypot(x, z)) : Fix.Zero;
                    foreach (var (a, b, width) in rocks)
                        rock = Fix.Max(rock, Smooth(width + 3, width, SegDist(x, z, a.X, a.Z, b.X, b.Z)));
                    h += rock * L.RockHeight;
                    // Each base sits on a plateau, joined to the ground by its ramps.
                    // They are raised last so they can never be drowned by the lake bed.
                    if (L.Plateaus)
                    {
                        Fix back = Fix.Zero;
                        foreach (var bb in Bases) back = Fix.Max(back, Smooth(36, 30, Fix.Hypot(x - bb.X, z - bb.Z)));
                        foreach (var (start, dirX, dirZ) in ramps)
                        {
                            Fix along = (x - start.X) * dirX + (z - start.Z) * dirZ, across = Fix.Abs((x - start.X) * dirZ - (z - start.Z) * dirX);
                            // A ramp lies along its direction from the base, points with along at
                            // zero or less are skipped, and it narrows from maxDist+4 to maxDist
                            // across. It lifts ground by the same plateau factor, so it links the
                            // plateau to the ground over the stretch from 30 to plateauJoinOut.
                            if (along > Fix.Zero) back = Fix.Max(back, Smooth(maxDist + 4, maxDist, across) * Smooth(plateauJoinOut, 30, along));
                        }
                        h += back * PlateauHeight;
                    }
                    // The world ends in a cliff wall at the map edge.
                    h += Smooth(108, Half, Fix.Max(Fix.Abs(x), Fix.Abs(z))) * 22;
                    Heights[j * (Res + 1) + i] = h;
                }
            }
            // With more players the spread can leave ore in water, on a steep slope or
            // against rock; such groups are dropped.
            if (Players > 2) PruneDeposits(rocks);
        }

        Fix AngleOf(int player) => FirstAngle - Fix.TwoPi * player / Players;

        static FVec2 Polar(Fix r, Fix a) => new FVec2(Fix.Cos(a) * r, Fix.Sin(a) * r);
        static FVec2 Rotate(FVec2 p, Fix a) { Fix c = Fix.Cos(a), s = Fix.Sin(a); return new FVec2(p.X * c - p.Z * s, p.X * s + p.Z * c); }

        /// <summary>Lays the duel field out again around every base's own angle, scaled
        /// in so the bases fit and squeezed in angle so each player's share fits.</summary>
        void Spread(Layout L, int nDeposits, List<(FVec2 a, FVec2 b, Fix width)> rocks)
        {
            int n = Players;
            Fix worst = Fix.Zero;
            // The axis whose cosine or sine is largest, over all base angles, decides how far in
            // the bases must come. For two bases on the diagonals this is about 0.707, so the
            // reach stays at the full duel radius.
            for (int i = 0; i < n; i++) { Fix a = AngleOf(i); worst = Fix.Max(worst, Fix.Max(Fix.Abs(Fix.Cos(a)), Fix.Abs(Fix.Sin(a)))); }
            // The bases are pulled in until none lies more than 92 units out along either axis.
            Fix reach = Fix.Min(DuelRadius, 92 / worst);
            Fix scale = reach / DuelRadius;
            // For n players each share is 2/n of the duel half-field; with 4 players angles from
            // the first base are halved.
            Fix squeeze = Fix.Ratio(2, n);

            // Fields are a function of angle: the duel layout scaled in, with its angle
            // from the first base squeezed so one player's share fits.
            FVec2 Field(Fix x, Fix z)
            {
                Fix radius = Fix.Hypot(x, z), off = Fix.WrapAngle(Fix.Atan2(z, x) - FirstAngle);
                return Polar(radius * scale, FirstAngle + off * squeeze);
            }
            FVec2 Turn(FVec2 p, int i) => Rotate(p, AngleOf(i) - FirstAngle);

            var bases = new FVec2[n];
            for (int i = 0; i < n; i++) bases[i] = Polar(reach, AngleOf(i));

            var raw = new List<FVec2>();
            for (int i = 0; i < nDeposits; i++)
            {
                Fix x = L.Deposits[i, 0], z = L.Deposits[i, 1];
                // A base's own deposits keep their offsets from it, slightly tightened.
                bool mine = i < BaseDeposits.GetLength(0);
                // Base deposits are moved with base 0 and kept at 90% of their offset from it,
                // instead of going through Field, so each base keeps its own ore close.
                raw.Add(mine ? new FVec2(bases[0].X + (x - DuelBases[0].X) * Fix.F(0.9), bases[0].Z + (z - DuelBases[0].Z) * Fix.F(0.9)) : Field(x, z));
            }
            // A deposit is kept only if it and every copy turned to the other bases stays
            // inside the map, clear of the other bases and of the deposits already kept.
            var field = new List<FVec2>();
            for (int k = 0; k < raw.Count; k++)
            {
                FVec2 spot = raw[k];
                bool ok = Fix.Max(Fix.Abs(spot.X), Fix.Abs(spot.Z)) < 106;
                for (int i = 0; i < n && ok; i++)
                {
                    var p = Turn(spot, i);
                    // Only deposits beyond the base rows have to stay 30 units clear of every
                    // base.
                    if (k >= BaseDeposits.GetLength(0)) foreach (var b in bases) if (b.DistTo(p) < 30) ok = false;
                    foreach (var o in field) for (int j = 0; j < n; j++)
                    {
                        var q = Turn(o, j); if (q.DistTo(p) < 10) ok = false;
                    }
                    // A deposit too near its own turned copy, for example one close to the centre,
                    // would pile up on itself.
                    if (i > 0 && spot.DistTo(p) < 10) ok = false;
                }
                if (ok) field.Add(spot);
            }
            // Copies go in groups of n, one for each base, in base order; PruneDeposits and
            // RemoveDepositGroup count on this layout.
            foreach (var f in field) for (int i = 0; i < n; i++) Deposits.Add(Turn(f, i));

            for (int i = 0; i < L.Lakes.GetLength(0); i++)
            {
                var center = Field(L.Lakes[i, 0], L.Lakes[i, 1]);
                Fix r = L.Lakes[i, 2] * Fix.Min(scale, squeeze * Fix.F(1.3));
                bool fits = true;
                foreach (var b in bases) if (b.DistTo(center) < r + 30) fits = false;
                if (fits) for (int j = 0; j < n; j++) Lakes.Add((Turn(center, j), r));
            }
            // Plateau layouts keep none of their rocks once there are more than two players.
            for (int i = 0; i < (L.Plateaus ? 0 : L.Rocks.GetLength(0)); i++)
            {
                FVec2 a = Field(L.Rocks[i, 0], L.Rocks[i, 1]), b = Field(L.Rocks[i, 2], L.Rocks[i, 3]);
                // Rocks shrink with the map, but never below 70%.
                Fix r = L.Rocks[i, 4] * Fix.Max(Fix.F(0.7), scale);
                bool fits = true;
                foreach (var pb in bases) if (SegDist(pb.X, pb.Z, a.X, a.Z, b.X, b.Z) < r + 26) fits = false;
                if (fits) for (int j = 0; j < n; j++) rocks.Add((Turn(a, j), Turn(b, j), r));
            }
            Bases = bases;
        }

        /// <summary>Drops any group of deposit copies of which one sits in water, on a steep
        /// slope or against rock, so every player keeps the same ore.</summary>
        void PruneDeposits(List<(FVec2 a, FVec2 b, Fix width)> rocks)
        {
            // Looping from the last group down keeps the indexes of unchecked groups valid while
            // groups are removed.
            for (int g = Deposits.Count / Players - 1; g >= 0; g--)
            {
                bool keep = true;
                for (int i = 0; i < Players && keep; i++)
                {
                    var d = Deposits[g * Players + i];
                    if (IsWater(d.X, d.Z) || SlopeAt(d.X, d.Z) > Fix.F(0.45)) keep = false;
                    foreach (var (a, b, w) in rocks) if (SegDist(d.X, d.Z, a.X, a.Z, b.X, b.Z) < w + 6) keep = false;
                }
                if (!keep) RemoveDepositGroup(g);
            }
        }

        /// <summary>
        /// Removes one deposit for every player at once, so every player keeps the same ore. g must
        /// be a group index, less than Deposits.Count / Players.
        /// </summary>
        public void RemoveDepositGroup(int g) => Deposits.RemoveRange(g * Players, Players);

        /// <summary>Noise averaged over every player's rotation, so the ground is the same
        /// around each base.</summary>
        Fix SymmetricRaw(Fix x, Fix z, uint seed)
        {
            Fix sum = 0;
            for (int i = 0; i < Players; i++) { var p = Rotate(new FVec2(x, z), Fix.TwoPi * i / Players); sum += Raw(p.X, p.Z, seed); }
            return sum / Players;
        }

        public bool IsWater(Fix x, Fix z) => HeightAt(x, z) < Water;
        public Fix SurfaceAt(Fix x, Fix z) => Fix.Max(HeightAt(x, z), Water);

        static Fix Raw(Fix x, Fix z, uint seed)
        {
            Fix broad = Fbm(x / 70 + 50, z / 70 + 50, seed);
            Fix ridge = 1 - Fix.Abs(Fbm(x / 45 + 9, z / 45 + 9, seed + 99) * 2 - 1);
            return (broad - Fix.F(0.45)) * 26 + ridge * ridge * 9;
        }

        static Fix SegDist(Fix x, Fix z, Fix ax, Fix az, Fix bx, Fix bz)
        {
            Fix dx = bx - ax, dz = bz - az;
            // A segment of zero length, as in the single-point rocks, is measured as the distance
            // to that point.
            if (dx.Raw == 0 && dz.Raw == 0) return Fix.Hypot(x - ax, z - az);
            Fix t = Fix.Clamp01(((x - ax) * dx + (z - az) * dz) / (dx * dx + dz * dz));
            return Fix.Hypot(x - ax - dx * t, z - az - dz * t);
        }

        /// <summary>
        /// Smoothstep from a to b. a may be greater than b, which gives a falling edge, as the rock
        /// and lake edges use. a equal to b would divide by zero.
        /// </summary>
        public static Fix Smooth(Fix a, Fix b, Fix x) { Fix t = Fix.Clamp01((x - a) / (b - a)); return t * t * (3 - t * 2); }

        // Integer hash noise: no table, no float, identical bits everywhere.
        static Fix Hash(int x, int y, uint seed)
        {
            // Only integer wraparound and shifts are used, so the result is the same bits on every
            // platform; the top 16 bits become a fraction of 0 or more and less than 1.
            int h = x * 374761393 + y * 668265263 + (int)seed * 982451653; h = (h ^ (h >>> 13)) * 1274126177;
            return Fix.FromRaw((uint)(h ^ (h >>> 16)) >>> 16);
        }

        static Fix Noise(Fix x, Fix y, uint seed)
        {
            int ix = x.FloorToInt(), iy = y.FloorToInt();
            Fix fx = x.Frac(), fy = y.Frac();
            Fix u = fx * fx * (3 - fx * 2), v = fy * fy * (3 - fy * 2);
            Fix a = Hash(ix, iy, seed), b = Hash(ix + 1, iy, seed), c = Hash(ix, iy + 1, seed), d = Hash(ix + 1, iy + 1, seed);
            return a + (b - a) * u + (c - a) * v + (a - b - c + d) * u * v;
        }

        static Fix Fbm(Fix x, Fix y, uint seed)
        {
            Fix sum = 0, amp = 1, freq = 1, norm = 0;
            // Five octaves, each half the weight and about twice the frequency of the last, with a
            // different seed each. Dividing by norm keeps the sum within the range of one octave.
            for (uint o = 0; o < 5; o++) { sum += Noise(x * freq, y * freq, seed + o * 17) * amp; norm += amp; amp /= 2; freq *= Lacunarity; }
            return sum / norm;
        }

        Fix H(int i, int j)
        {
            // Points off the grid are clamped to the edge, so HeightAt outside the map returns the
            // edge height.
            if (i < 0) i = 0; else if (i > Res) i = Res;
            if (j < 0) j = 0; else if (j > Res) j = Res;
            return Heights[j * (Res + 1) + i];
        }

        public Fix HeightAt(Fix x, Fix z)
        {
            Fix gx = (x + Half) / Step, gz = (z + Half) / Step;
            int i = gx.FloorToInt(), j = gz.FloorToInt();
            Fix fx = gx - i, fz = gz - j;
            Fix h00 = H(i, j), h10 = H(i + 1, j), h01 = H(i, j + 1), h11 = H(i + 1, j + 1);
            // Each cell is split along its diagonal into two triangles, and each is interpolated
            // flat.
            if (fx + fz <= Fix.One) return h00 + (h10 - h00) * fx + (h01 - h00) * fz;
            return h11 + (h01 - h11) * (Fix.One - fx) + (h10 - h11) * (Fix.One - fz);
        }

        public Fix SlopeAt(Fix x, Fix z)
        {
            // The slope is worked out from heights one unit either side; 0.45 is the cutoff
            // PruneDeposits uses.
            Fix dx = (HeightAt(x + 1, z) - HeightAt(x - 1, z)), dz = (HeightAt(x, z + 1) - HeightAt(x, z - 1));
            return Fix.Hypot(dx, dz) / 2;
        }
    }
}
