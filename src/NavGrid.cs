using System;
using System.Collections.Generic;

namespace FluxWar.Sim;

// A* over a fixed grid. Ground and hover units are planned separately: a
// tank must keep out of the water entirely, hovercraft may cross it.
//
// The path search is an arena in flat arrays with generation-stamped
// visits, a scratch heap with sift ops, and the clearance mask computed
// once at build time.
public sealed class NavGrid
{
    /// <summary>
    /// The grid is 128 cells of 2 units each, spanning -128..128 on both axes.
    /// </summary>
    public const int Res = 128;
    public const int Cell = 2;
    // Visit-generation stamps: bumping this resets the arena in O(1).
    private int search;
    // Per-cell arrays, plus the two binary-heap scratch lists (grown once,
    // reused every search).
    private readonly byte[][] cliff = [new byte[Res * Res], new byte[Res * Res]]; // [layer]: 0 ground, 1 hover; 1 = blocked
    private readonly byte[][] clearance = [new byte[Res * Res], new byte[Res * Res]];
    private readonly byte[] structures = new byte[Res * Res];
    private readonly int[] cost = new int[Res * Res];
    private readonly int[] g = new int[Res * Res];       // best cost from start
    private readonly int[] parent = new int[Res * Res];  // predecessor index, -1 at the start
    private readonly int[] stamp = new int[Res * Res];   // last search a cell was touched in
    private readonly int[] closed = new int[Res * Res];  // last search a cell was expanded in
    private readonly List<int> heap = new List<int>();
    private readonly List<int> heapF = new List<int>();
    private readonly FVec2 origin;

    // Slope and shore are sampled at the cell centre and at four corners
    // this far out, so a unit's footprint, not just its centre, fits.
    static readonly Fix Corner = Fix.F(0.7), MaxSlope = Fix.F(1.15);
    /// <summary>
    /// Example: cell 0 is centred at -127 and cell 127 at 127.
    /// </summary>
    private static Fix Cx(int i) => Fix.F(-Res + i * Cell) + Fix.One;  // cell centre
    private static int Ci(Fix x)
    {
        // Example: x = 0 gives cell 64. Any point off the grid clamps to an edge cell.
        var i = (x + Res).FloorToInt() / Cell;
        return i < 0 ? 0 : i >= Res ? Res - 1 : i;
    }
    // How far above the waterline a ground unit's footprint must stay.
    static readonly Fix ShoreClear = Fix.F(0.3);

    public NavGrid(Terrain terrain, Fix bound)
    {
        // Reachability is measured from base 0's cell, so every cell that base cannot reach
        // becomes blocked.
        origin = terrain.Bases[0];
        for (var j = 0; j < Res; j++)
            for (var i = 0; i < Res; i++)
            {
                var x = Cx(i);
                var z = Cx(j);
                var k = j * Res + i;
                var slope = terrain.SlopeAt(x, z);
                slope = Fix.Max(slope, terrain.SlopeAt(x - Corner, z - Corner));
                slope = Fix.Max(slope, terrain.SlopeAt(x + Corner, z - Corner));
                slope = Fix.Max(slope, terrain.SlopeAt(x - Corner, z + Corner));
                slope = Fix.Max(slope, terrain.SlopeAt(x + Corner, z + Corner));
                var beyond = Fix.Abs(x) > bound || Fix.Abs(z) > bound;
                // A ground unit keeps a footprint's clearance from the
                // shoreline, not just its centre's dry feet; hover units
                // cross water and only steep dry ground stops them.
                var shore = terrain.HasWater &&
                    Fix.Min(terrain.HeightAt(x, z), Fix.Min(Fix.Min(
                        terrain.HeightAt(x - Corner, z - Corner),
                        terrain.HeightAt(x + Corner, z - Corner)),
                        Fix.Min(terrain.HeightAt(x - Corner, z + Corner),
                            terrain.HeightAt(x + Corner, z + Corner)))) < terrain.Water + ShoreClear;
                cliff[0][k] = (byte)(beyond || shore || slope > MaxSlope ? 1 : 0);
                // Hover units are blocked only by steep ground at or above the waterline; water
                // itself never blocks them.
                cliff[1][k] = (byte)(beyond || (slope > MaxSlope && terrain.HeightAt(x, z) >= terrain.Water) ? 1 : 0);
                // Shore cells cost a flat 100; elsewhere a slope of 1.0 costs 180.
                cost[k] = shore ? 100 : 100 + (slope * 80).FloorToInt();
            }
        // A lake or a promontory with no neck would otherwise leave islands
        // no unit can reach; whatever the flood-fill cannot reach from
        // base 0 is marked blocked.
        for (var layer = 0; layer < 2; layer++)
            Finish(cliff[layer], clearance[layer]);
    }

