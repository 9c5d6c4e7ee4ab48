using System;
using System.Collections.Generic;

namespace FluxWar.Sim;

/// <summary>
/// A driver per non-human team: economy, production and the army. Enemy units are remembered
/// for a time after they leave sight, which makes it prone to chasing last-known positions into fog.
/// </summary>
public sealed class AI {
	/// <summary>How long an enemy unit stays on the board after its last sighting, in seconds.</summary>
	const int MemoryUnits = 90;
	/// <summary>How far from home, toward the enemy, the rally point sits.</summary>
	const int GatherDist = 30;

	readonly Game g;
	readonly int team;
	readonly AILevel lv;
	readonly FVec2 home;
	readonly FVec2 rally;
	readonly Dictionary<Role, string> roles;

	/// <summary>The factories to build, in order, each once ore income reaches the given level.</summary>
	static readonly (Role Role, int Ore)[] FactoryPlan = {
		(Role.BotLab, 0), (Role.Factory, 16), (Role.Airfield, 26), (Role.Factory, 38), (Role.BotLab, 48),
	};

	static readonly Fix Spread = Fix.F(1.4);

	/// <summary>The roles that make up the army.</summary>
	static readonly Role[] CombatRoles = { Role.Raider, Role.Tank, Role.Artillery, Role.AntiAir, Role.Fighter, Role.Bomber };

	/// <summary>One enemy entity's last known whereabouts, which may already be dead.</summary>
	sealed class Sighting {
		public Entity Entity;
		public Fix X, Z, T;
		/// <summary>
		/// The definition is read through the entity, so it still works after the entity dies.
		/// </summary>
		public Def Def => Entity.Def;
	}

	enum Posture { Gather, Attack, Defend }
	Posture posture;
	FVec2? attackTarget;
	Fix targetPickedAt;
	/// <summary>When the army started gathering, which expires the timeout on waiting for strength.</summary>
	Fix gatheringSince;
	/// <summary>The last sortie's go-signal; long since, even the weaker army goes, so a fair game decides.</summary>
	Fix lastAttackAt;
	/// <summary>One deep strike at a time.</summary>
	Entity raidTarget;
	/// <summary>Up to four raiders kept from think to think, not chosen afresh each time.</summary>
	readonly List<Entity> raiders = new();
	/// <summary>A fast unit sent ahead to keep the enemy's area scouted.</summary>
	Entity scout;
	/// <summary>The last enemy sighting per unit; entries stay until death or memory flushing.</summary>
	readonly SortedDictionary<int, Sighting> memory = new();
	/// <summary>When the last scout was sent out.</summary>
	Fix lastScout = -60;
	/// <summary>Hurt units sent back to the rally point until they have regenerated.</summary>
	readonly List<Entity> retreating = new();
	/// <summary>
	/// The last order issued per unit, so <see cref="Send"/> does not commit the same unit
	/// to the same point every think while the squad's centroid wobbles around it.
	/// </summary>
	readonly Dictionary<int, (OrderType Type, Fix X, Fix Z)> lastOrder = new();

	public AI(Game game, int team, Difficulty difficulty = Difficulty.Normal) {
		g = game;
		this.team = team;
		this.lv = AILevel.For(difficulty);
		home = g.Terrain.Bases[team];
		roles = Defs.Factions[game.Factions[team]].Roles;
		// The rally point lies out from home toward the enemy, or toward the origin when
		// there are more than two players.
		var toward = g.Players == 2 ? enemyHome : new FVec2(0, 0);
		var dx = toward.X - home.X;
		var dz = toward.Z - home.Z;
		var d = Fix.Hypot(dx, dz);
		// The rally sits GatherDist along the unit direction from home toward that point.
		rally = new FVec2(home.X + dx / d * GatherDist, home.Z + dz / d * GatherDist);
	}

	public int Team => team;

	/// <summary>
	/// Adds an AI for each team handed over this tick that does not have one yet. The
	/// difficulty is the number it carried in <see cref="GameEvent.Text"/>.
	/// </summary>
	public static void TakeOver(Game g, List<AI> ais) {
		foreach (var e in g.Events) {
			if (e.Type != EventType.Handover)
				continue;
			// The team index travels in the event's Size field.
			var team = e.Size.FloorToInt();
			if (ais.Exists(a => a.team == team))
				continue;
			// A text that fails to parse leaves 0, and the value is clamped to 0..2 before the
			// cast.
			int.TryParse(e.Text, out var difficulty);
			ais.Add(new AI(g, team, (Difficulty)Math.Max(0, Math.Min(2, difficulty))));
		}
	}

	/// <summary>The enemy base to aim at: the nearest that is not defeated.</summary>
	FVec2 enemyHome {
		get {
			FVec2? best = null;
			var bestD = Fix.MaxValue;
			for (var p = 0; p < g.Players; p++)
				if (!g.Allied(p, team) && !g.Defeated[p]) {
					var d = g.Terrain.Bases[p].DistTo(home);
					if (d < bestD) {
						bestD = d;
						best = g.Terrain.Bases[p];
					}
				}
			return best ?? new FVec2(0, 0);
		}
	}

