/*
 * Shows an animated HUD card that announces a found item, styled by its rarity. Notices enter
 * through Enqueue, through ShowFor (a loot bag entity, using its highest-ranked item) or through
 * Show (a rarity alone, with repeats dropped for one second). On each frame, OnFrameEnter advances
 * LootPopupState by the elapsed time. It rebuilds the card's rectangles and texts only when the
 * state's ContentRevision changes, then applies opacity, scale and offset sampled from
 * LootPopupLayout. LootPopupLayout holds static helpers for timing curves, viewport placement,
 * panel rectangles written into a caller's span, and text cleaning, fitting and wrapping through a
 * measuring callback. Until Resize is called, the card sits at x 0, y 104 and scale 1.
 */
using System.Globalization;
using System.Text;

using Alloy.UiLib;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Data;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;

using RenlaLio.Assets.Libraries;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Game.Objects;
using RenlaLio.State;

using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.Hud;

public sealed class LegendaryDropPopup : Sprite
{
	private readonly LootPopupState _state = new LootPopupState();
	private readonly Sprite _card = new Sprite();
	/// <summary>
	/// A fixed pool of MaxRects rectangles created once; Present shows the first count of them and
	/// hides the rest, so showing a notice allocates no new children.
	/// </summary>
	private readonly ColorRect[] _pieces = new ColorRect[LootPopupLayout.MaxRects];
	private readonly ColorRect _accent;
	private readonly CharacterPortraitRect _icon;
	private readonly SimpleText _rarity;
	private readonly SimpleText _name1;
	private readonly SimpleText _name2;
	private readonly SimpleText _source;
	private readonly SimpleText _caption;

	private LootPopupPlacement _placement = new LootPopupPlacement(0f, 104f, 1f);
	/// <summary>
	/// The ContentRevision last drawn; Reset sets it back to -1 so the next active frame calls
	/// Present again.
	/// </summary>
	private int _shownRevision = -1;
	/// <summary>
	/// Counts rarity-only notices so each one gets its own "legacy:" key; Reset does not clear it.
	/// </summary>
	private long _legacySequence;
	private double _lastLegacyAt = double.NegativeInfinity;
	private string? _lastLegacyRarity;

	public bool IsShowing => _state.IsActive;

	public LegendaryDropPopup()
	{
		MouseEnabled = false;
		AddChild(_card);
		for (int index = 0; index < _pieces.Length; index++)
			_pieces[index] = _card.AddChild(new ColorRect(new ColorRectConfig { Width = 1, Height = 1 }));
		_accent = _card.AddChild(new ColorRect(new ColorRectConfig { X = 16, Y = 14, Width = 416, Height = 2 }));
		_icon = _card.AddChild(new CharacterPortraitRect(LootPopupLayout.IconSize, LootPopupLayout.IconSize) { X = LootPopupLayout.IconX, Y = LootPopupLayout.IconY });
		_rarity = Text(24f, FontType.Bold, 116, 19, 0xFFFFFF);
		_name1 = Text(18f, FontType.Bold, 116, 54, 0xFFF4DF);
		_name2 = Text(18f, FontType.Bold, 116, 76, 0xFFF4DF);
		_source = Text(13f, FontType.Medium, 116, 110, 0xA8AEBB);
		_caption = Text(11f, FontType.Medium, 0, 0, 0xA8AEBB);
		_caption.SetText("ITEM FOUND");
		// Right-aligns the caption after its text is set, so its width is known: X = 448 − caption
		// width − 43.
		_caption.X = LootPopupLayout.Width - (int)_caption.Width - 43;
		_caption.Y = 25;
		_card.Visible = false;
		AddEventListener(Event.EnterFrame, (Action)OnFrameEnter);
	}

	public void Enqueue(LootPopupNotice notice) => _state.Enqueue(notice);

	public void ShowFor(Entity? entity)
	{
		// Only accepts entities whose ObjectId property contains "Loot Bag", ignoring case; a null
		// Properties or ObjectId fails the != true test.
		if (entity == null || entity.Properties?.ObjectId?.Contains("Loot Bag", StringComparison.OrdinalIgnoreCase) != true)
			return;
		ItemDesc? best = null;
		foreach (ItemDesc? item in entity.Equipment)
		{
			// Unknown rarities and rank 0 are never candidates.
			if (item == null || !ItemRarityVisual.TryGet(item.Rarity, out ItemRarityVisual visual) || visual.Rank <= 0)
				continue;
			// Uses a strict greater-than, so among items of equal rank the first one found is
			// kept.
			if (best == null || visual.Rank > GetRank(best.Rarity))
				best = item;
		}
		if (best != null)
			Enqueue(new LootPopupNotice("bag:" + entity.ObjectId.ToString(CultureInfo.InvariantCulture), best.Rarity, best.ObjectType, ""));
	}

