using System;
using System.IO;
using System.Text;

namespace Placeholders
{
    /// <summary>
    /// Writes uncompressed MonoGame XNB files: "XNB", platform 'd', version 5, flags 0, total size,
    /// the list of type readers, no shared resources, then the object. A reference-typed object
    /// starts with its reader's 1-based index in that list (0 would be null); a value-typed member
    /// of a list, dictionary or reflected class is written raw.
    /// </summary>
    static class Xnb
    {
        private const string Content = "Microsoft.Xna.Framework.Content.";
        private const string Modelling = "Sylelin.Phone.XNA.Game.Modelling.";
        private const string Library = ", Sylelin.Phone.XNA.Game";

        /// <summary>
        /// A generic reader's name, e.g. ListReader`1[[System.Char, System.Private.CoreLib]].
        /// </summary>
        private static string Generic(string reader, params string[] types)
        {
            return Content + reader + "`" + types.Length + "[[" + string.Join("],[", types) + "]]";
        }

        private static void Write(string file, string[] readers, Action<BinaryWriter> body)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(Encoding.ASCII.GetBytes("XNBd"));
                writer.Write((byte)5);
                writer.Write((byte)0);
                writer.Write(0);
                writer.Write7BitEncodedInt(readers.Length);
                foreach (string reader in readers)
                {
                    writer.Write(reader);
                    writer.Write(0);
                }
                writer.Write7BitEncodedInt(0);
                body(writer);

