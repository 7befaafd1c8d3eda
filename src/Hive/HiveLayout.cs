using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace VoidBreach.Hive;

// Decides, up front, what the whole hive looks like: which kit pieces go where, on
// which deck, as a grid.
//
// A "cell" below is a VoidKit grid square. Horizontal steps are 8 world units, and
// each deck is its own plane, so coordinates are (x, deck, z).
internal class HiveLayout
{
	/// <summary>
	/// One kind of piece that can be grown from an opening; a ladder kind is two pieces stacked one
	/// deck apart and placed together.
	/// </summary>
	private class Kind
	{
		public string Name;
		public (KitCatalog.PieceDef Def, int Deck)[] Parts; // each piece with its deck offset; a ladder has two
		public float Weight;
		public bool Ladder;
		public bool Core;
		public bool DeadEnd;
		public bool DoorHall; // a hall piece with a doorway socket
	}

	private static readonly string[] Horizontal = { "+x", "-x", "+z", "-z" };

	public const string EntranceName = "Hall_Door_End";

	// a piece taller than this reaches into the deck above it
	private const float TallLimit = 8.05f;

	// how far a piece's mesh may reach past its own cell before the next cell counts as taken
	private const float BulgeLimit = 0.5f;

	// cells a piece's mesh reaches into without a socket there: side 0 is beside the
	// piece, side 1 is the deck above a tall piece
	public static List<(Vector2Int Cell, int Dir)> Bulges(KitCatalog.PieceDef piece)
	{
		var bulges = new List<(Vector2Int, int)>();
		var cells = new HashSet<Vector2Int>(piece.cells.Select(c => new Vector2Int(c[0], c[1])));
		var sockets = new HashSet<(Vector2Int, string)>(
			piece.sockets.Select(s => (new Vector2Int(s.cell[0], s.cell[1]), s.dir)));

		const float pitch = KitCatalog.Grid;
		const float near = pitch / 2f;
		foreach (var cell in cells)
		{
			foreach (var dir in Horizontal)
			{
				if (cells.Contains(cell + Placement.Step(dir)))
					continue;
				if (sockets.Contains((cell, dir)))
					continue;
				// How far the mesh reaches past the cell's half-pitch face on that side; a cell at
				// x = 1 has its +x face at 12, so boundsMax.x of 13 gives an edge of 1, which is
				// past BulgeLimit.
				var edge = dir == "+x" ? piece.boundsMax[0] - (cell.x * pitch + near)
					: dir == "-x" ? cell.x * pitch - near - piece.boundsMin[0]
					: dir == "+z" ? piece.boundsMax[2] - (cell.y * pitch + near)
					: cell.y * pitch - near - piece.boundsMin[2];
				if (edge > BulgeLimit)
					bulges.Add((cell + Placement.Step(dir), 0));
			}

			if (piece.boundsMax[1] > TallLimit)
				bulges.Add((cell, 1));
		}

		return bulges;
	}

	public int Seed { get; private set; }
	public bool HasCore => CoreDeck >= 0;
	public readonly int Decks;

	readonly int target, radius;
	readonly System.Random random;
	readonly HashSet<Vector3Int> reserved = new();

	public readonly List<Placement> Placements = new();
	public int[] CellsOnDeck;
	public int CoreDeck = -1;
	public int CorePlacement = -1;
	public readonly List<int> RelayPlacements = new(); // placements that hold a relay
	public readonly List<int> ZeroGPlacements = new(); // the zero-g section
	public int ZeroGRelay = -1;                        // which relay it attaches to
	public int Ladders;
	public int Rooms;
	public int Uncapped;                              // openings no cap piece fit, in the end

	// placement index of every built cell, keyed by cell and deck
	readonly Dictionary<Vector3Int, int> owner = new();
	readonly HashSet<(Vector3Int, string)> sockets = new();
	readonly HashSet<(Vector3Int, string)> doorSockets = new();
	readonly HashSet<(Vector3Int, string)> roomDoorSockets = new();
	readonly List<(Vector3Int, string)> frontier = new();
	readonly List<(Vector3Int, string)> stuck = new();
	readonly List<Kind> kinds = new();

	HiveLayout(int seed, int decks, int cellsPerDeck, int radius)
	{
		Decks = Mathf.Max(1, decks);
		target = Mathf.Max(4, cellsPerDeck);
		this.radius = Mathf.Max(2, radius);
		random = new System.Random(seed);
		CellsOnDeck = new int[Decks];
	}