	public void Show(string? rarity = "Legendary")
	{
		if (!ItemRarityVisual.TryGet(rarity, out ItemRarityVisual visual) || visual.Rank == 0)
			return;
		// Drops a repeat of the same rarity name within 1000 ms of the state clock. Show at 5000
		// and again at 5600 queues once, while 6000 queues again because 1000 is not below 1000. A
		// different rarity always passes.
		if (string.Equals(_lastLegacyRarity, visual.Name, StringComparison.Ordinal) && _state.ClockMs - _lastLegacyAt < 1000.0)
			return;
		_lastLegacyRarity = visual.Name;
		_lastLegacyAt = _state.ClockMs;
		// ItemType 0 makes Present hide the icon and show "<Rarity> loot discovered" as the name.
		Enqueue(new LootPopupNotice("legacy:" + (++_legacySequence).ToString(CultureInfo.InvariantCulture), visual.Name, 0, ""));
	}

	public void Reset()
	{
		_state.Reset();
		_shownRevision = -1;
		_lastLegacyRarity = null;
		_lastLegacyAt = double.NegativeInfinity;
		_card.Visible = false;
	}

	public void Resize(int width, int height)
	{
		// The UI scale is the smaller of the stage's two screen-scale axes.
		_placement = LootPopupLayout.Place(width, height, MathF.Min(Stage.ScreenScale.X, Stage.ScreenScale.Y));
	}

	private void OnFrameEnter()
	{
		// Time advances before visibility is set, so a notice that just ended is hidden on this
		// same frame.
		_state.Advance(Stage.GameTime.ElapsedMs);
		_card.Visible = _state.IsActive;
		if (!_state.IsActive) return;
		if (_shownRevision != _state.ContentRevision)
		{
			Present(_state.Current);
			_shownRevision = _state.ContentRevision;
		}
		LootPopupFrame frame = LootPopupLayout.Sample(_state.Current.Rank, _state.ElapsedMs, Settings.ReducedParticles.Value);
		_card.Alpha = frame.Opacity;
		_card.Scale = new Vector2(_placement.Scale * frame.Scale);
		// Keeps the card centred while it shrinks. At placement scale 1 and frame scale 0.97, 448
		// × 0.03 × 0.5 = 6.72, so X moves about 7 px right.
		_card.X = (int)MathF.Round(_placement.X + LootPopupLayout.Width * _placement.Scale * (1f - frame.Scale) * 0.5f);
		// OffsetY is in card units, so it is multiplied by the placement scale.
		_card.Y = (int)MathF.Round(_placement.Y + frame.OffsetY * _placement.Scale);
		_accent.Alpha = frame.AccentOpacity;
	}