                writer.Flush();
                byte[] bytes = stream.ToArray();
                BitConverter.GetBytes(bytes.Length).CopyTo(bytes, 6);
                File.WriteAllBytes(file, bytes);
            }
        }

        /// <summary>
        /// A flat colour: the given RRGGBB (opaque) or RRGGBBAA, or else an opaque one that stays
        /// the same for the same asset name on every build. Pixels are premultiplied, as MonoGame
        /// draws them.
        /// </summary>
        private static byte[] ColourOf(string name, string rgba)
        {
            if (rgba != null)
            {
                uint value = Convert.ToUInt32(rgba.Length == 6 ? rgba + "FF" : rgba, 16);
                uint a = value & 0xFF;
                return new byte[] { (byte)((value >> 24) * a / 255), (byte)((value >> 16 & 0xFF) * a / 255), (byte)((value >> 8 & 0xFF) * a / 255), (byte)a };
            }


            uint hash = 2166136261;
            foreach (char c in name)
            {
                hash = (hash ^ c) * 16777619;
            }
            return new byte[] { (byte)(48 + (hash & 0xFF) % 176), (byte)(48 + (hash >> 8 & 0xFF) % 176), (byte)(48 + (hash >> 16 & 0xFF) % 176), 255 };
        }

        // Texture2DReader body: SurfaceFormat.Color (0), width, height, one level, its RGBA bytes.
        private static void TextureBody(BinaryWriter w, int width, int height, byte[] pixels)
        {
            w.Write(0);
            w.Write(width);
            w.Write(height);
            w.Write(1);
            w.Write(pixels.Length);
            w.Write(pixels);
        }

        public static void WriteTexture(string file, string name, int width, int height, string rgba)
        {
            byte[] colour = ColourOf(name, rgba);
            var pixels = new byte[width * height * 4];
            for (int i = 0; i < pixels.Length; i += 4)
            {
                Array.Copy(colour, 0, pixels, i, 4);
            }

            Write(file, new[] { Content + "Texture2DReader" }, w =>
            {
                w.Write7BitEncodedInt(1);
                TextureBody(w, width, height, pixels);
            });
        }

        public static void WriteFont(string file, BakedFont font)
        {
            string[] readers =
            {
                Content + "SpriteFontReader",
                Content + "Texture2DReader",
                Generic("ListReader", "Microsoft.Xna.Framework.Rectangle, MonoGame.Framework"),
                Content + "RectangleReader",
                Generic("ListReader", "System.Char, System.Private.CoreLib"),
                Content + "CharReader",
                Generic("ListReader", "Microsoft.Xna.Framework.Vector3, MonoGame.Framework"),
                Content + "Vector3Reader",
            };

            Write(file, readers, w =>
            {
                w.Write7BitEncodedInt(1);
                w.Write7BitEncodedInt(2);
                TextureBody(w, font.Width, font.Height, font.Pixels);
                foreach (var rectangles in new[] { font.Glyphs, font.Cropping })
                {
                    w.Write7BitEncodedInt(3);
                    w.Write(rectangles.Count);
                    foreach (int[] r in rectangles)
                    {
                        w.Write(r[0]);
                        w.Write(r[1]);
                        w.Write(r[2]);
                        w.Write(r[3]);
                    }
                }
                w.Write7BitEncodedInt(5);
                w.Write(font.Characters.Count);
                foreach (char c in font.Characters)
                {
                    w.Write(c);
                }
                w.Write(font.LineSpacing);
                w.Write(0f);
                w.Write7BitEncodedInt(7);
                w.Write(font.Kerning.Count);
                foreach (float[] k in font.Kerning)
                {
                    w.Write(k[0]);
                    w.Write(k[1]);
                    w.Write(k[2]);
                }
                w.Write(true);
                w.Write(font.DefaultCharacter);
            });
        }

        /// <summary>
        /// A tenth of a second of silence, 16-bit PCM mono at 22050 Hz.
        /// </summary>
        public static void WriteSound(string file)
        {
            const int rate = 22050, samples = rate / 10;
            Write(file, new[] { Content + "SoundEffectReader" }, w =>
            {
                w.Write7BitEncodedInt(1);
                // WAVEFORMATEX: format tag (PCM), channels, rate, bytes per second, block align,
                // bits per sample, extra size.
                w.Write(18);
                w.Write((short)1);
                w.Write((short)1);
                w.Write(rate);
                w.Write(rate * 2);
                w.Write((short)2);
                w.Write((short)16);
                w.Write((short)0);
                w.Write(samples * 2);
                w.Write(new byte[samples * 2]);
                w.Write(0);
                w.Write(samples);
                w.Write(samples * 1000 / rate);
            });
        }

        /// <summary>
        /// Names a media file beside the XNB and gives its length in milliseconds.
        /// </summary>
        public static void WriteSong(string file, string media)
        {
            Write(file, new[] { Content + "SongReader", Content + "Int32Reader" }, w =>
            {
                w.Write7BitEncodedInt(1);
                w.Write(media);
                w.Write7BitEncodedInt(2);
                w.Write(1000);
            });
        }

        /// <summary>
        /// One bone and no mesh. Unless static (Tag null), the Tag is a ModelData whose
        /// ModelAnimationClips holds "Take 001": two keyframes of the only bone, at 0 and 1 second,
        /// both identity, so a tile's animation runs for one second and completes.
        /// </summary>
        public static void WriteModel(string file, bool isStatic)
        {
            string[] readers =
            {
                Content + "ModelReader",
                Content + "StringReader",
                Generic("ReflectiveReader", Modelling + "ModelData" + Library),
                Generic("DictionaryReader", "System.String, System.Private.CoreLib", Modelling + "ModelAnimationClip" + Library),
                Generic("ReflectiveReader", Modelling + "ModelAnimationClip" + Library),
                Content + "TimeSpanReader",
                Generic("ListReader", Modelling + "ModelKeyframe" + Library),
                Generic("ReflectiveReader", Modelling + "ModelKeyframe" + Library),
                Content + "Int32Reader",
                Content + "MatrixReader",
            };

            Write(file, readers, w =>
            {
                w.Write7BitEncodedInt(1);
                // bones: count, then name and transform of each, then parent and children
                w.Write(1u);
                w.Write7BitEncodedInt(2);
                w.Write("root");
                WriteIdentity(w);
                w.Write((byte)0);
                w.Write(0u);
                // no meshes, root bone reference (1-based), then the Tag
                w.Write(0);
                w.Write((byte)1);
                if (isStatic)
                {
                    w.Write7BitEncodedInt(0);
                    return;
                }

                // ModelData: ModelAnimationClips
                w.Write7BitEncodedInt(3);
                w.Write7BitEncodedInt(4);
                w.Write(1);
                w.Write7BitEncodedInt(2);
                w.Write("Take 001");
                // ModelAnimationClip: Duration, Keyframes
                w.Write7BitEncodedInt(5);
                w.Write(TimeSpan.FromSeconds(1).Ticks);
                w.Write7BitEncodedInt(7);
                w.Write(2);
                foreach (TimeSpan time in new[] { TimeSpan.Zero, TimeSpan.FromSeconds(1) })
                {
                    // ModelKeyframe: Bone, Time, Transform
                    w.Write7BitEncodedInt(8);
                    w.Write(0);
                    w.Write(time.Ticks);
                    WriteIdentity(w);
                }
            });
        }

        private static void WriteIdentity(BinaryWriter w)
        {
            for (int i = 0; i < 16; i++)
            {
                w.Write(i % 5 == 0 ? 1f : 0f);
            }
        }
    }
}