	public static HiveLayout Generate(int seed) =>
		Generate(seed, Plugin.Decks.Value, Plugin.CellsPerDeck.Value, Plugin.HiveRadius.Value,
			Plugin.Relays.Value, Plugin.ZeroGSize.Value);

	// Tries up to 40 derived seeds and keeps the first complete layout, or else the
	// best-scoring one.
	public static HiveLayout Generate(int seed, int decks, int cellsPerDeck, int radius, int relays = 2, int zeroGSize = 6)
	{
		HiveLayout best = null;
		for (int attempt = 0; attempt < 40; attempt++)
		{
			// Each attempt gets its own seed, so a run is repeatable from the seed alone; for seed
			// 3 the second attempt uses 3 * 7919 + 104729.
			var layout = new HiveLayout(seed * 7919 + attempt * 104729, decks, cellsPerDeck, radius)
				{ Seed = seed, Attempts = attempt + 1 };
			layout.Run();
			if (layout.Complete)
			{
				best = layout;
				break;
			}

			if (best == null || layout.Score > best.Score)
				best = layout;
		}

		// The loop always runs at least once, so best is never null here.
		if (best.Uncapped > 0)
			Plugin.Log.LogWarning($"Void Breach: hive seed {seed}: {best.Uncapped} opening(s) couldn't be capped");
		best.PickRelays(relays);
		best.PickZeroG(zeroGSize);
		return best;
	}

	public int Attempts { get; private set; }

	/// <summary>
	/// Complete needs the core on the top deck, every deck built on, and no opening left uncapped.
	/// </summary>
	public bool Complete =>
		CoreDeck == Decks - 1
		&& CellsOnDeck.All(c => c > 0)
		&& Uncapped == 0;

	/// <summary>
	/// Having every deck built on outweighs the core and uncapped openings, then the piece count
	/// breaks ties; with three decks built, the core on top and one uncapped opening, the score is
	/// 3000 + 500 - 300 + the piece count.
	/// </summary>
	int Score => CellsOnDeck.Count(c => c > 0) * 1000
	             + (CoreDeck == Decks - 1 ? 500 : 0)
	             - Uncapped * 300
	             + Placements.Count;

	// One deck as text: one row per z, the far edge first, one character per cell.
	public string Map(int deck)
	{
		var rows = new List<string>(radius * 2 + 1);
		for (int z = radius * 2; z >= 0; z--)
		{
			var row = new StringBuilder();
			for (int x = -radius; x <= radius; x++)
				row.Append(owner.TryGetValue(new Vector3Int(x, deck, z), out var i)
					? Symbol(Placements[i].Piece.name)
					: '.');
			rows.Add(row.ToString());
		}

		return string.Join("\n", rows);
	}

	static char Symbol(string name) =>
		name.StartsWith("Room_Big_Round") && !name.Contains("Two") ? 'C'
		: name.StartsWith("Room_") ? 'R'
		: name.Contains("Ladder") ? 'L'
		: name.Contains("Junction") || name.Contains("Door") ? '+'
		: name.Contains("End") ? 'e' : '#';

	public string Summary() =>
		$"seed {Seed}: {Placements.Count} pieces, cells per deck {string.Join("/", CellsOnDeck)}, " +
		$"{Rooms} rooms, {Ladders} ladder shafts, " +
		$"relays on decks {string.Join("/", RelayPlacements.Select(i => Placements[i].Deck))}, " +
		$"{(ZeroGPlacements.Count > 0 ? $"{ZeroGPlacements.Count} zero-g pieces on deck {Placements[ZeroGPlacements[0]].Deck}" : "no zero-g section")}, " +
		$"core {(!HasCore ? "MISSING" : CoreDeck == Decks - 1 ? "on the top deck" : $"on deck {CoreDeck}")}"
		+ (Attempts > 1 ? $" ({Attempts} tries)" : "");

	// how many horizontal sockets it has - a one-exit piece is a dead end on its own
	void AddKind(string name, float weight, bool core = false)
	{
		var def = KitCatalog.Get(name);
		if (def == null)
			return;
		// Only horizontal sockets count as exits; a ladder's vertical sockets don't make a piece a
		// corridor.
		int exits = def.sockets.Count(s => Array.IndexOf(Horizontal, s.dir) >= 0);
		kinds.Add(new Kind { Name = name, Parts = new[] { (def, 0) }, Weight = weight, Core = core,
			DeadEnd = exits <= 1,
			DoorHall = name.StartsWith("Hall_") && def.sockets.Any(s => s.doorway != null) });
	}

