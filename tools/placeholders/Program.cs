/*
 * Reads an asset list and writes one placeholder XNB per entry under the output folder, choosing
 * the Xnb writer by the entry's first field. Blank lines and lines starting with # are skipped,
 * and an unknown kind stops the run with an exception. Fonts are baked from a fixed font file
 * first, and songs also get silent.ogg copied beside them.
 */
using System;
using System.Globalization;
using System.IO;

namespace Placeholders
{
    /// <summary>
    /// Writes a blank placeholder XNB for every asset in a plain list (assets.txt), so the game's
    /// ContentManager finds everything it loads. Usage: Placeholders OUTPUT_CONTENT_FOLDER [LIST]
    /// </summary>
    static class Program
    {
        private const string FontFile = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Placeholders OUTPUT_CONTENT_FOLDER [ASSET_LIST]");
                // Exit code 2 marks a usage error; a finished run returns 0.
                return 2;
            }

            string output = args[0];
            // The default list and silent.ogg are looked up beside the executable, not in the
            // working directory.
            string list = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "assets.txt");
            string silentOgg = Path.Combine(AppContext.BaseDirectory, "silent.ogg");
            int count = 0;

            foreach (string raw in File.ReadAllLines(list))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                // kind, asset path under Content (no extension), then the kind's own numbers
                string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                // For example, "texture ui/button 64 32" becomes OUTPUT/ui/button.xnb, with the
                // slash turned into the platform's separator.
                string file = Path.Combine(output, fields[1].Replace('/', Path.DirectorySeparatorChar)) + ".xnb";
                Directory.CreateDirectory(Path.GetDirectoryName(file));

                switch (fields[0])
                {
                    case "texture":
                        // The optional fifth field is passed on, or null when absent.
                        Xnb.WriteTexture(file, fields[1], int.Parse(fields[2]), int.Parse(fields[3]), fields.Length > 4 ? fields[4] : null);
                        break;
                    case "font":
                        Xnb.WriteFont(file, FontBaker.Bake(FontFile, int.Parse(fields[2])));
                        break;
                    case "sound":
                        Xnb.WriteSound(file);
                        break;
                    case "song":
                        // The song's XNB names its media file relative to itself.
                        string media = Path.GetFileName(fields[1]) + ".ogg";
                        Xnb.WriteSong(file, media);
                        // Overwrite is on so a rerun replaces the earlier copy.
                        File.Copy(silentOgg, Path.Combine(Path.GetDirectoryName(file), media), true);
                        break;
                    case "model":
                        bool isStatic = fields[2] == "static", opens = fields[2] == "opens";
                        // An optional "static" or "opens" flag shifts the four numbers by one:
                        // "model door opens 1 2 3 4" gives at = 3, reading fields 3 to 6.
                        int at = isStatic || opens ? 3 : 2;
                        // Invariant culture makes "1.5" parse the same under any locale.
                        Xnb.WriteModel(file, fields[1], isStatic, opens, float.Parse(fields[at], CultureInfo.InvariantCulture), float.Parse(fields[at + 1], CultureInfo.InvariantCulture),
                            float.Parse(fields[at + 2], CultureInfo.InvariantCulture), float.Parse(fields[at + 3], CultureInfo.InvariantCulture), fields.Length > at + 4 ? fields[at + 4] : null);
                        break;
                    default:
                        throw new InvalidDataException("unknown asset kind in " + list + ": " + line);
                }
                count++;
            }

            Console.WriteLine("placeholders: " + count + " assets written to " + output);
            return 0;
        }
    }
}
