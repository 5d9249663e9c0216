/*
 * Draws a string as one text child per visible character, placed side by side, each with a colour
 * taken from a start, middle and end gradient. Build runs once from the constructor and lays out
 * the glyphs; the kept glyph list is then what the per-frame handler recolours when animation is
 * on. The animated colours come from a looping gradient that uses only the start and middle
 * colours. Colours are plain 24-bit RGB values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Graphics;

namespace RenlaLio.Ui.Components.Elements
{
    public sealed class GradientText : Sprite
    {
        private readonly string _text;
        private readonly float _fontSize;
        private readonly FontType _fontType;
        private readonly FontFamilyType _fontFamily;
        private readonly float _outlineThickness;
        private readonly uint _outlineColor;
        private readonly uint _startColor;
        private readonly uint _middleColor;
        private readonly uint _endColor;
        /// <summary>
        /// Holds only the glyphs that were drawn, so whitespace has no entry here.
        /// </summary>
        private readonly List<SimpleText> _glyphs = new List<SimpleText>();
        /// <summary>
        /// Starts at construction and never resets, so the animation phase is measured from when
        /// the text was created.
        /// </summary>
        private readonly Stopwatch _animation = Stopwatch.StartNew();

        public GradientText(
            string text,
            uint startColor,
            uint middleColor,
            uint endColor,
            float fontSize,
            FontType fontType,
            float outlineThickness = 0f,
            uint outlineColor = 0x000000,
            FontFamilyType fontFamily = default,
            bool animate = true)
        {
            _text = text ?? "";
            _fontSize = fontSize;
            _fontType = fontType;
            _fontFamily = fontFamily;
            _outlineThickness = outlineThickness;
            _outlineColor = outlineColor;
            _startColor = startColor;
            _middleColor = middleColor;
            _endColor = endColor;

            Build(startColor, middleColor, endColor);

            if (animate)
                AddEventListener(Event.EnterFrame, OnFrameEnter);
        }

        private void Build(uint startColor, uint middleColor, uint endColor)
        {
            int x = 0;
            // Positions are spread over character indices with whitespace included; Math.Max keeps
            // a single character from dividing by zero.
            int denominator = Math.Max(1, _text.Length - 1);

            for (int i = 0; i < _text.Length; i++)
            {
                // Whitespace only moves the pen and makes no glyph.
                if (char.IsWhiteSpace(_text[i]))
                {
                    x += GetSpaceWidth();
                    continue;
                }

                // For "Hi!", the denominator is 2, so the amounts are 0, 0.5 and 1, giving the
                // start, middle and end colours.
                uint color = GetColor(startColor, middleColor, endColor, i / (float)denominator);
                SimpleText glyph = new SimpleText(new TextConfig
                {
                    Text = _text[i].ToString(),
                    FontSize = _fontSize,
                    FontType = _fontType,
                    FontFamily = _fontFamily,
                    Color = color,
                    OutlineThickness = _outlineThickness,
                    OutlineColor = _outlineColor,
                });
                glyph.X = x;
                AddChild(glyph);
                _glyphs.Add(glyph);

                // Each glyph's measured width sets the next one's X, so the layout follows the
                // font's proportional widths.
                x += glyph.Width;
            }
        }

        private int GetSpaceWidth()
        {
            // About a third of the font size, at least 4 px; size 20 gives 7.
            return Math.Max(4, (int)Math.Round(_fontSize * 0.35f));
        }

        private void OnFrameEnter()
        {
            if (_glyphs.Count == 0)
                return;

            // Runs from 0 to 1 every 1/0.65, about 1.54 seconds.
            float offset = (float)(_animation.Elapsed.TotalSeconds * 0.65 % 1.0);
            int denominator = Math.Max(1, _glyphs.Count - 1);

            for (int i = 0; i < _glyphs.Count; i++)
            {
                // Here the spread is over glyph indices, so it can differ from Build's
                // whitespace-inclusive spread. Wrapping past 1 starts the cycle again at 0.
                float amount = (i / (float)denominator + offset) % 1f;
                _glyphs[i].SetColor(GetLoopColor(_startColor, _middleColor, _endColor, amount));
            }
        }

        private static uint GetColor(uint startColor, uint middleColor, uint endColor, float amount)
        {
            if (amount < 0.5f)
                return LerpColor(startColor, middleColor, amount * 2f);

            return LerpColor(middleColor, endColor, (amount - 0.5f) * 2f);
        }

        /// <summary>
        /// Goes from start to middle and back to start, so wrapping from 1 to 0 causes no colour
        /// jump.
        /// </summary>
        private static uint GetLoopColor(uint startColor, uint middleColor, uint endColor, float amount)
        {
            if (amount < 0.5f)
                return LerpColor(startColor, middleColor, amount * 2f);

            return LerpColor(middleColor, startColor, (amount - 0.5f) * 2f);
        }

        /// <summary>
        /// Reads only the low 24 bits; a higher byte is dropped. For 0xFF0000 to 0x0000FF at 0.5,
        /// red and blue both round to 128, giving 0x800080.
        /// </summary>
        private static uint LerpColor(uint from, uint to, float amount)
        {
            byte fromR = (byte)((from >> 16) & 0xFF);
            byte fromG = (byte)((from >> 8) & 0xFF);
            byte fromB = (byte)(from & 0xFF);
            byte toR = (byte)((to >> 16) & 0xFF);
            byte toG = (byte)((to >> 8) & 0xFF);
            byte toB = (byte)(to & 0xFF);

            byte r = (byte)Math.Round(fromR + (toR - fromR) * amount);
            byte g = (byte)Math.Round(fromG + (toG - fromG) * amount);
            byte b = (byte)Math.Round(fromB + (toB - fromB) * amount);

            return ((uint)r << 16) | ((uint)g << 8) | b;
        }
    }
}