	void AddLadder(string lower, string upper, float weight)
	{
		var a = KitCatalog.Get(lower);
		var b = KitCatalog.Get(upper);
		if (a == null || b == null)
			return;
		kinds.Add(new Kind { Name = $"{lower}+{upper}",
			Parts = new[] { (a, 0), (b, 1) }, Weight = weight, Ladder = true });
	}

	void MakeKinds()
	{
		AddKind("Hall_NoLight", 5); AddKind("Hall_Light", 5);
		AddKind("Hall_NoLight_Window", 1.5f); AddKind("Hall_Light_Window", 1.5f);
		AddKind("Hall_Light_90Turn", 2.5f); AddKind("Hall_NoLight__90Turn", 2.5f);
		AddKind("Hall_Junction_T", 2.5f); AddKind("Hall_Junction_X", 1.2f);
		AddKind(EntranceName, 1f);
		AddKind("Hall_Door_SmallOne", .8f); AddKind("Hall_Door_SmallTwo", .6f);
		AddKind("Hall_Door_Window", .6f);
		AddKind("Room_Small", 1.6f);
		AddKind("Room_Long_L", 1.1f); AddKind("Room_Long_R", 1.1f);
		AddKind("Room_Medium_L", .8f); AddKind("Room_Medium_R", .8f);

		AddKind("Room_Big_Square", .5f);

		AddKind("Room_Big_Round_TwoDoor", .5f);
		// The core has weight 0 here, so only WeightOf gives it a chance, and only on the top
		// deck.
		AddKind("Room_Big_Round", 0, true);
		AddLadder("Hall_Ladder_UP", "Hall_Ladder_Down", .9f);
		AddLadder("Hall_Ladder_Up_End", "MiddleLadder.002", .25f);
	}

	static Vector3Int Cell(Vector2Int xz, int deck) => new(xz.x, deck, xz.y);

	// the next cell along, staying on the deck
	static Vector3Int Next(Vector3Int cell, string dir)
	{
		var d = Placement.Step(dir);
		return new Vector3Int(cell.x + d.x, cell.y, cell.z + d.y);
	}

	bool InBounds(Vector3Int c) =>
		c.y >= 0 && c.y < Decks && c.x >= -radius && c.x <= radius && c.z >= 0 && c.z <= radius * 2;

	// a piece's full claim: the cells it stands on, the cells its mesh reaches into,
	// and the openings it brings
	struct Foot
	{
		public List<Vector3Int> Cells;
		public List<(Vector3Int, string)> Sockets;
		public HashSet<(Vector3Int, string)> Doors;
		public bool Room;
		public List<Vector3Int> Reserved;
	}

	static Foot Footprint(Kind kind, Vector3Int anchor, int turns)
	{
		var f = new Foot { Cells = new(), Sockets = new(), Doors = new(), Reserved = new(),
			Room = kind.Parts[0].Def.name.StartsWith("Room_") };
		foreach (var (def, deck) in kind.Parts)
		{
			foreach (var (b, side) in Bulges(def))
			{
				// a bulge is reserved beside the piece, or on the deck above it
				var at = new Vector2Int(anchor.x, anchor.z) + Placement.Turn(b, turns);
				f.Reserved.Add(Cell(at, anchor.y + deck + side));
			}

			foreach (var c in def.cells)
			{
				var xz = new Vector2Int(anchor.x, anchor.z) + Placement.Turn(new Vector2Int(c[0], c[1]), turns);
				f.Cells.Add(Cell(xz, anchor.y + deck));
			}

			foreach (var s in def.sockets)
			{
				if (Array.IndexOf(Horizontal, s.dir) < 0)
					continue;
				var xz = new Vector2Int(anchor.x, anchor.z) + Placement.Turn(new Vector2Int(s.cell[0], s.cell[1]), turns);
				var dir = Placement.TurnDir(s.dir, turns);
				f.Sockets.Add((Cell(xz, anchor.y + deck), dir));
				if (s.doorway != null)
					f.Doors.Add((Cell(xz, anchor.y + deck), dir));
			}
		}

		return f;
	}