	private void Present(LootPopupNotice notice)
	{
		// With an unknown rarity the card keeps whatever it showed before.
		if (!ItemRarityVisual.TryGet(notice.Rarity, out ItemRarityVisual visual)) return;
		// The stack buffer is sized to MaxRects, which meets BuildPanel's minimum length.
		Span<LootPopupRect> rects = stackalloc LootPopupRect[LootPopupLayout.MaxRects];
		int count = LootPopupLayout.BuildPanel(visual, rects);
		for (int index = 0; index < _pieces.Length; index++)
		{
			ColorRect piece = _pieces[index];
			piece.Visible = index < count;
			if (index >= count) continue;
			LootPopupRect rect = rects[index];
			piece.X = rect.X;
			piece.Y = rect.Y;
			piece.Resize(rect.Width, rect.Height);
			piece.SetColor(rect.Color, 1f);
			piece.Alpha = rect.Alpha;
		}
		_accent.SetColor(visual.GradientEnd, 1f);
		_rarity.SetText(visual.Name.ToUpperInvariant());
		_rarity.SetColor(visual.Color, 1f);

		ItemDesc? item = notice.ItemType != 0 ? ObjectLibrary.GetItem(notice.ItemType) : null;
		bool hasIcon = item != null && item.IconTexture.W > 0f && item.IconTexture.H > 0f;
		_icon.Visible = hasIcon;
		if (hasIcon)
		{
			var atlas = item!.IconTexture;
			atlas.RemovePadding(1u);
			var mask = item.IconMask;
			// The mask is trimmed only when it has a non-zero size.
			if (mask.W > 0f && mask.H > 0f) mask.RemovePadding(1u);
			_icon.SetFrame(atlas, mask, false, item.Texture1, item.Texture2);
		}
		string itemName = item?.DisplayName ?? visual.Name + " loot discovered";
		// Measures with the same 18 pt bold font the two name lines use, against TextWidth (306
		// px).
		string[] lines = LootPopupLayout.WrapName(itemName, LootPopupLayout.TextWidth, text => Measure(text, 18f, FontType.Bold));
		_name1.SetText(lines.Length > 0 ? lines[0] : "");
		_name2.SetText(lines.Length > 1 ? lines[1] : "");
		_source.SetText(LootPopupLayout.FitLine(notice.Source, LootPopupLayout.TextWidth, text => Measure(text, 13f, FontType.Medium)));
	}

	/// <summary>
	/// Adds each glyph's advance times size, plus the kerning of each adjacent character pair.
	/// Characters missing from the font add no advance, but their pairs are still looked up for
	/// kerning.
	/// </summary>
	public static float Measure(string text, float size, FontType type)
	{
		BitmapFont font = UiRender.GetFont(type, FontFamilyType.Regular);
		float result = 0f;
		for (int index = 0; index < text.Length; index++)
		{
			if (font.Glyphs.TryGetValue(text[index], out var glyph))
				result += glyph.Advance * size;
			if (index > 0 && font.Kernings.TryGetValue((text[index - 1], text[index]), out var kerning))
				result += kerning * size;
		}
		return result;
	}

	private static int GetRank(string rarity)
	{
		return ItemRarityVisual.TryGet(rarity, out ItemRarityVisual visual) ? visual.Rank : 0;
	}

	private SimpleText Text(float size, FontType type, int x, int y, uint color)
	{
		// Every text is a child of _card, so it follows the card's alpha, scale and position.
		return _card.AddChild(new SimpleText(new TextConfig { Text = "", FontSize = size, FontType = type, X = x, Y = y, Color = color, OutlineThickness = 1f }));
	}
}

public readonly record struct LootPopupRect(int X, int Y, int Width, int Height, uint Color, float Alpha = 1f);

public readonly record struct LootPopupFrame(float Opacity, float OffsetY, float Scale, float AccentOpacity);

public readonly record struct LootPopupPlacement(float X, float Y, float Scale);

public static class LootPopupLayout
{
	public const int Width = 448;
	public const int Height = 148;
	public const int MaxRects = 48;
	public const int TextX = 116;
	/// <summary>
	/// 448 − 116 − 26 = 306 px.
	/// </summary>
	public const int TextWidth = Width - TextX - 26;
	public const int IconX = 28;
	public const int IconY = 42;
	public const int IconSize = 64;

	/// <summary>
	/// Rank is clamped to 1..5, so rank 1 lasts 2620 ms and rank 5 lasts 3300 ms.
	/// </summary>
	public static double DurationMs(int rank) => 2450.0 + Math.Clamp(rank, 1, 5) * 170.0;

	public static LootPopupFrame Sample(int rank, double elapsedMs, bool reduced = false)
	{
		// Non-finite or negative times give the default frame, with opacity and scale both 0.
		if (!double.IsFinite(elapsedMs) || elapsedMs < 0.0) return default;
		rank = Math.Clamp(rank, 1, 5);
		double duration = DurationMs(rank);
		// Fades in over the first 240 ms and out over the last 420 ms, with cubic ease-out on the
		// rise. For rank 3 at 120 ms: rise is 0.5, ease is 0.875, offset is −0.125 × 11 = −1.375
		// and scale is 0.99625.
		float rise = (float)Math.Clamp(elapsedMs / 240.0, 0.0, 1.0);
		float fall = (float)Math.Clamp((duration - elapsedMs) / 420.0, 0.0, 1.0);
		float inverse = 1f - rise;
		float ease = 1f - inverse * inverse * inverse;
		float opacity = MathF.Min(rise, fall);
		// Goes from 0 up to 1 at 475 ms and back to 0 at 950 ms, then stays at 0.
		float pulse = (float)Math.Sin(Math.Min(elapsedMs, 950.0) / 950.0 * Math.PI);
		// Reduced mode removes the slide and the zoom, and gives the accent a flat 0.12 × opacity.
		return new LootPopupFrame(opacity, reduced ? 0f : -(1f - ease) * (5 + rank * 2), reduced ? 1f : 0.97f + 0.03f * ease, opacity * (reduced ? 0.12f : 0.10f + rank * 0.018f + pulse * 0.12f));
	}