	/// <summary>One think per <see cref="AILevel.ThinkTicks"/>, staggered by team.</summary>
	public void Update() {
		// Each team thinks only on ticks whose remainder by ThinkTicks equals its index, so
		// different teams' thinks fall on different ticks.
		if (g.Winner >= 0 || g.Defeated[team] || g.Tick % lv.ThinkTicks != team)
			return;
		Think();
	}

	List<Entity> Mine() {
		var m = new List<Entity>();
		foreach (var e in g.Entities)
			if (e.Team == team && !e.Dead)
				m.Add(e);
		return m;
	}

	/// <summary>How many of these units exist or are queued at a factory.</summary>
	int Count(List<Entity> mine, Role role, bool includeQueued = false) {
		int n = 0;
		foreach (var e in mine) {
			if (e.Def.Role == role)
				n++;
			if (includeQueued && e.Def.Factory) {
				foreach (var o in e.Queue)
					if (Defs.Get(o).Role == role)
						n++;
				if (e.Producing != null && Defs.Get(e.Producing.DefId).Role == role)
					n++;
			}
		}
		return n;
	}

	/// <summary>What is visible now goes in memory; what was remembered and is dead, stale or seen gone is forgotten.</summary>
	void Remember() {
		var now = g.Time;
		foreach (var e in g.Entities) {
			if (g.Allied(e.Team, team) || e.Dead || !e.VisibleTo[team])
				continue;
			if (!memory.TryGetValue(e.Id, out var s))
				memory[e.Id] = s = new Sighting { Entity = e };
			s.X = e.Pos.X;
			s.Z = e.Pos.Z;
			s.T = now;
		}
		var gone = new List<int>();
		foreach (var kv in memory) {
			var s = kv.Value;
			var e = s.Entity;
			// Only units expire after MemoryUnits seconds; buildings stay remembered until they
			// die or the spot is seen empty.
			bool stale = e.IsUnit && now - s.T > MemoryUnits;
			// The remembered spot is in our sight but the entity is not, so it has moved or gone
			// and the sighting is dropped.
			bool refuted = !e.VisibleTo[team] && g.Fog.VisibleAt(team, s.X, s.Z);
			if (e.Dead || stale || refuted)
				gone.Add(kv.Key);
		}
		foreach (var k in gone)
			memory.Remove(k);
	}

	/// <summary>How much a thing is worth fighting, for weighing forces: a weapon, discounted by its health.</summary>
	static Fix Strength(Def def, Fix hpFrac) {
		if (def.Weapon == null)
			return Fix.Zero;
		// The commander counts 400; buildings count 2.2 times their ore; weapons only for air
		// count 0.3 of it.
		var worth = def.Commander ? 400 : def.Kind == Kind.Building ? def.Ore * Fix.F(2.2) : def.Ore;
		if (def.Weapon.Targets == Targets.Air)
			worth *= Fix.F(0.3);
		return worth * hpFrac;
	}

	/// <summary>
	/// Health below zero is clamped so strength never goes negative.
	/// </summary>
	static Fix HpFrac(Entity e) => Fix.Max(Fix.Zero, e.Hp / e.MaxHp);

	/// <summary>What the enemy has within a radius, as inferred from memory.</summary>
	Fix EnemyStrengthNear(Fix x, Fix z, Fix r) {
		Fix s = 0;
		foreach (var kv in memory) {
			var m = kv.Value;
			if (Fix.Hypot(m.X - x, m.Z - z) < r)
				s += Strength(m.Def, HpFrac(m.Entity));
		}
		return s;
	}

	static Fix StrengthOf(List<Entity> units) {
		Fix s = 0;
		foreach (var u in units)
			s += Strength(u.Def, HpFrac(u));
		return s;
	}

	/// <summary>
	/// Sends units to a point, in formation when spread. Idle units already close by, and units
	/// already sent to about the same point with the same order, are left alone.
	/// </summary>
	void Send(List<Entity> units, OrderType type, Fix x, Fix z, bool spread = true) {
		var sent = new List<Entity>();
		foreach (var u in units) {
			if (u.Orders.Count == 0 && u.DistTo(x, z) < 12)
				continue;
			// The repeat check applies only while the unit still has orders; an idle unit far from
			// the point is always sent again.
			if (u.Orders.Count > 0 && lastOrder.TryGetValue(u.Id, out var was)
				&& was.Type == type && Fix.Hypot(was.X - x, was.Z - z) <= 6)
				continue;
			sent.Add(u);
		}
		if (sent.Count == 0)
			return;
		if (spread)
			g.IssueFormation(sent, type, x, z);
		else {
			foreach (var u in sent)
				g.Issue(u, type == OrderType.Move ? Order.Move(x, z) : Order.AttackMove(x, z));
		}
		// Only units actually ordered are recorded, so skipped units keep their earlier entry.
		foreach (var u in sent)
			lastOrder[u.Id] = (type, x, z);
	}