    private void Finish(byte[] layerCliff, byte[] clear)
    {
        // Clearance: blocked if anything within the footprint is. Computed
        // once at build time so the search reads a byte per cell instead of
        // looping over the footprint per candidate cell.
        for (var j = 0; j < Res; j++)
            for (var i = 0; i < Res; i++)
            {
                byte blocked = 0;
                // The footprint is the 3x3 block around the cell. Off-grid neighbours count as
                // blocked, so edge cells always are.
                for (var dj = -1; dj <= 1 && blocked == 0; dj++)
                    for (var di = -1; di <= 1 && blocked == 0; di++)
                    {
                        var ii = i + di; var jj = j + dj;
                        if (ii < 0 || jj < 0 || ii >= Res || jj >= Res || layerCliff[jj * Res + ii] == 1) blocked = 1;
                    }
                clear[j * Res + i] = blocked;
            }

        var reach = new byte[Res * Res];
        var stack = new Stack<int>();
        var start = Ci(origin.Z) * Res + Ci(origin.X);
        // The start cell counts as reached even if it is itself blocked.
        reach[start] = 2;
        stack.Push(start);
        // The flood goes where the search goes, on to a side neighbour whose footprint is clear
        // (2), and marks the open cells of each footprint it stands on (1); a neck narrower than a
        // footprint stops it.
        int[] stepI = [1, -1, 0, 0, 1, 1, -1, -1], stepJ = [0, 0, 1, -1, 1, -1, 1, -1];
        while (stack.Count > 0)
        {
            var k = stack.Pop();
            var i = k % Res;
            var j = k / Res;
            for (var d = 0; d < 8; d++)
            {
                var ni = i + stepI[d];
                var nj = j + stepJ[d];
                if (ni < 0 || nj < 0 || ni >= Res || nj >= Res) continue;
                var nk = nj * Res + ni;
                if (reach[nk] == 2 || layerCliff[nk] == 1) continue;
                reach[nk] = 1;
                if (d >= 4 || clear[nk] == 1) continue;
                reach[nk] = 2;
                stack.Push(nk);
            }
        }
        // Blocking unreached cells, and for the search every footprint the flood did not stand on,
        // keeps them from ever being chosen as a path end; NearestOpen moves the target to a
        // reachable cell instead.
        for (var k = 0; k < reach.Length; k++)
        {
            if (reach[k] == 0) layerCliff[k] = 1;
            if (reach[k] != 2) clear[k] = 1;
        }
    }

    // The ground-layer passability mask.
    public byte[] Cliff => cliff[0];

    // Structures block. A unit that planned blind would rebuild its path
    // every frame. Radius is the clearance its footprint asks for.
    public void SetStructure(Fix x, Fix z, Fix radius, int delta)
    {
        // The 0.4 margin widens the blocked disc past the structure's stated radius.
        var r = radius + Fix.F(0.4);
        for (var j = Ci(z - r); j <= Ci(z + r); j++)
            for (var i = Ci(x - r); i <= Ci(x + r); i++)
            {
                if (Fix.Hypot(Cx(i) - x, Cx(j) - z) > r) continue;
                var k = j * Res + i;
                var n = structures[k] + delta;
                // Structures are counted and floored at 0, so removing one leaves an overlapping
                // structure's cells blocked.
                structures[k] = (byte)(n < 0 ? 0 : n);   // a count, so overlaps unwind
            }
    }