	// a footprint is refused if it overlaps anything built or reserved, if its reserved
	// cells are built or faced by an opening, if its faces disagree with the neighbours',
	// or if an opening of its own faces out of bounds or into a reserved cell
	bool Fits(Foot foot)
	{
		var cells = new HashSet<Vector3Int>(foot.Cells);
		var socks = new HashSet<(Vector3Int, string)>(foot.Sockets);

		foreach (var c in foot.Cells)
			if (!InBounds(c) || owner.ContainsKey(c) || reserved.Contains(c))
				return false;

		// A reserved cell must stay empty for good, so no opening may face into it, or a later
		// piece would have to be built there.
		foreach (var c in foot.Reserved)
		{
			if (owner.ContainsKey(c) || cells.Contains(c))
				return false;
			foreach (var dir in Horizontal)
				if (sockets.Contains((Next(c, dir), Placement.Opposite(dir))))
					return false;
		}

		foreach (var c in foot.Cells)
			foreach (var dir in Horizontal)
			{
				var next = Next(c, dir);
				if (cells.Contains(next))
					continue;
				bool door = socks.Contains((c, dir));
				if (owner.ContainsKey(next))
				{
					// back to back, the two faces have to agree: an opening meets an
					// opening and a wall meets a wall
					var back = Placement.Opposite(dir);
					// Without this check an opening could meet a blank wall, or a wall could cover
					// a neighbour's opening.
					if (door != sockets.Contains((next, back)))
						return false;
					// a doorway has to meet a doorway, a plain opening a plain opening
					if (door && foot.Doors.Contains((c, dir)) != doorSockets.Contains((next, back)))
						return false;
					// a doorway on anything but a room may only meet a room's doorway
					if (door && foot.Doors.Contains((c, dir)) && !foot.Room
						&& !roomDoorSockets.Contains((next, back)))
						return false;
				}
				else if (door && (!InBounds(next) || reserved.Contains(next)))
					return false;
			}

		return true;
	}

	void Place(Kind kind, Vector3Int anchor, int turns)
	{
		var foot = Footprint(kind, anchor, turns);
		int index = Placements.Count;
		foreach (var (def, deck) in kind.Parts)
			Placements.Add(new Placement(def.name, anchor.x, anchor.z, turns, anchor.y + deck));

		foreach (var c in foot.Cells)
		{
			owner[c] = index;
			CellsOnDeck[c.y]++;
		}

		foreach (var s in foot.Sockets)
			sockets.Add(s);
		doorSockets.UnionWith(foot.Doors);
		if (foot.Room)
			roomDoorSockets.UnionWith(foot.Doors);
		foreach (var c in foot.Reserved)
			reserved.Add(c);

		// Openings that now face a built cell are closed by this piece, so they leave the frontier
		// before its own still-open sockets join it.
		frontier.RemoveAll(s => owner.ContainsKey(Next(s.Item1, s.Item2)));
		foreach (var s in foot.Sockets)
			if (!owner.ContainsKey(Next(s.Item1, s.Item2)))
				frontier.Add(s);

		if (kind.Ladder)
			Ladders++;
		if (kind.Core)
		{
			CoreDeck = anchor.y;
			CorePlacement = index;
		}

		if (kind.Parts[0].Def.name.StartsWith("Room_"))
			Rooms++;
	}

	// the entrance's outward opening, which nothing is grown from
	public static readonly (Vector3Int Cell, string Dir) Exterior = (new Vector3Int(0, 0, 0), "-z");

	void Run()
	{
		MakeKinds();
		var entrance = kinds.FirstOrDefault(k => k.Name == EntranceName);
		if (entrance == null)
			return;

		Place(entrance, new Vector3Int(0, 0, 0), 0);
		// The entrance's outward side must stay open to the outside, so it is dropped before any
		// growth.
		frontier.RemoveAll(s => s.Item1 == Exterior.Item1 && s.Item2 == Exterior.Item2);

		for (int attempt = 0; attempt < 4000 && frontier.Count > 0; attempt++)
		{
			// most steps go onto one of the newest openings, which keeps wings growing
			// as lines; about one in three goes to any opening at all
			int pick = random.NextDouble() < 0.65
				? Math.Max(0, frontier.Count - 1 - random.Next(Math.Min(4, frontier.Count)))
				: random.Next(frontier.Count);
			var open = frontier[pick];
			frontier.RemoveAt(pick);
			// an opening nothing fits is kept for the core and the caps later
			if (!Grow(open))
				stuck.Add(open);

			// once the top deck has a couple of cells, the core is tried there
			if (!HasCore && Decks > 1 && CellsOnDeck[Decks - 1] >= 2)
				PlaceCoreAnywhere(true);
		}

		if (!HasCore)
			PlaceCoreAnywhere();
		Cap();
	}