	void Send(Entity u, OrderType type, Fix x, Fix z) => Send(new List<Entity> { u }, type, x, z, false);

	void Think() {
		Remember();

		var mine = Mine();
		raiders.RemoveAll(u => u.Dead);
		retreating.RemoveAll(u => u.Dead);
		if (scout != null && scout.Dead)
			scout = null;
		Economy(mine);
		Production(mine);
		Military(mine);
	}

	// ---------------- economy ----------------

	void Economy(List<Entity> mine) {
		foreach (var u in mine)
			if (u.Def.BuildOptions != null && u.IsUnit && u.Complete) {
				// Idle builders at the front die for nothing.
				if (!u.Def.Commander && u.DistTo(home.X, home.Z) > 25 && ArmedUnitNear(u.Pos.X, u.Pos.Z, 24))
					Send(u, OrderType.Move, home.X, home.Z);
				else if (u.Orders.Count <= 0)
					AssignBuilder(u, mine);
			}

		// The commander retreats from a lost fight.
		var c = g.Commanders[team];
		// The commander withdraws only when below half health, away from home, and with enemy
		// strength near it.
		if (!c.Dead && c.Hp < c.MaxHp / 2 && c.DistTo(home.X, home.Z) > 15 && EnemyStrengthNear(c.Pos.X, c.Pos.Z, GatherDist) > 0)
			Send(c, OrderType.Move, home.X, home.Z);
	}

	bool ArmedUnitNear(Fix x, Fix z, Fix r) {
		foreach (var kv in memory) {
			var m = kv.Value;
			if (m.Def.Weapon != null && m.Def.IsUnit && Fix.Hypot(m.X - x, m.Z - z) < r)
				return true;
		}
		return false;
	}

	/// <summary>What an idle builder does next, in priority order.</summary>
	void AssignBuilder(Entity b, List<Entity> mine) {
		var commander = b.Def.Commander;
		var eco = g.Eco[team];

		// Commanders only salvage close by.
		var reach = commander ? GatherDist : 60;

		Wreck salvage = null;
		var best = Fix.MaxValue;
		foreach (var w in g.Wrecks) {
			if (w.Dead || !w.SeenBy[team] || w.Ore <= 40)
				continue;
			var d = b.DistTo(w.Pos.X, w.Pos.Z);
			// Wrecks near any remembered enemy strength are skipped.
			if (d >= reach || d >= best || EnemyStrengthNear(w.Pos.X, w.Pos.Z, GatherDist) > 0)
				continue;
			salvage = w;
			best = d;
		}

		// A safe wreck nearby is reclaimed unless ore is nearly full.
		if (salvage != null && eco.Ore < eco.OreMax * Fix.F(0.7)) {
			b.Orders.Add(Order.Reclaim(salvage));
			return;
		}

		// The commander starts the first factory once extractors are up or time has passed.
		var factories = 0;
		foreach (var f in mine)
			if (f.Def.Factory)
				factories++;
		// The commander starts a bot lab after three extractors or 50 seconds, whichever comes
		// first.
		if (factories == 0 && (Count(mine, Role.Extractor) >= 3 || g.Time > 50)
			&& commander && BuildNearBase(b, roles[Role.BotLab], 10, 34))
			return;

		// Charge is short when its income lags behind ore income, or when it is nearly empty.
		var charged = eco.Charge > eco.ChargeMax * Fix.F(0.8);
		var low = eco.Charge < eco.ChargeMax * Fix.F(0.3);
		// Builders aim for more charge per ore when the tank's weapon spends charge: 12.5 per ore
		// against 10.
		var draw = Defs.Get(roles[Role.Tank]).Weapon.ChargePerShot > 0 ? Fix.F(12.5) : 10;
		// && binds tighter than ||, so a charge below 15% counts as lacking even when the tank is
		// fully charged.
		var lacking = eco.ChargeIn < eco.OreIn * draw && !charged || eco.Charge < eco.ChargeMax * Fix.F(0.15);

		// The first generator check fires only when charge is also low, ahead of extractors; the
		// later one, after them, needs only lacking.
		if (lacking && low && BuildNearBase(b, roles[Role.Generator], 10, 34))
			return;

		// The leash on how far builders go for a deposit grows over the game.
		var leash = commander ? 45 : Fix.Min(200, 110 + g.Time / 4) * lv.Leash;
		var target = FreeDeposit(b, leash);
		if (target != null) {
			b.Orders.Add(Order.Build(roles[Role.Extractor], target.Value.X, target.Value.Z));
			return;
		}

		if (lacking && BuildNearBase(b, roles[Role.Generator], 10, 34))
			return;

		var next = NextFactory(mine, eco.OreIn);
		if (next != null && eco.Ore > 300 && BuildNearBase(b, roles[next.Value], 10, 34))
			return;

		if (factories > 0) {
			// One radar is wanted before 360 s and two after, counting ones ordered but not
			// started.
			if (Count(mine, Role.Radar) + Pending(mine, Role.Radar) < (g.Time > 360 ? 2 : 1) && BuildNearBase(b, roles[Role.Radar], 18))
				return;
		}
		if (factories > 0 && eco.Ore > 400 && Count(mine, Role.Assist) + Pending(mine, Role.Assist) < Math.Min(3, factories)) {
			// Next to the finished factory with the fewest assists.
			Entity host = null;
			var hostN = int.MaxValue;
			foreach (var f in mine) {
				if (!f.Def.Factory || !f.Complete)
					continue;
				var n = 0;
				foreach (var o in mine)
					if (o.Def.Role == Role.Assist && o.DistTo(f.Pos.X, f.Pos.Z) < f.Def.Radius + 12)
						n++;
				if (n < hostN) {
					hostN = n;
					host = f;
				}
			}
			if (host != null) {
				if (BuildNear(b, roles[Role.Assist], host.Pos.X, host.Pos.Z, (host.Def.Radius + 3).FloorToInt(), (host.Def.Radius + 9).FloorToInt()))
					return;
			}
		}

		var air = EnemyAirSeen();
		if (air > 0) {
			// One air defence per 400 ore of enemy aircraft beyond the first, capped at five: 900
			// ore wants 3.
			if (Count(mine, Role.AirDefense) + Pending(mine, Role.AirDefense) < Math.Min(5, 1 + (air / 400).FloorToInt()) && BuildNearBase(b, roles[Role.AirDefense], 14, 36))
				return;
		}

		if (eco.Ore > eco.OreMax * Fix.F(0.85) && Count(mine, Role.Storage) < 4 && BuildNearBase(b, roles[Role.Storage]))
			return;

		// Defences go next to an extractor under attack away from home, or else near the base.
		var defences = Count(mine, Role.Defense);
		// Defences begin after 120 s, two plus one more per 240 s of game time.
		if (g.Time > 120 && defences < 2 + (g.Time / 240).FloorToInt()) {
			Entity host = null;
			foreach (var e in mine)
				if (e.Def.Role == Role.Extractor && g.Time - e.LastHit < GatherDist && e.DistTo(home.X, home.Z) > 40) {
					host = e;
					break;
				}
			// The commander does not go out to defend remote extractors, only builds near base.
			if (host != null && !commander && BuildNear(b, roles[Role.Defense], host.Pos.X, host.Pos.Z, 6, 12))
				return;
			if (BuildNearBase(b, roles[Role.Defense], GatherDist, 40))
				return;
		}

		if (!charged)
			BuildNearBase(b, roles[Role.Generator], 10, 34);
	}