    // Samples the segment every half cell against the blocked mask.
    public bool LineClear(Fix x0, Fix z0, Fix x1, Fix z1, bool hover = false)
    {
        var layer = hover ? 1 : 0;
        // This gives one sample per world unit, half a cell. Example: a 10-unit segment is sampled
        // 11 times.
        var steps = (Fix.Hypot(x1 - x0, z1 - z0) / Cell * 2).FloorToInt() + 1;
        var last = Ci(z0) * Res + Ci(x0);
        for (var s = 1; s <= steps; s++)
        {
            var t = Fix.Ratio(s, steps);
            var k = Ci(z0 + (z1 - z0) * t) * Res + Ci(x0 + (x1 - x0) * t);
            // Samples in the start cell are skipped, so a unit standing in a blocked cell can
            // still see out.
            if (k != last && Blocked(k, layer)) return false;
        }
        return true;
    }

    private bool Blocked(int k, int layer) => clearance[layer][k] == 1 || structures[k] > 0;

    // Open on the layer's mask (0 ground, 1 hover) and free of structures.
    public bool Walkable(Fix x, Fix z, bool hover = false)
    {
        var k = Ci(z) * Res + Ci(x);
        return cliff[hover ? 1 : 0][k] == 0 && structures[k] == 0;
    }

    // ---- Search ---------------------------------------------------------

    private int NearestOpen(int i, int j, int layer)
    {
        if (!Blocked(j * Res + i, layer)) return j * Res + i;
        // The search looks in square rings up to 23 cells out and takes the closest open cell in
        // the first ring that has one. It returns -1 if none is found.
        for (var r = 1; r < 24; r++)
        {
            var best = -1;
            var bestD = int.MaxValue;
            for (var dj = -r; dj <= r; dj++)
                for (var di = -r; di <= r; di++)
                {
                    if (Math.Max(Math.Abs(di), Math.Abs(dj)) != r) continue;   // ring shell only
                    var ii = i + di; var jj = j + dj;
                    if (ii < 0 || jj < 0 || ii >= Res || jj >= Res) continue;
                    var k = jj * Res + ii;
                    var d = di * di + dj * dj;
                    if (!Blocked(k, layer) && d < bestD) { bestD = d; best = k; }
                }
            if (best >= 0) return best;
        }
        return -1;
    }

    // Octile metric as integer cost (×100).
    private static int H(int k, int gi, int gj)
    {
        var di = Math.Abs(k % Res - gi);
        var dj = Math.Abs(k / Res - gj);
        // The 41 is the extra cost of a diagonal (141 - 100). It never overestimates, because no
        // step costs less than 100 per cell.
        return 100 * Math.Max(di, dj) + 41 * Math.Min(di, dj);
    }

    // A* heap, in a pair of parallel int lists: push and pop sift in-method,
    // with no per-search allocation.
    private void Push(int k, int f)
    {
        var n = heap.Count;
        heap.Add(k);
        heapF.Add(f);
        while (n > 0)
        {
            // This is a min-heap on f; a parent never has a larger f than its children.
            var p = (n - 1) >> 1;
            if (heapF[p] <= f) break;
            heap[n] = heap[p];
            heapF[n] = heapF[p];
            n = p;
        }
        heap[n] = k;
        heapF[n] = f;
    }

    private int Pop()
    {
        var top = heap[0];
        var last = heap.Count - 1;
        var k = heap[last];
        var f = heapF[last];
        heap.RemoveAt(last);
        heapF.RemoveAt(last);
        var n = heap.Count;
        if (n > 0)
        {
            var i = 0;
            while (true)
            {
                var c = 2 * i + 1;
                if (c >= n) break;
                if (c + 1 < n && heapF[c + 1] < heapF[c]) c++;
                if (heapF[c] >= f) break;
                heap[i] = heap[c];
                heapF[i] = heapF[c];
                i = c;
            }
            heap[i] = k;
            heapF[i] = f;
        }
        return top;
    }