	public static LootPopupPlacement Place(int viewportWidth, int viewportHeight, float uiScale)
	{
		int width = Math.Max(1, viewportWidth);
		int height = Math.Max(1, viewportHeight);
		if (!float.IsFinite(uiScale) || uiScale <= 0f) uiScale = 1f;
		// Scale is the smallest of uiScale and the card fitted into the viewport less a 24 px
		// margin; below it is capped at 1.1. For 1920×1080 at uiScale 2 this is min(2, 4.23, 7.13)
		// = 2, which is capped to 1.1.
		float scale = Math.Min(uiScale, Math.Min(Math.Max(1, width - 24) / (float)Width, Math.Max(1, height - 24) / (float)Height));
		scale = Math.Min(scale, 1.1f);
		// Y is at most 104 and is pulled up so the card's bottom leaves 12 px; it is never
		// negative. For the 1920×1080 case, y = 104 and x = (1920 − 492.8) / 2 = 713.6.
		float y = Math.Min(104f, Math.Max(0f, height - Height * scale - 12f));
		return new LootPopupPlacement(Math.Max(0f, (width - Width * scale) * 0.5f), y, scale);
	}

	public static int BuildPanel(ItemRarityVisual visual, Span<LootPopupRect> destination)
	{
		// At most 29 rectangles are written (15 base, 5 rank ticks and 9 ornaments), well within
		// MaxRects.
		if (destination.Length < MaxRects) throw new ArgumentException("Popup rectangle span is too small.");
		PanelWriter writer = new(destination);
		int rank = Math.Clamp(visual.Rank, 1, 5);
		// Drawn in order, so later rectangles cover earlier ones: a shadow, a border in
		// GradientStart, then inset dark fills.
		writer.Add(7, 9, Width - 14, Height - 10, 0x000000, .50f);
		writer.Add(4, 4, Width - 8, Height - 8, visual.GradientStart);
		writer.Add(1, 11, Width - 2, Height - 22, visual.GradientStart);
		writer.Add(7, 7, Width - 14, Height - 14, 0x141820);
		writer.Add(4, 13, Width - 8, Height - 26, 0x141820);
		writer.Add(10, 10, Width - 20, 26, visual.Color, .10f);
		writer.Add(13, 12, Width - 26, 1, visual.GradientEnd, .45f);
		writer.Add(13, Height - 14, Width - 26, 1, visual.Color, .36f);
		writer.Add(18, 38, 84, 80, visual.GradientStart, .80f);
		writer.Add(20, 40, 80, 76, 0x0C1017);
		writer.Add(23, 43, 74, 1, visual.Color, .36f);
		writer.Add(24, IconY + IconSize + 5, 72, 2, visual.Color, .35f);
		writer.Add(IconX + IconSize + 16, IconY + 2, 1, IconSize, visual.Color, .22f);
		writer.Add(Width - 28, 25, 10, 2, visual.GradientEnd);
		writer.Add(Width - 24, 21, 2, 10, visual.GradientEnd);
		// One 7 px tick per rank, spaced 12 px apart from TextX along the bottom edge.
		for (int index = 0; index < rank; index++)
		{
			int px = TextX + index * 12;
			writer.Add(px, Height - 15, 7, 2, visual.Color);
		}
		// Ornaments build up with rank: corners at 2 and 3, a top bar at 4, and a crest plus a
		// side mark at 5.
		if (rank >= 2)
		{
			writer.Add(12, 12, 18, 2, visual.Color);
			writer.Add(12, 12, 2, 14, visual.Color);
		}
		if (rank >= 3)
		{
			writer.Add(Width - 30, Height - 14, 18, 2, visual.Color);
			writer.Add(Width - 14, Height - 26, 2, 14, visual.Color);
		}
		if (rank >= 4)
		{
			writer.Add(195, 1, 58, 3, visual.Color);
			writer.Add(209, 0, 30, 2, visual.GradientEnd);
		}
		if (rank == 5)
		{
			writer.Add(221, 0, 6, 8, visual.GradientEnd);
			writer.Add(217, 3, 14, 2, visual.GradientEnd);
			writer.Add(Width - 38, 13, 2, 15, visual.Color, .70f);
		}
		return writer.Count;
	}