	/// <summary>How many units of a kind are queued and not yet built.</summary>
	static int Pending(List<Entity> mine, Role role) {
		int n = 0;
		foreach (var f in mine)
			foreach (var o in f.Orders)
				if (o.Type == OrderType.Build && o.Site == null && Defs.Get(o.DefId).Role == role)
					n++;
		return n;
	}

	/// <summary>The next factory the plan calls for at this ore income, if one is missing.</summary>
	Role? NextFactory(List<Entity> mine, Fix oreIn) {
		var have = new Dictionary<Role, int> { [Role.BotLab] = 0, [Role.Factory] = 0, [Role.Airfield] = 0 };
		foreach (var e in mine)
			if (e.Def.Factory)
				have[e.Def.Role]++;
		foreach (var r in new[] { Role.BotLab, Role.Factory, Role.Airfield })
			have[r] += Pending(mine, r);
		// Levels with at most two builders follow only the first two plan steps, a bot lab and one
		// factory.
		var steps = lv.MaxBuilders <= 2 ? 2 : FactoryPlan.Length;
		var want = new Dictionary<Role, int> { [Role.BotLab] = 0, [Role.Factory] = 0, [Role.Airfield] = 0 };
		for (var i = 0; i < steps; i++) {
			var step = FactoryPlan[i];
			// The plan is ordered by rising ore income, so the first step out of reach ends the
			// walk.
			if (oreIn < step.Ore)
				break;
			want[step.Role]++;
			// Wants accumulate per role, so the second Factory step asks for a second factory only
			// once one exists or is pending.
			if (have[step.Role] < want[step.Role])
				return step.Role;
		}
		return null;
	}