	bool Grow((Vector3Int Cell, string Dir) open)
	{
		int deck = open.Cell.y;
		// A deck that is full still grows, but only while the deck above has no cells, so a ladder
		// can reach it.
		bool full = CellsOnDeck[deck] >= target;
		bool upperEmpty = deck + 1 < Decks && CellsOnDeck[deck + 1] == 0;
		if (full && !upperEmpty)
			return false;

		var options = new List<(Kind Kind, Vector3Int Anchor, int Turns, float Weight)>();
		var attach = Next(open.Cell, open.Dir);
		string need = Placement.Opposite(open.Dir);

		foreach (var kind in kinds)
		{
			float weight = WeightOf(kind, deck, full, upperEmpty);
			if (weight <= 0)
				continue;

			for (int turns = 0; turns < 4; turns++)
				foreach (var (def, partDeck) in kind.Parts)
					foreach (var s in def.sockets)
					{
						if (Placement.TurnDir(s.dir, turns) != need
							|| Array.IndexOf(Horizontal, s.dir) < 0)
							continue;

						var rel = Placement.Turn(new Vector2Int(s.cell[0], s.cell[1]), turns);
						// The anchor is set back by the socket's turned offset, so the socket
						// lands on the cell in front of the opening; for a part one deck up, the
						// anchor moves down a deck.
						var anchor = new Vector3Int(attach.x - rel.x, attach.y - partDeck, attach.z - rel.y);
						if (Fits(Footprint(kind, anchor, turns)))
							options.Add((kind, anchor, turns, weight));
					}
		}

		if (options.Count == 0)
			return false;

		float total = options.Sum(o => o.Weight);
		double roll = random.NextDouble() * total;
		foreach (var o in options)
		{
			roll -= o.Weight;
			// The roll can come out just above zero after every subtraction through float
			// rounding, so the last option is taken after the loop.
			if (roll <= 0)
			{
				Place(o.Kind, o.Anchor, o.Turns);
				return true;
			}
		}

		var last = options[options.Count - 1];
		Place(last.Kind, last.Anchor, last.Turns);
		return true;
	}

	float WeightOf(Kind kind, int deck, bool full, bool upperEmpty)
	{
		if (kind.Core)
			return deck == Decks - 1 && !HasCore && CellsOnDeck[deck] >= target * .15f
				? 12 : 0;

		if (kind.Ladder)
		{
			// A ladder gets ten times its weight once this deck is 40% full and the deck above is
			// still empty; with a target of 20, that is from 8 cells.
			if (upperEmpty && CellsOnDeck[deck] >= target * .4f)
				return kind.Weight * 10;
			return full ? 0 : kind.Weight * (upperEmpty ? 1 : .25f);
		}

		// with fewer than two openings left, a dead end would close the hive off while
		// some deck still wants cells
		if (kind.DeadEnd && frontier.Count < 2
			&& CellsOnDeck.Any(c => c < target))
			return 0;

		if (full)
			return 0;

		// while the top deck still lacks the core, doorway halls are favoured there
		if (kind.DoorHall && deck == Decks - 1 && !HasCore)
			return kind.Weight * 4f;
		return kind.Weight;
	}