	/// <summary>
	/// Collapses runs of whitespace into single spaces, drops leading whitespace and control
	/// characters, and replaces characters above 255 with '?'. The output is at most limit
	/// characters, so "  Ab\t\ncd" becomes "Ab cd".
	/// </summary>
	public static string CleanText(string? text, int limit = 160)
	{
		if (string.IsNullOrWhiteSpace(text) || limit <= 0) return "";
		StringBuilder builder = new(Math.Min(text.Length, limit));
		bool pendingSpace = false;
		foreach (char character in text)
		{
			if (builder.Length >= limit) break;
			if (char.IsWhiteSpace(character))
			{
				pendingSpace = builder.Length > 0;
				continue;
			}
			if (char.IsControl(character)) continue;
			if (pendingSpace)
			{
				// A space is added only if there is room for both it and the next character.
				if (builder.Length + 1 >= limit) break;
				builder.Append(' ');
				pendingSpace = false;
			}
			builder.Append(character is >= ' ' and <= (char)255 ? character : '?');
		}
		return builder.ToString().Trim();
	}

	public static string FitLine(string? text, int maxWidth, Func<string, float> measure)
	{
		string result = CleanText(text, 160);
		if (maxWidth <= 0) return "";
		if (measure(result) <= maxWidth) return result;
		if (measure("...") > maxWidth) return "";
		while (result.Length > 0 && measure(result + "...") > maxWidth) result = result[..^1];
		return result.TrimEnd() + "...";
	}

	/// <summary>
	/// Returns at most two lines. The first breaks at a space where it can, and overflow on the
	/// second is cut off with an ellipsis.
	/// </summary>
	public static string[] WrapName(string? text, int maxWidth, Func<string, float> measure)
	{
		string remaining = CleanText(text, 160);
		if (remaining.Length == 0 || maxWidth <= 0) return Array.Empty<string>();
		List<string> lines = new(2);
		while (remaining.Length > 0 && lines.Count < 2)
		{
			if (measure(remaining) <= maxWidth)
			{
				lines.Add(remaining);
				break;
			}
			int cut = 0;
			while (cut < remaining.Length && measure(remaining[..(cut + 1)]) <= maxWidth) cut++;
			if (lines.Count == 1)
			{
				while (cut > 0 && measure(remaining[..cut].TrimEnd() + "...") > maxWidth) cut--;
				// The second line gives up characters until its trimmed prefix plus "..." fits.
				if (cut > 0) lines.Add(remaining[..cut].TrimEnd() + "...");
				else if (measure("...") <= maxWidth) lines.Add("...");
				break;
			}
			// Not even one character fits, so wrapping stops with the lines found so far.
			if (cut == 0) break;
			// Searches backwards from index cut, the first character that did not fit, down to 0.
			// With "Sword of Dawn" and cut 10, it finds the space at 8, giving "Sword of" and then
			// "Dawn".
			int space = remaining.LastIndexOf(' ', Math.Min(cut, remaining.Length - 1), Math.Min(cut + 1, remaining.Length));
			if (space > 0) cut = space;
			lines.Add(remaining[..cut].Trim());
			remaining = remaining[cut..].TrimStart();
		}
		return lines.ToArray();
	}

	/// <summary>
	/// Writes rectangles into the span one after another; Count is the number written, and writing
	/// past the span's end throws.
	/// </summary>
	private ref struct PanelWriter
	{
		private readonly Span<LootPopupRect> _destination;
		public int Count;

		public PanelWriter(Span<LootPopupRect> destination)
		{
			_destination = destination;
		}

		public void Add(int x, int y, int width, int height, uint color, float alpha = 1f)
		{
			_destination[Count++] = new LootPopupRect(x, y, width, height, color, alpha);
		}
	}
}
