using System;
using System.Collections.Generic;
using System.IO;
using StbTrueTypeSharp;

namespace Placeholders
{
    /// <summary>
    /// A font baked into one texture, in the shape SpriteFontReader reads it.
    /// </summary>
    class BakedFont
    {
        public int Width;
        public int Height;
        /// <summary>RGBA bytes, premultiplied white.</summary>
        public byte[] Pixels;
        /// <summary>Per character: x, y, width, height of the glyph in the texture.</summary>
        public List<int[]> Glyphs = new List<int[]>();
        /// <summary>Per character: x, y offset from the line top, advance, line height.</summary>
        public List<int[]> Cropping = new List<int[]>();
        public List<char> Characters = new List<char>();
        /// <summary>Per character: left bearing, glyph width, right bearing.</summary>
        public List<float[]> Kerning = new List<float[]>();
        public int LineSpacing;
        public char DefaultCharacter = '?';
    }

    static class FontBaker
    {
        private const int TextureWidth = 512;

        /// <summary>
        /// Bakes the printable ASCII characters (32..126), the only ones the code draws, at the
        /// given pixel height (ascent minus descent).
        /// </summary>
        public static unsafe BakedFont Bake(string ttfPath, int pixelHeight)
        {
            StbTrueType.stbtt_fontinfo info = StbTrueType.CreateFont(File.ReadAllBytes(ttfPath), 0);
            float scale = StbTrueType.stbtt_ScaleForPixelHeight(info, pixelHeight);
            int ascent, descent, lineGap;
            StbTrueType.stbtt_GetFontVMetrics(info, &ascent, &descent, &lineGap);
            int baseline = (int)Math.Round(ascent * scale);

            var font = new BakedFont();
            font.LineSpacing = (int)Math.Round((ascent - descent + lineGap) * scale);

            // First pass: boxes and a simple row packing with one pixel of padding.
            var boxes = new List<int[]>();
            int x = 1, y = 1, rowHeight = 0;
            for (int c = 32; c <= 126; c++)
            {
                int x0, y0, x1, y1, advance, bearing;
                StbTrueType.stbtt_GetCodepointBitmapBox(info, c, scale, scale, &x0, &y0, &x1, &y1);
                StbTrueType.stbtt_GetCodepointHMetrics(info, c, &advance, &bearing);
                int w = x1 - x0, h = y1 - y0;
                if (x + w + 1 > TextureWidth)
                {
                    x = 1;
                    y += rowHeight + 1;
                    rowHeight = 0;
                }

                int adv = (int)Math.Round(advance * scale);
                font.Characters.Add((char)c);
                font.Glyphs.Add(new[] { x, y, w, h });
                font.Cropping.Add(new[] { 0, baseline + y0, adv, font.LineSpacing });
                font.Kerning.Add(new float[] { x0, w, adv - x0 - w });
                boxes.Add(new[] { c, x, y, w, h });
                x += w + 1;
                rowHeight = Math.Max(rowHeight, h);
            }

            font.Width = TextureWidth;
            font.Height = y + rowHeight + 1;
            font.Pixels = new byte[font.Width * font.Height * 4];

            // Second pass: render each glyph's coverage and spread it to premultiplied RGBA.
            foreach (int[] b in boxes)
            {
                if (b[3] == 0 || b[4] == 0)
                {
                    continue;
                }

                var coverage = new byte[b[3] * b[4]];
                fixed (byte* p = coverage)
                {
                    StbTrueType.stbtt_MakeCodepointBitmap(info, p, b[3], b[4], b[3], scale, scale, b[0]);
                }

                for (int row = 0; row < b[4]; row++)
                {
                    for (int col = 0; col < b[3]; col++)
                    {
                        byte a = coverage[row * b[3] + col];
                        int i = ((b[2] + row) * font.Width + b[1] + col) * 4;
                        font.Pixels[i] = a;
                        font.Pixels[i + 1] = a;
                        font.Pixels[i + 2] = a;
                        font.Pixels[i + 3] = a;
                    }
                }
            }

            return font;
        }
    }
}