	/// <summary>The best unowned, unclaimed and safe deposit within the leash of home.</summary>
	FVec2? FreeDeposit(Entity b, Fix leash) {
		FVec2? best = null;
		var bestScore = Fix.MaxValue;
		for (var i = 0; i < g.Terrain.Deposits.Count; i++) {
			var p = g.Terrain.Deposits[i];
			var owner = g.DepositOwner[i];
			if (owner != null && !owner.Dead)
				continue;
			if (p.DistTo(home) > leash || EnemyStrengthNear(p.X, p.Z, GatherDist) > 0 || Claimed(p))
				continue;
			// Lower scores win: near the builder, near home, and far from the enemy. A deposit 20
			// from the builder, 40 from home and 100 from the enemy scores 20 + 20 - 20 = 20.
			var score = b.DistTo(p.X, p.Z) + p.DistTo(home) / 2 - p.DistTo(enemyHome) / 5;
			if (score < bestScore) {
				bestScore = score;
				best = p;
			}
		}
		return best;
	}

	/// <summary>Whether one of ours already has a build order on this spot.</summary>
	bool Claimed(FVec2 p) {
		foreach (var e in g.Entities)
			if (e.Team == team)
				foreach (var o in e.Orders)
					if (o.Type == OrderType.Build && o.X == p.X && o.Z == p.Z)
						return true;
		return false;
	}

	/// <summary>Builds around home, leaning toward the enemy.</summary>
	bool BuildNearBase(Entity b, string defId, int rMin = 10, int rMax = 34) {
		var toward = g.Players == 2 ? enemyHome : new FVec2(0, 0);
		var angle = Fix.Atan2(toward.Z - home.Z, toward.X - home.X);
		return BuildNear(b, defId, home.X, home.Z, rMin, rMax, angle);
	}