	// Puts the core onto any open or stuck opening, the highest deck first.
	void PlaceCoreAnywhere(bool topOnly = false)
	{
		var core = kinds.FirstOrDefault(k => k.Core);
		if (core == null)
			return;

		// Stuck openings are tried as well, since a piece placed after them may have changed what
		// fits.
		var openings = frontier.Concat(stuck)
			.Where(s => !owner.ContainsKey(Next(s.Item1, s.Item2))
				&& (!topOnly || s.Item1.y == Decks - 1))
			.OrderByDescending(s => s.Item1.y)
			.ToList();

		foreach (var open in openings)
			if (TryCoreAt(core, open))
			{
				stuck.Remove(open);
				frontier.Remove(open);
				return;
			}

		// Nothing fits flush, so a doorway hall goes in front of an opening, meeting it
		// with a plain socket, and the core goes behind one of its doorways.
		var adapters = kinds.Where(k => k.DoorHall && (!topOnly || k.Name != EntranceName))
			.OrderBy(k => k.Name == EntranceName ? 0 : 1).ToList();

		foreach (var open in openings)
		{
			var frame = Next(open.Item1, open.Item2);
			foreach (var kind in adapters)
				for (int turns = 0; turns < 4; turns++)
				{
					var foot = Footprint(kind, frame, turns);
					// The adapter has to meet the opening with a plain socket; a doorway there
					// would fail Fits anyway against a plain opening.
					if (!foot.Sockets.Contains((frame, Placement.Opposite(open.Item2)))
						|| foot.Doors.Contains((frame, Placement.Opposite(open.Item2)))
						|| !Fits(foot))
						continue;

					// only an adapter with a core fitting behind one of its doorways is used
					foreach (var (at, dir) in foot.Doors)
						if (CoreFitsAfter(core, (at, dir), foot))
						{
							Place(kind, frame, turns);
							stuck.Remove(open);
							frontier.Remove(open);
							// CoreFitsAfter already found a spot with the adapter's cells taken,
							// so this is expected to succeed.
							if (TryCoreAt(core, (at, dir)))
								frontier.Remove((at, dir));
							return;
						}
				}
		}
	}

	bool TryCoreAt(Kind core, (Vector3Int, string) open)
	{
		foreach (var (kind, anchor, turns) in CoreSpots(core, open))
			if (Fits(Footprint(kind, anchor, turns)))
			{
				Place(kind, anchor, turns);
				return true;
			}

		return false;
	}

	// whether a core footprint can still get in once the adapter has been placed
	bool CoreFitsAfter(Kind core, (Vector3Int, string) frame, Foot adapter)
	{
		// The adapter isn't placed yet, so its cells and reserved cells are treated as taken, and
		// the faces the core puts against it checked, by hand before Fits is asked.
		var taken = new HashSet<Vector3Int>(adapter.Cells.Concat(adapter.Reserved));
		foreach (var (kind, anchor, turns) in CoreSpots(core, frame))
		{
			var foot = Footprint(kind, anchor, turns);
			if (foot.Cells.Any(taken.Contains) || foot.Reserved.Any(adapter.Cells.Contains))
				continue;
			if (foot.Cells.Any(c => Horizontal.Any(d => adapter.Cells.Contains(Next(c, d))
					&& (foot.Sockets.Contains((c, d)) != adapter.Sockets.Contains((Next(c, d), Placement.Opposite(d)))
						|| foot.Doors.Contains((c, d)) != adapter.Doors.Contains((Next(c, d), Placement.Opposite(d)))))))
				continue;
			if (Fits(foot))
				return true;
		}

		return false;
	}

	IEnumerable<(Kind Kind, Vector3Int Anchor, int Turns)> CoreSpots(Kind core, (Vector3Int, string) open)
	{
		var attach = Next(open.Item1, open.Item2);
		string need = Placement.Opposite(open.Item2);

		for (int turns = 0; turns < 4; turns++)
			foreach (var s in core.Parts[0].Def.sockets)
			{
				if (Placement.TurnDir(s.dir, turns) != need)
					continue;
				var rel = Placement.Turn(new Vector2Int(s.cell[0], s.cell[1]), turns);
				yield return (core, new Vector3Int(attach.x - rel.x, attach.y, attach.z - rel.y), turns);
			}
	}

	// Closes every opening still left with a piece whose openings all face built cells,
	// and counts the ones nothing fits.
	void Cap()
	{
		var names = new[] { "Hall_End", "Hall_NoLight", "Hall_NoLight__90Turn",
			"Hall_Junction_T", "Hall_Junction_X", "Room_Small" };
		var caps = new List<Kind>();
		foreach (var name in names)
		{
			var def = KitCatalog.Get(name);
			if (def != null)
				caps.Add(new Kind { Name = name, Parts = new[] { (def, 0) }, Weight = 1 });
		}

		var stray = frontier.Concat(stuck).Where(s => !owner.ContainsKey(Next(s.Item1, s.Item2))).ToList();
		int uncapped = 0;
		foreach (var open in stray)
		{
			// An earlier cap may already have filled this cell.
			var anchor = Next(open.Item1, open.Item2);
			if (owner.ContainsKey(anchor))
				continue;
			bool placed = false;
			foreach (var kind in caps)
			{
				// The same footprint is built twice here: once for Fits and once for
				// OpensOnlyInward.
				for (int t = 0; t < 4 && !placed; t++)
					if (Fits(Footprint(kind, anchor, t)) && OpensOnlyInward(Footprint(kind, anchor, t)))
					{
						Place(kind, anchor, t);
						placed = true;
					}

				if (placed)
					break;
			}

			if (!placed)
				uncapped++;
		}

		Uncapped = uncapped;
	}