    // Waypoints from s to t inclusive of t. If t is unreachable, returns a path to
    // the nearest open point and sets reached=false; null if no path is found.
    public List<FVec2> FindPath(Fix sx, Fix sz, Fix tx, Fix tz, out bool reached, bool hover = false)
    {
        reached = false;
        var layer = hover ? 1 : 0;
        var s = NearestOpen(Ci(sx), Ci(sz), layer);
        var close = NearestOpen(Ci(tx), Ci(tz), layer);
        if (s < 0 || close < 0) return null;
        reached = close == Ci(tz) * Res + Ci(tx);
        var goalI = close % Res;
        var goalJ = close / Res;

        var gen = ++search;
        heap.Clear(); heapF.Clear();
        stamp[s] = gen;
        g[s] = 0;
        parent[s] = -1;
        Push(s, H(s, goalI, goalJ));
        var found = false;
        var expanded = 0;
        while (heap.Count > 0)
        {
            var cur = Pop();
            // Cells can be pushed more than once; stale entries are skipped here instead of being
            // removed when their cost improves.
            if (closed[cur] == gen) continue;
            closed[cur] = gen;
            if (cur == close) { found = true; break; }
            // A search over budget returns null, the same as an unreachable goal.
            if (++expanded > 12000) break;   // bound the worst case
            var ci = cur % Res;
            var cj = cur / Res;
            for (var dj = -1; dj <= 1; dj++)
                for (var di = -1; di <= 1; di++)
                {
                    if (di == 0 && dj == 0) continue;
                    var ni = ci + di; var nj = cj + dj;
                    if (ni < 0 || nj < 0 || ni >= Res || nj >= Res) continue;
                    var nk = nj * Res + ni;
                    if (closed[nk] == gen || Blocked(nk, layer)) continue;
                    // corner-cutting: both adjacent orthogonals must be passable
                    if (di != 0 && dj != 0 &&
                        (Blocked(cj * Res + ni, layer) || Blocked(nj * Res + ci, layer))) continue;
                    // Step cost is the mean of the two cells' costs, ×1.41 on diagonals.
                    var step = (cost[cur] + cost[nk]) * (di != 0 && dj != 0 ? 141 : 100) / 200;
                    var ng = g[cur] + step;
                    // A cell is pushed again only when its cost strictly improves.
                    if (stamp[nk] == gen && ng >= g[nk]) continue;
                    stamp[nk] = gen;
                    g[nk] = ng;
                    parent[nk] = cur;
                    Push(nk, ng + H(nk, goalI, goalJ));
                }
        }
        if (!found) return null;

        var chain = new List<int>();
        var k = close;
        // The walk back stops at the start cell, whose parent is -1.
        while (k >= 0) { chain.Add(k); k = parent[k]; }
        chain.Reverse();
        var path = new List<FVec2>(chain.Count);
        foreach (var c in chain) path.Add(new FVec2(Cx(c % Res), Cx(c / Res)));
        if (reached) path[path.Count - 1] = new FVec2(tx, tz);   // exact final point, not a cell centre

        // String-pulling: drop every waypoint that has line of sight, so units cut
        // corners naturally instead of pathing cell to cell.
        return Smooth(sx, sz, path, hover);
    }

    private List<FVec2> Smooth(Fix sx, Fix sz, List<FVec2> pts, bool hover)
    {
        var outList = new List<FVec2>();
        // The output never includes the start point. Each pass advances at least one waypoint, so
        // the last waypoint is always kept.
        var cur = new FVec2(sx, sz);
        var i = 0;
        while (i < pts.Count)
        {
            // Furthest point visible from `cur` starting at i.
            var far = i;
            for (var j = pts.Count - 1; j > i; j--)
                if (LineClear(cur.X, cur.Z, pts[j].X, pts[j].Z, hover)) { far = j; break; }
            outList.Add(pts[far]);
            cur = pts[far];
            i = far + 1;
        }
        return outList;
    }
}