	/// <summary>Tries random spots in a ring around a point, optionally biased toward a direction.</summary>
	bool BuildNear(Entity b, string defId, Fix cx, Fix cz, Fix rMin, Fix rMax, Fix? toward = null) {
		var def = Defs.Get(defId);
		for (var i = 0; i < 40; i++) {
			// Spread 1.4 gives angles within ±0.7π of the enemy direction, so spots lean forward
			// but can fall to the sides.
			var angle = toward == null ? g.Rng.Next() * Fix.TwoPi : toward.Value + (g.Rng.Next() - Fix.Half) * Fix.Pi * Spread;
			var r = rMin + g.Rng.Next() * (rMax - rMin);
			// Sites are rounded to whole coordinates before checking and ordering.
			Fix x = (cx + Fix.Cos(angle) * r).RoundToInt();
			Fix z = (cz + Fix.Sin(angle) * r).RoundToInt();
			if (g.CanPlace(defId, x, z) && !BadSpot(def, x, z)) {
				b.Orders.Add(Order.Build(defId, x, z));
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// A spot is bad if it crowds another planned building, puts explosive buildings next to
	/// each other, or blocks a factory.
	/// </summary>
	bool BadSpot(Def def, Fix x, Fix z) {
		foreach (var e in g.Entities) {
			if (e.Team != team)
				continue;
			foreach (var o in e.Orders)
				if (o.Type == OrderType.Build && Fix.Hypot(o.X - x, o.Z - z) < Defs.Get(o.DefId).Radius + def.Radius + 1)
					return true;
			// Two buildings that both explode on death are not placed within the blast radius plus
			// 2 of each other.
			if (def.BlastDamage > 0 && !e.IsUnit && e.Def.BlastDamage > 0 && e.DistTo(x, z) < def.BlastRadius + 2)
				return true;
			// The margin around a factory keeps its exits clear.
			if (e.Def.Factory && e.DistTo(x, z) < e.Def.Radius + def.Radius + 4)
				return true;
		}
		return false;
	}

	// ---------------- production ----------------

	void Production(List<Entity> mine) {
		var eco = g.Eco[team];
		var threatened = BaseThreat() != null;
		// Builder target grows by one per 120 s and per 12 ore income, capped by the level: at 240
		// s with 30 income that is 1 + 2 + 2 = 5.
		var wantBuilders = Math.Min(lv.MaxBuilders, 1 + (g.Time / 120).FloorToInt() + (eco.OreIn / 12).FloorToInt());
		var mix = DesiredMix();
		var counts = new Dictionary<Role, int>();
		var army = 0;
		foreach (var r in CombatRoles) {
			counts[r] = Count(mine, r, true);
			army += counts[r];
		}
		var groundFactory = mine.Exists(e => e.Def.Factory && e.Def.Role != Role.Airfield && e.Complete);

		foreach (var f in mine) {
			if (!f.Def.Factory || !f.Complete)
				continue;
			if (f.Rally == null)
				f.Rally = rally;
			// A factory keeps at most two items between its queue and what it is producing.
			if (f.Queue.Count + (f.Producing != null ? 1 : 0) >= 2)
				continue;

			// Builders come from ground factories when there are any.
			if (!threatened && Count(mine, Role.Builder, true) < wantBuilders && (f.Def.Role != Role.Airfield || !groundFactory)) {
				var builder = Option(f, Role.Builder);
				if (builder != null) {
					f.Queue.Add(builder);
					continue;
				}
			}

			if (army >= lv.ArmyCap)
				continue;
			// The total counts the unit about to be chosen. With a tank share of 0.45 and 3 tanks
			// in an army of 9, the tank score is 0.45 - 3/10 = 0.15.
			var total = army + 1;
			string pick = null;
			var bestScore = -Fix.MaxValue;
			foreach (var id in f.Def.BuildOptions) {
				var role = Defs.Get(id).Role;
				if (!mix.TryGetValue(role, out var share) || share <= 0)
					continue;
				// The random jitter of up to 0.3 applies only to levels that do not adapt, so
				// adaptive levels pick the largest shortfall exactly.
				var score = share - Fix.Ratio(counts[role], total) + (lv.Adapt ? Fix.Zero : g.Rng.Next() * Fix.F(0.3));
				if (score > bestScore) {
					bestScore = score;
					pick = id;
				}
			}
			if (pick != null) {
				f.Queue.Add(pick);
				// Counts are raised at once so the next factory in this think sees the unit
				// already chosen.
				counts[Defs.Get(pick).Role]++;
				army++;
			}
		}
	}

	static string Option(Entity factory, Role role) {
		foreach (var id in factory.Def.BuildOptions)
			if (Defs.Get(id).Role == role)
				return id;
		return null;
	}

	/// <summary>The ore value of the enemy aircraft in memory.</summary>
	Fix EnemyAirSeen() {
		Fix ore = 0;
		foreach (var kv in memory)
			if (kv.Value.Def.Air && kv.Value.Def.IsUnit)
				ore += kv.Value.Def.Ore;
		return ore;
	}

	/// <summary>The share of the army each combat role should have, adapted to what the enemy fields.</summary>
	Dictionary<Role, Fix> DesiredMix() {
		var mix = new Dictionary<Role, Fix> {
			[Role.Raider] = Fix.F(0.22), [Role.Tank] = Fix.F(0.45), [Role.Artillery] = Fix.F(0.2),
			[Role.Bomber] = Fix.F(0.13), [Role.AntiAir] = 0, [Role.Fighter] = 0,
		};
		if (!lv.Adapt) {
			mix[Role.AntiAir] = Fix.F(0.08);
			return mix;
		}

		Fix raiders = 0, tanks = 0, artillery = 0, defences = 0;
		foreach (var kv in memory) {
			var def = kv.Value.Def;
			if (def.Role == Role.Raider)
				raiders += def.Ore;
			else if (def.Role == Role.Tank)
				tanks += def.Ore;
			else if (def.Role == Role.Artillery)
				artillery += def.Ore;
			else if (def.Role == Role.Defense)
				defences += def.Ore;
		}
		var ground = raiders + tanks + artillery;
		if (ground > 0) {
			if (raiders / ground > Fix.F(0.4)) {
				mix[Role.Raider] = Fix.F(0.1);
				mix[Role.Tank] = Fix.F(0.6);
			} else if (tanks / ground > Fix.F(0.55)) {
				mix[Role.Tank] = Fix.F(0.4);
				mix[Role.Artillery] = Fix.F(0.35);
			}
			if (artillery / ground > Fix.F(0.35))
				mix[Role.Raider] += Fix.F(0.15);
		}
		if (defences > 600) {
			mix[Role.Artillery] += Fix.F(0.1);
			mix[Role.Bomber] += Fix.F(0.07);
		}
		var air = EnemyAirSeen();
		if (air > 0) {
			// Anti-air weight saturates at 800 ore of aircraft: with 400 seen the weight is 0.5,
			// anti-air 0.2 and fighters 0.15.
			var weight = Fix.Min(Fix.One, air / 800);
			mix[Role.AntiAir] = Fix.F(0.1) + weight * Fix.F(0.2);
			mix[Role.Fighter] = Fix.F(0.05) + weight * Fix.F(0.2);
		}
		// Early in the game the mix shifts 0.1 from tanks to raiders; shares need not sum to one,
		// only their gaps to actual counts matter.
		if (g.Time < 240) {
			mix[Role.Raider] += Fix.F(0.1);
			mix[Role.Tank] -= Fix.F(0.1);
		}
		return mix;
	}

	// ---------------- military ----------------

	/// <summary>The centre of armed enemy units seen lately near home or near one of our buildings.</summary>
	FVec2? BaseThreat() {
		Fix sx = 0, sz = 0;
		var n = 0;
		foreach (var kv in memory) {
			var m = kv.Value;
			// Only armed units seen within the last 5 seconds count as a threat.
			if (!m.Def.IsUnit || m.Def.Weapon == null || g.Time - m.T > 5)
				continue;
			var nearHome = Fix.Hypot(m.X - home.X, m.Z - home.Z) < 50;
			var nearBuilding = false;
			if (!nearHome)
				foreach (var e in g.Entities)
					if (e.Team == team && !e.IsUnit && e.DistTo(m.X, m.Z) < 25) {
						nearBuilding = true;
						break;
					}
			if (nearHome || nearBuilding) {
				sx += m.X;
				sz += m.Z;
				n++;
			}
		}
		if (n <= 0)
			return null;
		return new FVec2(sx / n, sz / n);
	}

	void Military(List<Entity> mine) {
		var army = mine.FindAll(e => e.IsUnit && e.Def.Weapon != null && !e.Def.Commander && e.Complete);

		// Units that regenerate pull back when badly hurt and return once healed.
		if (lv.Micro) {
			foreach (var u in army) {
				if (u.Def.Regen <= 0)
					continue;
				// Units retreat below 35% health and rejoin above 85%, so they do not flip back
				// and forth.
				if (!retreating.Contains(u) && u.Hp < u.MaxHp * Fix.F(0.35)) {
					retreating.Add(u);
					raiders.Remove(u);
					Send(u, OrderType.Move, rally.X, rally.Z);
				} else if (retreating.Contains(u) && u.Hp > u.MaxHp * Fix.F(0.85))
					retreating.Remove(u);
			}
			// Retreating units are left out of every order below this think.
			army.RemoveAll(u => retreating.Contains(u));
		}

		var threat = BaseThreat();
		if (threat != null) {
			posture = Posture.Defend;
			Send(army, OrderType.AttackMove, threat.Value.X, threat.Value.Z);
			var c = g.Commanders[team];
			if (!c.Dead && c.Orders.Count == 0 && threat.Value.DistTo(home) < 35)
				Send(c, OrderType.AttackMove, threat.Value.X, threat.Value.Z);
			return;
		}
		// Once the threat is gone the army regroups, starting a fresh gathering timer.
		if (posture == Posture.Defend)
			BeginGather();

		if (lv.Raids)
			army = RunRaiders(army);

		var ours = StrengthOf(army);
		Fix theirs = 0;
		foreach (var kv in memory)
			if (kv.Value.Def.IsUnit)
				theirs += Strength(kv.Value.Def, HpFrac(kv.Value.Entity));
		// The army must reach a floor before attacking that rises with time: at 300 s it is 500 +
		// 360 = 860, capped at 1600.
		var minimum = Fix.Min(1600, 500 + g.Time * Fix.F(1.2));

		if (posture == Posture.Gather) {
			Send(army, OrderType.Move, rally.X, rally.Z);
			var stronger = ours > theirs * lv.AttackRatio;
			// Gathering ends without a strength edge after 180 s of waiting, 240 s since the last
			// attack, or at the army cap.
			var waited = g.Time - gatheringSince > 180 || g.Time - lastAttackAt > 240 || army.Count >= lv.ArmyCap;
			if (g.Time >= lv.FirstAttack && ours >= minimum && (stronger || waited)) {
				posture = Posture.Attack;
				lastAttackAt = g.Time;
				attackTarget = PickTarget(army);
				targetPickedAt = g.Time;
			}
			return;
		}

		if (army.Count == 0) {
			BeginGather();
			return;
		}

		var centre = Centroid(army);
		var enemyNear = EnemyStrengthNear(centre.X, centre.Z, 40);
		var ourNear = StrengthOf(army.FindAll(u => u.DistTo(centre.X, centre.Z) < 35));
		var overwhelming = ours > 2600;
		// The army falls back when locals outweigh it 1.5 to 1 and exceed 300, unless its total
		// passes 2600.
		if (lv.Micro && !overwhelming && enemyNear > ourNear * Fix.F(1.5) && enemyNear > 300) {
			BeginGather();
			Send(army, OrderType.Move, rally.X, rally.Z);
			return;
		}

		var current = attackTarget;
		// && binds tighter than ||: the target is renewed when missing, when reached and empty
		// within 20, or every 20 seconds.
		if (current == null || centre.DistTo(current.Value) < 12 && EnemyStrengthNear(current.Value.X, current.Value.Z, 20) == Fix.Zero || g.Time - targetPickedAt > 20) {
			attackTarget = PickTarget(army);
			targetPickedAt = g.Time;
		}
		var target = attackTarget.Value;

		// Artillery keeps behind the front line.
		if (lv.Micro) {
			var front = army.FindAll(u => u.Def.Role != Role.Artillery);
			var artillery = army.FindAll(u => u.Def.Role == Role.Artillery);
			Send(front.Count > 0 ? front : army, OrderType.AttackMove, target.X, target.Z);
			if (front.Count > 0 && artillery.Count > 0) {
				var fc = Centroid(front);
				var dx = target.X - fc.X;
				var dz = target.Z - fc.Z;
				// The length is kept at least 1 so the division stays bounded when the front
				// stands on the target.
				var len = Fix.Max(Fix.One, Fix.Hypot(dx, dz));
				// Artillery aims 10 behind the front's centroid, on the line away from the target.
				Send(artillery, OrderType.AttackMove, fc.X - dx / len * 10, fc.Z - dz / len * 10);
			}
		} else
			Send(army, OrderType.AttackMove, target.X, target.Z);
	}

	void BeginGather() {
		// The timer restarts only on entering Gather, not on every call while gathering.
		if (posture != Posture.Gather)
			gatheringSince = g.Time;
		posture = Posture.Gather;
	}

	/// <summary>
	/// Keeps a raiding squad and a scout apart from the army and runs them; returns the rest
	/// of the army.
	/// </summary>
	List<Entity> RunRaiders(List<Entity> army) {
		var fast = army.FindAll(u => u.Def.Role == Role.Raider);
		foreach (var u in fast)
			if (raiders.Count < 4 && !raiders.Contains(u) && u != scout)
				raiders.Add(u);

		if (scout == null && g.Time - lastScout > MemoryUnits) {
			// A raider outside the squad is preferred as scout; otherwise the first squad member
			// is taken.
			var s = fast.Find(r => !raiders.Contains(r)) ?? (raiders.Count > 0 ? raiders[0] : null);
			if (s != null) {
				scout = s;
				raiders.Remove(s);
				lastScout = g.Time;
				// Earlier orders are cleared so the scout route below runs from its start.
				s.Orders.Clear();
				// A few deposits on the enemy's side, then close to its base, then back.
				var theirs = new List<FVec2>();
				foreach (var p in g.Terrain.Deposits)
					if (p.DistTo(enemyHome) < p.DistTo(home))
						theirs.Add(p);
				for (var i = 0; i < 3 && theirs.Count > 0; i++) {
					var k = g.Rng.Int(theirs.Count);
					s.Orders.Add(Order.Move(theirs[k].X, theirs[k].Z));
					theirs.RemoveAt(k);
				}
				var near = Fix.F(0.85);
				// The scout heads to 85% of the enemy base's coordinates, short of the base
				// itself.
				s.Orders.Add(Order.Move(enemyHome.X * near, enemyHome.Z * near));
				s.Orders.Add(Order.Move(rally.X, rally.Z));
			}
		}
		// The scout is released when its route is done, and can be replaced after MemoryUnits
		// seconds.
		if (scout != null && scout.Orders.Count == 0)
			scout = null;

		var squad = raiders.FindAll(u => !u.Dead && !retreating.Contains(u));
		if (squad.Count >= 3) {
			// The enemy extractor with the weakest guard the squad can beat.
			if (raidTarget == null || raidTarget.Dead || !memory.ContainsKey(raidTarget.Id)) {
				raidTarget = null;
				// A target's guard must be under 60% of the squad's strength, and the weakest
				// guard found wins.
				var weakest = StrengthOf(squad) * Fix.F(0.6);
				foreach (var kv in memory) {
					var m = kv.Value;
					if (m.Def.Role != Role.Extractor)
						continue;
					var guard = EnemyStrengthNear(m.X, m.Z, 28);
					if (guard < weakest) {
						weakest = guard;
						raidTarget = m.Entity;
					}
				}
			}
			if (raidTarget != null) {
				// The target is in memory here: either the check above passed or it was just
				// picked from memory.
				var m = memory[raidTarget.Id];
				Send(squad, OrderType.AttackMove, m.X, m.Z);
			} else
				Send(squad, OrderType.Move, rally.X, rally.Z);
		} else
			Send(squad, OrderType.Move, rally.X, rally.Z);

		// Raiders and the scout are handed back out of the army so the main force does not order
		// them too.
		return army.FindAll(u => !raiders.Contains(u) && u != scout);
	}

	static FVec2 Centroid(List<Entity> units) {
		Fix x = 0, z = 0;
		foreach (var u in units) {
			x += u.Pos.X;
			z += u.Pos.Z;
		}
		var n = Math.Max(1, units.Count);
		return new FVec2(x / n, z / n);
	}

	/// <summary>The most valuable remembered target the army can take, weighed against its guard and distance.</summary>
	FVec2 PickTarget(List<Entity> army) {
		var centre = Centroid(army);
		var strength = StrengthOf(army);
		FVec2? best = null;
		var bestScore = -Fix.MaxValue;
		foreach (var kv in memory) {
			var m = kv.Value;
			var guard = EnemyStrengthNear(m.X, m.Z, 25);
			// Targets guarded by more than 90% of the army's strength are skipped.
			if (guard > strength * Fix.F(0.9))
				continue;
			var value = m.Def.Commander ? 1500
				: m.Def.OreIncome > 0 || m.Def.ChargeIncome > 0 ? 400 + m.Def.Ore
				: m.Def.Factory ? 900 : m.Def.Ore;
			var dist = Fix.Hypot(m.X - centre.X, m.Z - centre.Z);
			// Each unit of distance costs 4, and units cost 200 over buildings: a factory 50 away
			// with 300 guard scores 900 - 240 - 200 = 460.
			var score = value - guard * Fix.F(0.8) - dist * 4 - (m.Def.IsUnit ? 200 : 0);
			if (score > bestScore) {
				bestScore = score;
				best = new FVec2(m.X, m.Z);
			}
		}
		// With nothing in memory the army heads to the nearest undefeated enemy base.
		return best ?? enemyHome;
	}
}
