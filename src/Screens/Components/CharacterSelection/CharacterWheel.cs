/*
 * Runs a horizontally scrolling, wrapping carousel of character class cards and tracks which class
 * is selected. The constructor builds one card per class type, and the mouse wheel or a card click
 * calls Move. Move records each card's start and end pose, and the per-frame handler eases the
 * cards between those poses for 300 ms. FinishMove then commits the new index, rebuilds
 * SelectedClass and snaps the layout. While the wheel is idle, the center card's portrait
 * alternates between two animation frames.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;

using RenlaLio.Assets.Libraries;
using RenlaLio.Screens.Components.CharacterSelection;

using OpenTK.Mathematics;

using static System.MathF;

namespace RenlaLio.Screens.Components.CharacterSelection;

/// <summary>
/// Clipping is enabled in the base config, so cards positioned beyond the container bounds during a
/// slide are cut off at its edges.
/// </summary>
public class CharacterWheel : Container
{
    private const int AnimationDurationMs = 300;
    private const int CardWidth = 148;
    private const int CardHeight = 188;
    private const int CardSpacing = 104;

    /// <summary>
    /// These are the class types that appear in both library dictionaries, sorted ascending, so a
    /// card's Index is its position in this array.
    /// </summary>
    private readonly ushort[] _types;
    private readonly int _width;
    private readonly List<CarouselCard> _cards = [];
    private readonly List<CardMotion> _motions = [];
    private Alloy.UiLib.BuiltIn.ObjectRect? _centerPortrait;
    private bool _animating;
    private double _animationStartMs;
    /// <summary>
    /// This is the index being animated toward; it becomes CurrentCharacterIndex only when
    /// FinishMove runs.
    /// </summary>
    private int _targetIndex;
    /// <summary>
    /// This holds the portrait frame shown last, so that the texture is swapped only when the frame
    /// changes; -1 forces a swap.
    /// </summary>
    private int _lastFrame = -1;

    public int CurrentCharacterIndex { get; private set; }
    public ClassRect? SelectedClass { get; private set; }

    public CharacterWheel(int width = 360, int height = 220)
        : base(new ContainerConfig { Width = width, Height = height, EnableClip = true })
    {
        _width = width;
        _types = [.. ObjectLibrary.TypeToClassProps.Keys.Where(ObjectLibrary.TypeToObjectProps.ContainsKey).OrderBy(type => type)];

        BuildCards();
        AddEventListener<MouseEvent>(MouseEvent.ScrollVertical, OnScroll);
        AddEventListener<Event>(Event.EnterFrame, OnEnterFrame);
    }

    private void BuildCards()
    {
        // The method clears existing children first, so it can rebuild from scratch. When there
        // are no types it leaves no cards, and SelectedClass stays null.
        RemoveChildren();
        _cards.Clear();

        if (_types.Length == 0)
        {
            return;
        }

        for (var i = 0; i < _types.Length; i++)
        {
            // A C# for-loop variable is shared across iterations, so the copy is needed to give
            // each click callback its own index.
            var capturedIndex = i;
            var card = new CarouselCard(i, _types[i], () => SelectCard(capturedIndex));
            _cards.Add(card);
            AddChild(card);
        }

        CurrentCharacterIndex = 0;
        _targetIndex = 0;
        SelectedClass = new ClassRect(0, _types[0]);
        ApplyLayout(CurrentCharacterIndex);
        SetCenterPortrait();
    }

    private void OnScroll(MouseEvent args)
    {
        if (args.Delta != 0)
        {
            Move(Math.Sign(args.Delta));
        }
    }

    private void SelectCard(int index)
    {
        // Clicks are ignored during a slide, because Move would drop them anyway. Clicks on cards
        // more than two slots away are ignored too, and cards that far out have zero alpha.
        if (_animating || index == CurrentCharacterIndex)
        {
            return;
        }

        var delta = RelativeOffset(index, CurrentCharacterIndex);
        if (Math.Abs(delta) <= 2)
        {
            Move(delta);
        }
    }

    private void Move(int delta)
    {
        if (_types.Length == 0 || delta == 0 || _animating)
        {
            return;
        }

        // Scroll deltas larger than one step are limited to two slots. Wrap keeps the target in
        // range, for example with 5 types index 0 plus -1 gives 4.
        delta = Math.Clamp(delta, -2, 2);
        _targetIndex = Wrap(CurrentCharacterIndex + delta);
        _motions.Clear();

        foreach (var card in _cards)
        {
            var from = PoseForOffset(RelativeOffset(card.Index, CurrentCharacterIndex));
            var to = PoseForOffset(RelativeOffset(card.Index, _targetIndex));
            // Cards at distance three or more on both ends stay hidden and are not tweened.
            if (from.Alpha <= 0f && to.Alpha <= 0f)
            {
                continue;
            }

            // Cards fading in from zero alpha must be made visible up front, because the
            // interpolated pose does not set Visible.
            card.Visible = true;
            _motions.Add(new CardMotion(card, from, to));
        }

        _animationStartMs = Stage == null ? 0d : Stage.GameTime.TotalMs;
        // Without a stage there is no clock to animate against, so the move completes immediately.
        _animating = Stage != null;
        if (!_animating)
        {
            FinishMove();
        }
    }

    private void OnEnterFrame()
    {
        AnimateCarousel();
        AnimateSelection();
    }

    private void AnimateCarousel()
    {
        if (!_animating || Stage == null)
        {
            return;
        }

        // Progress is the elapsed fraction of the duration, clamped to 0..1. The cosine ease gives
        // 0.5 at the halfway point and about 0.146 at a quarter, so motion starts and ends slowly.
        var progress = Math.Clamp((Stage.GameTime.TotalMs - _animationStartMs) / AnimationDurationMs, 0d, 1d);
        var eased = (float)(0.5 - Math.Cos(progress * Math.PI) * 0.5);
        foreach (var motion in _motions)
        {
            ApplyInterpolatedPose(motion.Card, motion.From, motion.To, eased);
        }

        if (progress >= 1d)
        {
            FinishMove();
        }
    }

    private void FinishMove()
    {
        CurrentCharacterIndex = _targetIndex;
        SelectedClass = new ClassRect(CurrentCharacterIndex, _types[CurrentCharacterIndex]);
        _animating = false;
        _motions.Clear();
        // Snapping to the exact pose rounds away any interpolation remainder and applies the
        // Visible flags that the tween skips.
        ApplyLayout(CurrentCharacterIndex);
        SetCenterPortrait();
    }

    private void ApplyLayout(int selectedIndex)
    {
        foreach (var card in _cards)
        {
            ApplyPose(card, PoseForOffset(RelativeOffset(card.Index, selectedIndex)));
        }
    }

    /// <summary>
    /// Scale and alpha fall off with distance from the center slot. At distance three or more the
    /// alpha is 0, which hides the card.
    /// </summary>
    private CarouselPose PoseForOffset(int offset)
    {
        var distance = Math.Abs(offset);
        var scale = distance switch
        {
            0 => 1f,
            1 => .7f,
            2 => .48f,
            _ => .36f,
        };
        var alpha = distance switch
        {
            0 => 1f,
            1 => .68f,
            2 => .30f,
            _ => 0f,
        };

        // The slot center is half the wheel width plus offset times spacing, and half the scaled
        // card width is subtracted from it. At width 360 and offset 1 that gives 180 + 104 - 51.8
        // = 232.2, with y = 3 + 0.3 * 48 = 17.4.
        var x = _width / 2f + offset * CardSpacing - (CardWidth * scale / 2f);
        var y = 3f + (1f - scale) * 48f;
        return new CarouselPose(x, y, scale, alpha);
    }

    private static void ApplyPose(CarouselCard card, CarouselPose pose)
    {
        card.X = (int)Round(pose.X);
        card.Y = (int)Round(pose.Y);
        card.Scale = new Vector2(pose.Scale);
        card.Alpha = pose.Alpha;
        card.Visible = pose.Alpha > 0f;
        card.Label.Visible = pose.Scale >= .70f;
        card.Accent.Visible = pose.Scale > .9f;
    }

    private static void ApplyInterpolatedPose(CarouselCard card, CarouselPose from, CarouselPose to, float progress)
    {
        card.X = (int)Round(Lerp(from.X, to.X, progress));
        card.Y = (int)Round(Lerp(from.Y, to.Y, progress));
        var scale = Lerp(from.Scale, to.Scale, progress);
        card.Scale = new Vector2(scale);
        card.Alpha = Lerp(from.Alpha, to.Alpha, progress);
        // The interpolated thresholds sit slightly below the resting ones (.70 and .9). A card
        // growing toward the side scale of .7 therefore shows its label once it passes .64.
        card.Label.Visible = scale >= .64f;
        card.Accent.Visible = scale >= .86f;
    }

    private static float Lerp(float from, float to, float progress) => from + (to - from) * progress;

    private void SetCenterPortrait()
    {
        // The method resets _lastFrame, so the next frame handler assigns an animated texture to
        // the new center portrait.
        _centerPortrait = _cards.FirstOrDefault(card => card.Index == CurrentCharacterIndex)?.Portrait;
        _lastFrame = -1;
    }

    private void AnimateSelection()
    {
        if (_centerPortrait == null || SelectedClass == null || Stage == null)
        {
            return;
        }

        // The frame alternates between 1 and 2 every 300 ms: TotalMs 0–299 gives 1 and 300–599
        // gives 2.
        var frame = 1 + (int)(Stage.GameTime.TotalMs / 300) % 2;
        if (frame == _lastFrame)
        {
            return;
        }

        _centerPortrait.ChangeTexture(ClassPortraitTexture.Get(SelectedClass.Type, frame));
        _lastFrame = frame;
    }

    private readonly record struct CarouselPose(float X, float Y, float Scale, float Alpha);
    private sealed record CardMotion(CarouselCard Card, CarouselPose From, CarouselPose To);

    /// <summary>
    /// The method returns the shortest signed distance around the ring. With 5 types (half 2),
    /// index 4 against selected 0 gives 4 - 5 = -1. With 4 types, the opposite card stays at +2 or
    /// -2 depending on which side the subtraction lands.
    /// </summary>
    private int RelativeOffset(int index, int selectedIndex)
    {
        var delta = index - selectedIndex;
        var half = _types.Length / 2;
        if (delta > half)
        {
            delta -= _types.Length;
        }
        else if (delta < -half)
        {
            delta += _types.Length;
        }

        return delta;
    }

    private int Wrap(int index) => ((index % _types.Length) + _types.Length) % _types.Length;

    /// <summary>
    /// A single card contains a centered portrait, a name label and an accent bar, and clicking it
    /// invokes the supplied select callback.
    /// </summary>
    private sealed class CarouselCard : Container
    {
        public int Index { get; }
        public ObjectRect Portrait { get; }
        public SimpleText Label { get; }
        public ColorRect Accent { get; }

        public CarouselCard(int index, ushort type, Action select)
            : base(new ContainerConfig { Width = CardWidth, Height = CardHeight })
        {
            Index = index;
            Portrait = AddChild(new ObjectRect(new ObjectRectConfig
            {
                Texture = ClassPortraitTexture.Get(type),
                Width = 104,
                Height = 104,
                X = CardWidth / 2,
                Y = 70,
                Anchor = UiAnchor.Center,
                GlowEnabled = false,
            }));
            Label = MenuUi.Text(this, ObjectLibrary.TypeToObjectProps[type].DisplayName, CardWidth / 2, 152, 20, 0xFFFFFF, UiAnchor.Center, 140);
            Accent = MenuUi.Rect(this, 46, 177, 56, 3, 0xB52D2D);
            MouseEnabled = true;
            AddEventListener<MouseEvent>(MouseEvent.LeftClick, select);
        }
    }
}