	// a cap may only open onto cells that are already built
	bool OpensOnlyInward(Foot foot)
	{
		foreach (var (at, dir) in foot.Sockets)
			if (!owner.ContainsKey(Next(at, dir)))
				return false;
		return true;
	}

	// Picks up to count relay placements, rooms first and hall ends after, spread
	// across decks where it can.
	void PickRelays(int count)
	{
		var rooms = new List<int>(); // room-kind placements
		var halls = new List<int>();
		// Index 0 is always the entrance, so it never holds a relay.
		for (int i = 1; i < Placements.Count; i++)
		{
			var n = Placements[i].Piece?.name;
			if (i == CorePlacement || n == null)
				continue;
			if (n.StartsWith("Room_"))
				rooms.Add(i);
			else if (n == "Hall_End")
				halls.Add(i);
		}

		var usedDecks = new HashSet<int>();
		foreach (var pool in new[] { rooms, halls })
			while (RelayPlacements.Count < count && pool.Count > 0)
			{
				// tries for a deck no relay uses yet first - only falls back to reusing
				// when every deck in the pool already has one
				var fresh = pool.Where(i => !usedDecks.Contains(Placements[i].Deck)).ToList();
				var from = fresh.Count > 0 ? fresh : pool;
				var i = from[random.Next(from.Count)];
				RelayPlacements.Add(i);
				usedDecks.Add(Placements[i].Deck);
				pool.Remove(i);
			}
	}

	// A contiguous run of plain pieces on one deck, grown breadth-first from a start
	// piece, that becomes the zero-g section, tied to a relay on the same deck.
	void PickZeroG(int size)
	{
		if (size <= 0 || RelayPlacements.Count == 0)
			return;

		// cells -> placement index, for finding neighbours of a placement via its sockets
		var owners = new Dictionary<Vector3Int, int>();
		for (int i = 0; i < Placements.Count; i++)
			foreach (var c in Placements[i].Piece.cells)
			{
				var xz = Placements[i].CellOf(c);
				owners[new Vector3Int(xz.x, Placements[i].Deck, xz.y)] = i;
			}

		IEnumerable<int> neighbours(int i)
		{
			var p = Placements[i];
			foreach (var s in p.Piece.sockets)
			{
				var d = Placement.Step(p.DirOf(s.dir));
				if (d == Vector2Int.zero)
					continue;
				var xz = p.CellOf(s.cell) + d;
				if (owners.TryGetValue(new Vector3Int(xz.x, p.Deck, xz.y), out var j))
					yield return j;
			}
		}

		var relayDecks = new HashSet<int>(RelayPlacements.Select(i => Placements[i].Deck));

		bool plain(int i)
		{
			var name = Placements[i].Piece.name;
			return i != 0 && i != CorePlacement && !RelayPlacements.Contains(i)
				&& !name.Contains("Ladder") && name != "Hall_End";
		}

		// prefer a deck a relay is already on, so the section has a relay beside it
		var starts = Enumerable.Range(0, Placements.Count).Where(plain)
			.Where(i => relayDecks.Contains(Placements[i].Deck)).ToList();
		if (starts.Count == 0)
			starts = Enumerable.Range(0, Placements.Count).Where(plain).ToList();
		if (starts.Count == 0)
			return;
		int start = starts[random.Next(starts.Count)];

		var queue = new Queue<int>();
		queue.Enqueue(start);
		var seen = new HashSet<int> { start };
		// The section stops at size pieces even if more remain in the queue, and may come out
		// smaller when the deck runs out of joined plain pieces.
		while (queue.Count > 0 && ZeroGPlacements.Count < size)
		{
			int i = queue.Dequeue();
			ZeroGPlacements.Add(i);
			foreach (var j in neighbours(i))
				if (seen.Add(j) && plain(j) && Placements[j].Deck == Placements[start].Deck)
					queue.Enqueue(j);
		}

		int deck = Placements[start].Deck;
		// This is an index into RelayPlacements, not a placement; it falls back to the first relay
		// when none share the section's deck.
		ZeroGRelay = Math.Max(0, RelayPlacements.FindIndex(i => Placements[i].Deck == deck));
	}
}
