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

        private static void Write(string file, string[] readers, Action<BinaryWriter> body, int sharedResources = 0)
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
                writer.Write7BitEncodedInt(sharedResources);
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
        /// One bone and one mesh: a box of the given size, centred on the origin in X and Z, from
        /// lift to lift + height in Y (only its top face when the height is 0). Each face has its
        /// own normal, texture corners and a grey vertex colour (top brightest) so the faces stay
        /// apart under the game's strong ambient light; the BasicEffect takes a flat diffuse colour
        /// from the name. Unless static (Tag null), the Tag is a ModelData whose
        /// ModelAnimationClips holds "Take 001": two keyframes of the only bone, at 0 and 1 second,
        /// so a tile's animation runs for one second and completes; both are identity, or, when
        /// the model opens (a door), the second sinks it by its height into the floor.
        /// </summary>
        public static void WriteModel(string file, string name, bool isStatic, bool opens, float width, float height, float depth, float lift, string rgb)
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
                Content + "VertexBufferReader",
                Content + "VertexDeclarationReader",
                Content + "IndexBufferReader",
                Content + "BasicEffectReader",
            };

            float[] half = { width / 2, height / 2, depth / 2 };
            float[] centre = { 0, lift + height / 2, 0 };
            // Faces: outward normal axis and sign, then the two in-plane axes u, v with u x v = normal.
            int[][] faces =
            {
                new[] { 1, 1, 2, 0 }, new[] { 1, -1, 0, 2 },
                new[] { 0, 1, 1, 2 }, new[] { 0, -1, 2, 1 },
                new[] { 2, 1, 0, 1 }, new[] { 2, -1, 1, 0 },
            };
            int faceCount = height == 0 ? 1 : faces.Length;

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
                // one mesh: name, parent bone (1-based), bounding sphere, no tag
                w.Write(1);
                w.Write7BitEncodedInt(2);
                w.Write("box");
                w.Write((byte)1);
                w.Write(centre[0]);
                w.Write(centre[1]);
                w.Write(centre[2]);
                w.Write((float)Math.Sqrt(half[0] * half[0] + half[1] * half[1] + half[2] * half[2]));
                w.Write7BitEncodedInt(0);
                // one part: vertex offset, vertex count, start index, triangles, no tag, then the
                // shared vertex buffer, index buffer and effect (1-based)
                w.Write(1);
                w.Write(0);
                w.Write(faceCount * 4);
                w.Write(0);
                w.Write(faceCount * 2);
                w.Write7BitEncodedInt(0);
                w.Write7BitEncodedInt(1);
                w.Write7BitEncodedInt(2);
                w.Write7BitEncodedInt(3);
                // root bone reference (1-based), then the Tag
                w.Write((byte)1);
                if (isStatic)
                {
                    w.Write7BitEncodedInt(0);
                }
                else
                {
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
                        WriteIdentity(w, opens && time > TimeSpan.Zero ? -height : 0);
                    }
                }

                // Shared resource 1, the vertex buffer: its declaration (stride 36: position,
                // normal, texture, colour), the vertex count, the vertices.
                w.Write7BitEncodedInt(11);
                w.Write(36);
                w.Write(4);
                foreach (int[] element in new[] { new[] { 0, 2, 0 }, new[] { 12, 2, 3 }, new[] { 24, 1, 2 }, new[] { 32, 4, 1 } })
                {
                    // offset, VertexElementFormat, VertexElementUsage, usage index
                    w.Write(element[0]);
                    w.Write(element[1]);
                    w.Write(element[2]);
                    w.Write(0);
                }
                w.Write((uint)(faceCount * 4));
                for (int f = 0; f < faceCount; f++)
                {
                    int axis = faces[f][0], sign = faces[f][1], u = faces[f][2], v = faces[f][3];
                    byte shade = (byte)(axis == 1 ? (sign > 0 ? 255 : 128) : axis == 0 ? 205 : 166);
                    foreach (int[] corner in new[] { new[] { -1, -1 }, new[] { 1, -1 }, new[] { 1, 1 }, new[] { -1, 1 } })
                    {
                        var position = new float[3];
                        var normal = new float[3];
                        position[axis] = sign * half[axis];
                        position[u] = corner[0] * half[u];
                        position[v] = corner[1] * half[v];
                        normal[axis] = sign;
                        for (int i = 0; i < 3; i++)
                        {
                            w.Write(position[i] + centre[i]);
                        }
                        for (int i = 0; i < 3; i++)
                        {
                            w.Write(normal[i]);
                        }
                        w.Write((corner[0] + 1) / 2f);
                        w.Write((1 - corner[1]) / 2f);
                        w.Write(new[] { shade, shade, shade, (byte)255 });
                    }
                }

                // Shared resource 2, the index buffer: 16 bits, its size in bytes, then two
                // triangles a face, clockwise seen from outside (the game culls counterclockwise).
                w.Write7BitEncodedInt(13);
                w.Write(true);
                w.Write(faceCount * 6 * 2);
                for (int f = 0; f < faceCount; f++)
                {
                    foreach (int i in new[] { 0, 2, 1, 0, 3, 2 })
                    {
                        w.Write((ushort)(f * 4 + i));
                    }
                }

                // Shared resource 3, the BasicEffect: no texture, diffuse, emissive, specular
                // colours, specular power, alpha, vertex colours on.
                byte[] colour = ColourOf(name, rgb);
                w.Write7BitEncodedInt(14);
                w.Write(string.Empty);
                w.Write(colour[0] / 255f);
                w.Write(colour[1] / 255f);
                w.Write(colour[2] / 255f);
                for (int i = 0; i < 6; i++)
                {
                    w.Write(0f);
                }
                w.Write(16f);
                w.Write(1f);
                w.Write(true);
            }, 3);
        }

        /// <summary>
        /// The identity matrix, or a move along Y by the given distance.
        /// </summary>
        private static void WriteIdentity(BinaryWriter w, float moveY = 0)
        {
            for (int i = 0; i < 16; i++)
            {
                w.Write(i == 13 ? moveY : i % 5 == 0 ? 1f : 0f);
            }
        }
    }
}
