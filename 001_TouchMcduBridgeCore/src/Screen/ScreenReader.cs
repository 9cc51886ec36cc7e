/*
 * Reads a captured display frame cell by cell. Read runs ReadRow for each row in parallel, and
 * ReadRow calls Match at each of 24 grid columns and, where a cell fails, at the half columns
 * beside it. Match samples a window around the cell and either replays a cached answer or calls
 * Classify. Classify drops blank and spill cells, scores every template with Distance at each
 * offset, re-compares near ties with MaskedDistances, and measures ink height and colour. Read
 * then judges colour against the frame's white level and size with Sizes, and totals the lit and
 * matched counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TouchMcdu.Sdk;

namespace TouchMcdu.Bridge.Core.Screen;

/// <summary>
/// Turns a frame into text. Every character cell is matched against every glyph template. A
/// layout pass then decides each character's size. Colour comes from the cell's own lit pixels.
/// </summary>
public sealed class ScreenReader
{
		/// <summary>Largest mean squared distance at which a cell's best match is accepted.</summary>
		public const float Accept = 0.03f;

		/// <summary>Smallest lead over the runner-up glyph at which a match is served as confident.</summary>
		public const float MinMargin = 0.005f;

		/// <summary>
		/// A lead below this between the two best different characters sends Classify to the masked
		/// re-comparison.
		/// </summary>
		private const float RefineBelow = 0.02f;

		/// <summary>
		/// Masked means cover only pixels where the templates differ, so their gap is scaled down
		/// before it stands in as the lead.
		/// </summary>
		private const float MaskedScale = 0.1f;

		/// <summary>
		/// Ink level the cell's inner band must reach to count as lit; IsSpill uses the same level
		/// per pixel.
		/// </summary>
		private const float BlankPeak = 0.19f;

		/// <summary>
		/// Columns at each side of the cell ignored when judging lit ink.
		/// </summary>
		private const int EdgeBand = 3;

		/// <summary>
		/// Horizontal window margin.
		/// </summary>
		private const int MarginX = 2;

		/// <summary>
		/// Vertical window margin.
		/// </summary>
		private const int MarginY = 4;

		/// <summary>
		/// Largest per-pixel change at which a window still counts as the cached one.
		/// </summary>
		private const float Unchanged = 0.02f;

		/// <summary>
		/// Normalised level above which a pixel makes its row count toward the ink height.
		/// </summary>
		private const float LitRow = 0.45f;

		/// <summary>
		/// A lit run of at most this many rows touching a cell edge may be spill from another row.
		/// </summary>
		private const int SpillRows = 4;

		private readonly McduScreenReading _def;

		/// <summary>
		/// Cell size in pixels, which is also each template's size, stored row by row.
		/// </summary>
		private readonly int _cellWidth, _cellHeight;

		// The window around each cell: MarginX pixels either side, MarginY above and below.
		private readonly int _windowWidth, _windowHeight;

		/// <summary>
		/// Parallel to _templates: _chars[i] is template i's character, and several templates may
		/// share one.
		/// </summary>
		private readonly string[] _chars;

		/// <summary>
		/// Templates scaled from bytes to 0..1 so they compare directly with the peak-normalised
		/// window.
		/// </summary>
		private readonly float[][] _templates;

		// One cache per row, keyed by half-column position. A window whose pixels are unchanged
		// replays the answer it gave last time.
		private readonly Cached[][] _cache;

		public ScreenReader(McduScreenReading definition)
		{
				_def = definition;
				_cellWidth = definition.CellWidth;
				_cellHeight = definition.CellHeight;
				// The cell plus both margins on each side, which Distance's offsets 0..4 and 0..8
				// span exactly.
				_windowWidth = _cellWidth + 2 * MarginX;
				_windowHeight = _cellHeight + 2 * MarginY;
				_chars = definition.Glyphs.Select(g => g.Char).ToArray();
				_templates = definition.Glyphs.Select(g => g.Pixels.Select(b => b / 255f).ToArray()).ToArray();
				// 48 slots per row hold half-column keys 0 to 46 for columns 0 through 23.
				_cache = Enumerable.Range(0, definition.Rows).Select(_ => new Cached[2 * McduScreenReading.Columns]).ToArray();
		}

		public McduScreenReading Definition => _def;

		/// <summary>
		/// Reads every character cell of every row of the frame.
		/// </summary>
		/// <exception cref="ArgumentException">The frame is not the size this definition is for.</exception>
		public ScreenText Read(ScreenFrame frame)
		{
				// Cell positions in the definition are absolute pixels, so another frame size
				// would misplace every window.
				if (frame.Width != _def.FrameWidth || frame.Height != _def.FrameHeight)
				{
						throw new ArgumentException($"Frame is {frame.Width}×{frame.Height}, expected {_def.FrameWidth}×{_def.FrameHeight}.", nameof(frame));
				}
				// Every row matches its own cells, and the rows share nothing they write across.
				var rows = new List<(double Col, Cell Cell)>[_def.Rows];
				var lit = new int[_def.Rows];
				var matched = new int[_def.Rows];
				// Each row writes only its own slots here and its own cache row, so the parallel
				// loop needs no locking.
				Parallel.For(0, _def.Rows, r => rows[r] = ReadRow(frame, r, out lit[r], out matched[r]));

				// The frame's own white level: the brightest unsaturated cell, so colours are
				// judged relative to the screen rather than to an assumed 1.0.
				float peak = rows.SelectMany(r => r).Where(g => g.Cell.Saturation < 0.25f).Select(g => g.Cell.Peak).DefaultIfEmpty(1f).Max();

				var cells = new List<ScreenGlyph>();
				for (int r = 0; r < rows.Length; r++)
				{
						// Sizes takes the whole row because a glyph whose height gives no answer
						// borrows from its neighbours.
						bool[] large = Sizes(r, rows[r]);
						for (int i = 0; i < rows[r].Count; i++)
						{
								(double Col, Cell cell) g = rows[r][i];
								// Confident only if the distance is within Accept and the lead,
								// possibly the rescaled masked one, reaches MinMargin; inked cells
								// that matched nothing are still emitted, unconfident.
								cells.Add(new ScreenGlyph(r, g.Col, g.cell.Char,
									Colour(g.cell, peak),
									large[i],
									g.cell.Distance <= Accept && g.cell.Margin >= MinMargin));
						}
				}
				// Totals across rows: cells with ink, and cells matched on or beside the grid.
				return new ScreenText(cells, lit.Sum(), matched.Sum());
		}

		/// <summary>
		/// Returns the row's glyphs sorted by column; an inked cell that matches nowhere is still
		/// kept at its grid column.
		/// </summary>
		private List<(double Col, Cell Cell)> ReadRow(ScreenFrame frame, int r, out int lit, out int matched)
		{
				var glyphs = new List<(double Col, Cell Cell)>();

				matched = lit = 0;

				// Half-column positions that won a glyph.
				var halves = new HashSet<double>();

				for (int col = 0; col < McduScreenReading.Columns; col++)
				{
						Cell? here = Match(frame, r, col);

						if (here is null)
						{
								continue;
						}
						lit++;
						if (here.Distance <= Accept)
						{
								matched++;
								glyphs.Add((col, here));
								continue;
						}
						// A glyph that does not match on the grid may sit half a column to either side.
						var pair = false;
						foreach (double dc in new[] { col - 0.5, col + 0.5 })
						{
								// Half columns outside 0..23 have no cache slot or grid window.
								if (dc < 0 || dc > McduScreenReading.Columns - 1) continue;
								Cell? there = Match(frame, r, dc);
								if (there is null || there.Distance > Accept) continue;
								pair = true;
								// Columns 4 and 5 both probe 4.5, so the set keeps that half
								// column from being added twice.
								if (halves.Add(dc))
								{
										glyphs.Add((dc, there));
								}
						}
						// A half-column hit replaces the grid read, so the cell counts once as
						// matched.
						if (pair)
						{
								matched++;
								continue;
						}
						glyphs.Add((col, here));

				}
				// A whole-column winner beside a half-column one is the same glyph seen twice.
				if (halves.Count > 0)
				{
						// Example: a glyph at 4.5 removes whole-column entries at 4 and 5,
						// accepted ones included; half-column entries stay.
						glyphs.RemoveAll(g => g.Col == Math.Floor(g.Col) && halves.Any(h => Math.Abs(g.Col - h) <= 0.5));

				}
				// Sizes relies on this order to follow runs of neighbouring glyphs.
				glyphs.Sort((a, b) => a.Col.CompareTo(b.Col));

				return glyphs;
		}

	/// <summary>
	/// Heights of 18 rows or more mean large and 12 to 17 small; '&lt;', '&gt;', ':' and shorter or
	/// empty ink give no answer.
	/// </summary>
	private static bool[] Sizes(int row, List<(double Col, Cell Cell)> glyphs)
	{
			int n = glyphs.Count;
			var direct = glyphs.Select(g => g.Cell.Char is "<" or ">" or ":" ? (bool?)null : g.Cell.Height >= 18 ? true : (g.Cell.Height >= 12 ? false : (bool?)null)).ToArray();
			var sizes = new bool[n];
			for (int runner = 0; runner < n; runner++)
			{
						if (direct[runner] is bool on)
						{
								sizes[runner] = on; continue;

						}
						// Glyphs whose height does not tell take the size of the nearest one in the same run that does.
						(bool Large, int Steps)? before = null, after = null;
						// A gap over 1.01 columns ends the run, so half-column steps still
						// continue it.
						for (int i = runner - 1; i >= 0 && glyphs[i + 1].Col - glyphs[i].Col <= 1.01; i--) { if (direct[i] is bool d) { before = (d, runner - i); break; } }
						for (int i = runner + 1; i < n && glyphs[i].Col - glyphs[i - 1].Col <= 1.01; i++) { if (direct[i] is bool d) { after = (d, i - runner); break; } }
						(bool Large, int Steps)? near = before is null ? after : after is null ? before : before.Value.Steps <= after.Value.Steps ? before : after;
						// Ties go to the glyph before; with no measured glyph in the run, even
						// rows and row 13 are large and others small.
						sizes[runner] = near?.Large ?? (row % 2 == 0 || row == 13);

			}
			return sizes;
	}

	/// <summary>
	/// Colour relative to the frame's own white level rather than an assumed 1.0, so
	/// night and daylight screens carry the same colours. Saturated cells are classed by hue.
	/// </summary>
	private static ScreenColour Colour(Cell cell, float whiteLevel)
	{
			// The same 0.25 cutoff as in Read, so the white level comes from cells classed here as
			// white or grey.
			if (cell.Saturation < 0.25f)
			{
						// Example: with a white level of 0.9, a peak of 0.54 or more is white,
						// below that grey.
						return cell.Peak >= 0.6f * whiteLevel ? ScreenColour.White : ScreenColour.Grey;

			}
			float hue = cell.Hue;
			// Hue in degrees from Chroma; red wraps round 0, covering 330 up to 18.
			return hue < 18 || hue >= 330 ? ScreenColour.Red
				: hue < 48 ? ScreenColour.Amber
				: hue < 70 ? ScreenColour.Yellow
				: hue < 165 ? ScreenColour.Green
				: hue < 250 ? ScreenColour.Cyan
				: ScreenColour.Magenta;

	}

	private Cell? Match(ScreenFrame frame, int row, double col)
	{
			// A fractional column lands that fraction of a pitch right of the grid.
			float exactLeft = (float)(_def.FirstColumnLeft + col * _def.ColumnPitch);
			int top = _def.RowBottoms[row] - _def.CellTopAboveRowBottom;
			// The window is read before the cache check because the cached pixels are compared
			// with it.
			var raw = new float[_windowWidth * _windowHeight];

			for (int y = 0; y < _windowHeight; y++)
			{
					for (int x = 0; x < _windowWidth; x++)
					{
							raw[y * _windowWidth + x] = frame.InkAt(exactLeft - MarginX + x, top - MarginY + y);

					}
			}
			// Half columns give odd keys: columns 4 and 4.5 use slots 8 and 9.
			int key = (int)Math.Round(col * 2);
			Cached? cached = _cache[row][key];
			// Blank answers (null) are cached too, so an unchanged dark window skips Classify.
			if (cached is not null && Same(cached.Raw, raw))
			{
					return cached.Cell;

			}
			Cell? cell = Classify(frame, raw, exactLeft, top);
			_cache[row][key] = new Cached(raw, cell);

			return cell;
	}

	/// <summary>
	/// True only if every pixel moved by at most Unchanged.
	/// </summary>
	private static bool Same(float[] a, float[] b)
	{
			for (int i = 0; i < a.Length; i++)
			{
					if (MathF.Abs(a[i] - b[i]) > Unchanged)
					{
							return false;
					}
			}
			return true;
	}

	/// <summary>
	/// Returns null for a dark or spill cell, otherwise the nearest character with distance, lead,
	/// peak, colour and ink height.
	/// </summary>
	private Cell? Classify(ScreenFrame frame, float[] raw, float exactLeft, int top)
	{
			// The peak over the whole cell scales the window; the peak inside the edge band
			// decides whether the cell is lit at all.
			float peak = 0, glyphPeak = 0;
			for (int y = MarginY; y < MarginY + _cellHeight; y++)
			{
					for (int x = MarginX; x < MarginX + _cellWidth; x++)
					{
							float v = raw[y * _windowWidth + x];
							peak = MathF.Max(peak, v);
							if (x >= MarginX + EdgeBand && x < MarginX + _cellWidth - EdgeBand)
							{
									glyphPeak = MathF.Max(glyphPeak, v);
							}
					}
			}
			// glyphPeak never exceeds peak, so passing here also keeps the division below from
			// reaching zero.
			if (glyphPeak < BlankPeak)
			{
					return null;
			}
			if (IsSpill(raw))
			{
					return null; // a neighbouring row's ink, never a glyph

			}
			var norm = new float[raw.Length];
			for (int i = 0; i < raw.Length; i++)
			{
					norm[i] = raw[i] / peak;
			}
			// Templates of the same character only compete with each other for the best slot;
			// the runner-up is always a different character.
			var best = (Index: -1, Distance: float.MaxValue, Dx: 0, Dy: 0);
			var second = (Index: -1, Distance: float.MaxValue, Dx: 0, Dy: 0);
			for (int i = 0; i < _templates.Length; i++)
			{
					// A template of the best's character need only beat the best; any other must
					// beat the runner-up, and the bound lets Distance stop early.
					float bound = best.Index >= 0 && _chars[i] == _chars[best.Index] ? best.Distance : second.Distance;
					var (d, dx, dy) = Distance(norm, _templates[i], bound);
					if (d >= bound)
					{
							continue;
					}
					// Improves the best without pushing it into second, so the runner-up stays a
					// different character.
					if (best.Index >= 0 && _chars[i] == _chars[best.Index])
					{
							best = (i, d, dx, dy);
							continue;
					}
					if (d < best.Distance)
					{
							// A new character takes the lead and the old best becomes the
							// runner-up.
							second = best;
							best = (i, d, dx, dy);
							continue;
					}
					second = (i, d, dx, dy);

			}
			// A close runner-up is decided again over only the pixels the two templates disagree on.
			float lead = (second.Index >= 0 ? second.Distance - best.Distance : float.MaxValue);
			// With no runner-up the lead is float.MaxValue, so confidence rests on the distance
			// alone.
			if (second.Index >= 0 && lead < RefineBelow)
			{
					var (ra, rb) = MaskedDistances(norm, best, second);
					// NaN means the templates never differ enough; the plain lead is then kept.
					if (!float.IsNaN(ra))
					{
							// The masked comparison can reverse the order; Cell still reports the
							// winner's full distance.
							if (rb < ra)
							{
									(best, second) = (second, best);
									(ra, rb) = (rb, ra);

							}
							// Example: masked means 0.04 and 0.10 give a lead of 0.006, just above
							// MinMargin.
							lead = (rb - ra) * MaskedScale;

					}

			}

			var (sat, hue) = Chroma(frame, (int)MathF.Round(exactLeft), top, peak);

			// Height uses the winner's horizontal offset only; its vertical offset is not applied.
			return new Cell(_chars[best.Index], best.Distance, lead, peak, sat, hue, Height(norm, best.Dx));
	}

	// Ink confined to a few rows at the top or bottom edge that carries on past the cell
	// belongs to the row above or below.
	private bool IsSpill(float[] raw)
	{
			// Checks the inner band only; called on MarginY - 1 and MarginY + _cellHeight it reads the window margin
			// just outside the cell.
			bool Lit(int y)
			{
					for (int x = MarginX + EdgeBand; x < MarginX + _cellWidth - EdgeBand; x++)
					{
							if (raw[y * _windowWidth + x] >= BlankPeak)
							{
									return true;
							}
					}
					return false;
			}
			int first = -1, last = -1;
			for (int y = MarginY; y < MarginY + _cellHeight; y++)
			{
					if (Lit(y))
					{
							if (first < 0)
							{
									first = y;

							}
							last = y;
					}
			}
			// Example: ink only in the cell's last three rows that also lights the margin row
			// below counts as spill.
			return first >= 0 && last - first + 1 <= SpillRows
				&& (last == MarginY + _cellHeight - 1 && Lit(MarginY + _cellHeight) || first == MarginY && Lit(MarginY - 1));
	}

		/// <summary>
		/// Tries the template at all 5 × 9 offsets in the window and returns the smallest mean
		/// squared distance with its offset; offset (2, 4) is the grid position.
		/// </summary>
		private (float Distance, int Dx, int Dy) Distance(float[] window, float[] template, float bound)
		{
				int total = _cellWidth * _cellHeight;
				// The bound is a mean, scaled to a sum: 0.03 over a 10×20 cell gives a cut of 6.
				float cut = bound == float.MaxValue ? float.MaxValue : bound * total;
				(float, int, int) best = (float.MaxValue, 0, 0);
				float beat = cut;
				for (int dy = 0; dy <= 2 * MarginY; dy++)
				{
						for (int dx = 0; dx <= 2 * MarginX; dx++)
						{
								float sum = 0;
								// Stops once the sum reaches the best so far; if no offset beats
								// the bound, float.MaxValue is returned and the caller skips the
								// template.
								for (int y = 0; y < _cellHeight && sum < beat; y++)
								{
										int w = (y + dy) * _windowWidth + dx;
										int t = y * _cellWidth;
										for (int x = 0; x < _cellWidth; x++)
										{
												float d = window[w + x] - template[t + x];
												sum += d * d;
										}
								}
								if (sum < beat)
								{
										beat = sum;
										best = (sum / total, dx, dy);
								}
						}
				}
				return best;
		}

	// Each template over the pixels where the two templates disagree, at its own alignment.
	private (float A, float B) MaskedDistances(float[] window, (int Index, float Distance, int Dx, int Dy) a, (int Index, float Distance, int Dx, int Dy) b)
	{
			float[] ta = _templates[a.Index];
			float[] tb = _templates[b.Index];
			double sa = 0, sb = 0;
			int n = 0;
			for (int y = 0; y < _cellHeight; y++)
			{
					for (int x = 0; x < _cellWidth; x++)
					{
							int i = y * _cellWidth + x;
							// Only pixels where the templates differ by at least 0.3 decide
							// between them, each read at its own offset.
							if (MathF.Abs(ta[i] - tb[i]) >= 0.3f)
							{
									float da = window[(y + a.Dy) * _windowWidth + x + a.Dx] - ta[i];
									float db = window[(y + b.Dy) * _windowWidth + x + b.Dx] - tb[i];
									sa += da * da;
									sb += db * db;
									n++;

							}
					}
			}
			// Means over the masked pixels; NaN when no pixel qualifies.
			return n == 0 ? (float.NaN, float.NaN) : ((float)(sa / n), (float)(sb / n));
	}

		/// <summary>
		/// Counts rows from the first to the last with a pixel above LitRow, skipping 3 columns
		/// each side; 0 when none.
		/// </summary>
		private int Height(float[] window, int dx)
		{
				int first = -1, last = -1;
				for (int y = 0; y < _cellHeight; y++)
				{
						bool lit = false;
						for (int x = EdgeBand; x < _cellWidth - EdgeBand && !lit; x++)
						{
								// MarginY puts the row at the cell's grid top, shifted across by the
								// match's dx.
								lit = window[(y + MarginY) * _windowWidth + x + dx] > LitRow;
						}
						if (lit)
						{
								if (first < 0)
								{
										first = y;
								}
								last = y;
						}
				}
				return first >= 0 ? last - first + 1 : 0;
		}

	/// <summary>The ink-normalised colour over the cell's lit pixels, averaged, as saturation and hue.</summary>
	private (float Saturation, float Hue) Chroma(ScreenFrame frame, int left, int top, float peak)
	{
		double r = 0, g = 0, b = 0;
			int n = 0;
			// Covers the cell's frame area at the rounded left, clipped to the frame, with no
			// window margin.
			for (int y = top; y < top + _cellHeight && y < frame.Height; y++)
			{
					for (int x = left; x < left + _cellWidth && x < frame.Width; x++)
					{
							if (x < 0 || y < 0)
							{
									continue;

							}
							float ink = frame.Ink(x, y);
							// Pixels below 60% of the cell's peak are left out, so dim edges do
							// not dilute the colour.
							if (ink < 0.6f * peak)
							{
									continue;
							}
							(float R, float G, float B) = frame.Rgb(x, y);
							// Dividing by ink brings each pixel to a common brightness before
							// averaging.
							r += R / ink;
							g += G / ink;
							b += B / ink;
							n++;
					}
			}
			if (n == 0)
			{
					return (0, 0);

			}
			float red = (float)(r / n), green = (float)(g / n), blue = (float)(b / n);
			float hi = MathF.Max(red, MathF.Max(green, blue));
			float lo = MathF.Min(red, MathF.Min(green, blue));
			// An even or black average returns zero saturation, which Colour treats as
			// unsaturated.
			if (hi <= 0 || hi == lo)
			{
					return (0, 0);

			}

		float hue;
		// Hue from the largest channel; example: (1, 0.5, 0) gives hue 30 and saturation 1, which
		// Colour calls amber.
		if (hi == red) hue = 60 * ((green - blue) / (hi - lo));
		else if (hi == green) hue = 60 * (((blue - red) / (hi - lo)) + 2);
		else hue = 60 * (((red - green) / (hi - lo)) + 4);
		if (hue < 0) hue += 360;
		return ((hi - lo) / hi, hue);
	}

	/// <summary>
	/// Margin is the lead used for confidence; Peak is the raw cell peak Read compares with the
	/// white level.
	/// </summary>
	private sealed record Cell(string Char, float Distance, float Margin, float Peak, float Saturation, float Hue, int Height);

	/// <summary>One window's read and its answer, keyed by the raw pixels.</summary>
	private sealed class Cached(float[] raw, Cell? cell)
	{
			public float[] Raw { get; } = raw;

			public Cell? Cell { get; } = cell;
		}
	}
