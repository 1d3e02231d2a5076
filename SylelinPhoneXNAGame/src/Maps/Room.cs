/*
 * Holds a 60 by 60 grid of 50-unit tiles, stored column by column so tile (x, y) sits at index x *
 * 60 + y, along with the operations run on it. Load and ParseEntity turn '^'-separated,
 * '|'-delimited text into tiles, and Save writes the same format back; an optional second stream
 * carries one character per minimap cell. After loading, InitTileCoordinates must run to give
 * tiles their collision rectangles before TilesCheck can test them. The room also sorts occupants
 * into 500-unit zones, spreads entity lights onto nearby tiles, marks explored minimap cells, and
 * fills TileChaseValue with a bounded depth-first flood from a target tile.
 */
using System.Globalization;
using Microsoft.Xna.Framework;
using System.IO;
using Microsoft.Xna.Framework.Audio;
using Sylelin.Phone.XNA.Game.Audio;
using Sylelin.Phone.XNA.Game.Modelling;

namespace Sylelin.Phone.XNA.Game.Maps
{
    /// <summary>
    /// Many methods index Tiles with a fixed 60 rather than with Tiles.Length, so Tiles is expected
    /// to hold 3600 entries in the layout that Load, GetDefaultRoom and AddTemplateBlock produce.
    /// </summary>
    public class Room
    {
        /// <summary>
        /// Raised by FireSoundRequired with a tile's first animation frame and its V3Position; when
        /// there is no subscriber, nothing happens.
        /// </summary>
        public event SoundRequiredDelegate RoomSoundRequired;

        public int X;
        public int Y;
        public bool Visited;
        public TileEntity[] Tiles;
        public Zone[] Zones;
        /// <summary>
        /// One entry per tile in the same x * 60 + y layout, where 1 marks a cell revealed by
        /// UpdateMapState. It stays null unless Load gets a minimap stream or a caller assigns it,
        /// and UpdateMapState needs it to be set.
        /// </summary>
        public int[] MinimapState;
        /// <summary>
        /// Tile coordinates from the last UpdateMapState call. Both start at 0, so a first call for
        /// (0, 0) returns early and marks nothing.
        /// </summary>
        public int LastMapX;
        public int LastMapY;
        public bool IsMuted;
        private int[] Stack;

        /// <summary>
        /// Only GetTileAtBlock and GetTileAtPosition read these. ParseEntity, InitTileCoordinates
        /// and GetDefaultRoom use a fixed 50, so changing these fields alone does not resize tiles.
        /// </summary>
        public float TilesWidth = 50;
        public float TilesHeight = 50;
        public Vector2 Scroll = new Vector2(0, 0);
        public int MaxEnemies = 10;
        /// <summary>
        /// Six zones of 500 units cover 3000 units, the width of 60 tiles of 50 units, which is why
        /// ZonesSize is 6 * 6 = 36 with ZoneCols 6.
        /// </summary>
        public int ZoneWidth = 500;
        public int ZonesSize = 36;
        public int ZoneCols = 6;
        public string SourceFile = string.Empty;
        /// <summary>
        /// Half the side of the square that UpdateMapState reveals around the given tile.
        /// </summary>
        public int AutomapSize = 4;
        /// <summary>
        /// Target of the last FloodSearch; -1 means no search has run yet. The Prev pair keeps the
        /// target from before that one.
        /// </summary>
        public int LastFloodX = -1;
        public int LastFloodY = -1;
        public int PrevLastFloodY = -1;
        public int PrevLastFloodX = -1;

        public TileEntity GetTileAtPosition(Vector2 vector)
        {
            return this.GetTileAtPosition(vector.X, vector.Y);
        }

        /// <summary>
        /// Uses X and Z of the 3D position as the map's x and y, as ApplyLights does.
        /// </summary>
        public TileEntity GetTileAtPosition(Vector3 vector)
        {
            return this.GetTileAtPosition(vector.X, vector.Z);
        }

        /// <summary>
        /// ORs the TileType of each tile whose BoundingRect intersects rectangle into one value,
        /// which stays Empty when none does. BoundingRect must already have been set by
        /// InitTileCoordinates.
        /// </summary>
        public TileBlockType TilesCheck(float x, float y, Rectangle rectangle)
        {
            var result = TileBlockType.Empty;

            var left = x - 100.0f;
            var right = x + 100.0f;
            var up = y - 100.0f;
            var down = y + 100.0f;

            for (int i = 0; i < Tiles.Length; i++)
            {
                var currentTile = Tiles[i];

                // Cheap pre-filter on the tile's top-left corner: a tile more than 100 units from
                // (x, y) on either axis is never tested, even if the rectangle would reach it.
                if (currentTile.Position.X < left
                    || currentTile.Position.X > right
                    || currentTile.Position.Y < up
                    || currentTile.Position.Y > down) continue;

                if (!rectangle.Intersects(currentTile.BoundingRect)) continue;

                result |= currentTile.TileType;
            }

            return result;
        }

        /// <summary>
        /// Builds each tile's collision rectangle from its Position and then its matrices. Run it
        /// after loading or changing tiles and before TilesCheck. Every entry of Tiles must be
        /// non-null.
        /// </summary>
        public void InitTileCoordinates()
        {
            for (int i = 0; i < Tiles.Length; i++)
            {
                if (Tiles[i].BoundingRectShrink == 0)
                {
                    Tiles[i].BoundingRect = new Rectangle((int)Tiles[i].Position.X, (int)Tiles[i].Position.Y, 50, 50);
                }
                else
                {
                    // A nonzero BoundingRectShrink is the side of a square anchored at the tile's
                    // bottom-right corner. With 30, shrink is 20, so the rectangle starts at (x +
                    // 20, y + 20) and is 30 by 30.
                    var shrink = 50 - (int)Tiles[i].BoundingRectShrink;
                    Tiles[i].BoundingRect = new Rectangle((int)Tiles[i].Position.X + shrink, (int)Tiles[i].Position.Y + shrink, 50 - shrink, 50 - shrink);
                }
				
				// Tiles of type Nothing get a rectangle but no matrices.
				if(Tiles[i].TileType!=TileBlockType.Nothing)
                {
                    Tiles[i].UpdateMatrices(this);
                }
            }
        }

        /// <summary>
        /// Finds the tile whose interior strictly contains (x, y) by checking the 2 by 2 block of
        /// tiles that starts one tile up and left of the point's cell. Negative input gives null.
        /// </summary>
        public TileEntity GetTileAtBlock(float x, float y)
        {
            if (x < 0 || y < 0) return null;

            // Math.Round returns a double, so the division stays fractional and the cast
            // truncates. For x = 120 this gives 2.4 - 1 = 1.4, so columns 1 and 2 are checked, and
            // column 2 covers 100 to 150.
            var blockx = (int)(System.Math.Round(x) / TilesWidth - 1);
            var blocky = (int)(System.Math.Round(y) / TilesHeight - 1);
            var endx = blockx + 2;
            var endy = blocky + 2;

            TileEntity tile = null;
            for (int i = blockx; i < endx; i++)
            {
                for (int j = blocky; j < endy; j++)
                {
                    // blockx or blocky is -1 for a coordinate under 0.5, so both bounds are checked.
                    if (i >= 60 || j >= 60 || i < 0 || j < 0) continue;
                    tile = Tiles[i * 60 + j];
                    if ((tile.Position.X < x && tile.Position.Y < y) &&
                        (tile.Position.X + TilesWidth) > x && (tile.Position.Y + TilesHeight) > y)
                    {
                        return tile;
                    }
                }
            }

            // When no tile strictly contains the point, the last tile examined is returned rather
            // than null. For (100, 100), on a tile corner, neither column 1 nor column 2 matches
            // because the bounds are strict, so Tiles[2 * 60 + 2] comes back.
            return tile;
        }

        /// <summary>
        /// Direct lookup by dividing by the tile size. The cast truncates toward zero, so a
        /// slightly negative coordinate such as x = -10 gives -0.2 and maps to column 0 rather than
        /// null.
        /// </summary>
        public TileEntity GetTileAtPosition(float x, float y)
        {
            var tilex = (int)(x / TilesWidth);
            var tiley = (int)(y / TilesHeight);
            var index = (tilex * 60) + tiley;
            // A y outside the column gives null, so it does not wrap into the next column.
            if (index < 0 || index >= Tiles.Length || tiley < 0 || tiley >= 60) return null;
            return Tiles[(tilex * 60) + tiley];
        }

        /// <summary>
        /// There is no bounds check: tilex and tiley must both be in 0 to 59, or the index can land
        /// on the wrong tile or outside the array.
        /// </summary>
        public TileEntity GetTile(int tilex, int tiley)
        {
            return Tiles[(tilex * 60) + tiley];
        }

        /// <summary>
        /// Scans every tile and compares the stored TileX and TileY instead of computing the index;
        /// returns null when no tile matches.
        /// </summary>
        public TileEntity GetTileAtCoords(int x, int y)
        {
            foreach (var item in Tiles)
            {
                if (item.TileX == x && item.TileY == y) return item;
            }

            return null;
        }

        /// <summary>
        /// Returns the first tile, in index order, whose TileKey equals targetkey, or null if none
        /// does.
        /// </summary>
        public TileEntity GetTeleportTileKey(string targetkey)
        {
            foreach (var item in Tiles)
            {
                if (item.TileKey == targetkey) return item;
            }

            return null;
        }

        /// <summary>
        /// Replaces any existing zones with ZonesSize empty ones, so every occupant set earlier is
        /// no longer held by the room.
        /// </summary>
        public void InitZones()
        {
            this.Zones = new Zone[this.ZonesSize];
            for (int i = 0; i < Zones.Length; i++)
            {
                this.Zones[i] = new Zone();
            }
        }

        /// <summary>
        /// Places an occupant in the zone that contains vector and returns that zone id for a later
        /// RemoveOccupant. It returns -1 when zones are not initialised or the id is outside the
        /// array. The zone is chosen from vector, while pos, radius and the flags are what
        /// SetOccupant stores.
        /// </summary>
        public int UpdateOccupant(Vector2 vector, int occupantid, Vector2 pos, float radius, bool missileonlycollision, bool isitem)
        {
            var zonex = (int)(System.Math.Round(vector.X) / this.ZoneWidth);
            var zoney = (int)(System.Math.Round(vector.Y) / this.ZoneWidth);
            // Zones are numbered column by column: vector (1200, 700) gives zonex 2 and zoney 1,
            // so zoneid = 2 * 6 + 1 = 13. Only the combined id is checked against the array.
            var zoneid = (zonex * this.ZoneCols) + zoney;


            if (Zones == null) return -1;

            if (zoneid < 0 || zoneid >= Zones.Length) return -1;

            Zones[zoneid].SetOccupant(occupantid, pos, radius, missileonlycollision, isitem);

            return zoneid;
        }

        /// <summary>
        /// -1, the failure value of UpdateOccupant, is ignored; any other id is used as an index
        /// directly.
        /// </summary>
        public void RemoveOccupant(int zoneid, int occupantid)
        {
            if (zoneid == -1) return;
            this.Zones[zoneid].UnsetOccupant(occupantid);
        }

        /// <summary>
        /// Same zone formula as UpdateOccupant but with no range check, so the result can be
        /// negative or past the last zone.
        /// </summary>
        public int GetZoneByCoords(Vector2 vector)
        {
            var zonex = (int)(System.Math.Round(vector.X) / this.ZoneWidth);
            var zoney = (int)(System.Math.Round(vector.Y) / this.ZoneWidth);
            return (zonex * this.ZoneCols) + zoney;
        }

        /// <summary>
        /// Sets Scroll so that point + Scroll equals (400, 260). For point (1000, 500), Scroll
        /// becomes (-600, -240).
        /// </summary>
        public void ScrollToPoint(Vector2 point)
        {
            var p = new Vector2(-point.X, -point.Y);
            p.X += 400;
            p.Y += 260;
            this.Scroll.X = p.X;
            this.Scroll.Y = p.Y;
        }

        /// <summary>
        /// Moves Scroll by speed units against the direction of new_angle in radians. Angle 0 with
        /// speed 3 lowers Scroll.X by 3.
        /// </summary>
        public void ScrollToDirection(float new_angle, float speed)
        {
            var dx = (float)System.Math.Cos(new_angle) * speed;
            var dy = (float)System.Math.Sin(new_angle) * speed;
            this.Scroll.X -= dx;
            this.Scroll.Y -= dy;
            // Rounding each step to whole units means that, when Scroll starts on a whole number,
            // a step of less than half a unit on an axis is lost. Math.Round rounds exact halves
            // to the even neighbour.
            this.Scroll.X = (float)System.Math.Round(this.Scroll.X);
            this.Scroll.Y = (float)System.Math.Round(this.Scroll.Y);
        }

        public void Save(FileStream stream)
        {
            Save(stream, null);
        }

        /// <summary>
        /// Writes every tile as one '^'-terminated record that Load and ParseEntity read back. The
        /// record holds the type code, then, for any tile not of type Nothing, the frames, the
        /// shadow texture, the type-specific keys in a fixed order and finally the optional tagged
        /// fields. Both writers close their streams when done, so the FileStream objects cannot be
        /// reused afterwards.
        /// </summary>
        public void Save(FileStream stream, FileStream minimapstream)
        {
            var writer = new StreamWriter(stream);

            for (int i = 0; i < this.Tiles.Length; i++)
            {
                var current = this.Tiles[i];
                writer.Write(current.GetTypeString());
                if (current.TileType != TileBlockType.Nothing)
                {
                    writer.Write("|");
                    // A single frame is written bare; several frames are written as
                    // delay$animated$frame$frame$, and ParseEntity tells the two forms apart by
                    // the '$'. A single-frame tile therefore keeps neither its delay nor its
                    // Animated flag.
                    if (current.AnimationFrames.Length == 1)
                    {
                        writer.Write(current.AnimationFrames[0] + "|");
                    }
                    else
                    {
                        writer.Write(current.AnimationDelay.ToString() + "$" + (current.Animated ? "1" : "0") + "$");
                        foreach (var frame in current.AnimationFrames)
                        {
                            writer.Write(frame + "$");
                        }
                        writer.Write("|");
                    }
                    writer.Write(current.ShadowTexture);

                    // For altars, this TargetKey is written before the SpawnKey below, matching
                    // ParseEntity, which reads cols[3] and then cols[4].
                    if (current.TileType == TileBlockType.Teleport || current.TileType == TileBlockType.WallTriggerOn
                        || current.TileType == TileBlockType.WallTriggerOff || current.TileType == TileBlockType.AltarOn
                        || current.TileType == TileBlockType.AltarOff || current.TileType == TileBlockType.TriggerOn
                        || current.TileType == TileBlockType.TriggerOff)
                    {
                        writer.Write("|" + current.TargetKey);
                    }
                    if (current.TileType == TileBlockType.MessageTrigger)
                    {
                        writer.Write("|" + current.MessageKey);
                    }
                    if (current.TileType == TileBlockType.SpawnPoint || current.TileType == TileBlockType.AltarOff
                        || current.TileType == TileBlockType.AltarOn)
                    {
                        writer.Write("|" + current.SpawnKey);
                    }
                    if (current.TileType == TileBlockType.LevelExit)
                    {
                        writer.Write("|" + current.TargetKey);
                    }
                    // A door's OperatorKey takes the fixed position after the shadow; other tile
                    // types store it as the tagged O: field further down.
                    if (current.TileType == TileBlockType.Door)
                    {
                        writer.Write("|" + current.OperatorKey);
                    }
                    if (!string.IsNullOrEmpty(current.TileKey))
                    {
                        // The tile key is written untagged after the fixed fields, so on load any
                        // later field that is not B, D, M or O becomes the key.
                        writer.Write("|" + current.TileKey);
                    }
                    if (current.Direction != Vector3.Zero)
                    {
                        // Components are separated by ':', and a culture's decimal comma is turned
                        // into a point so that ParseEntity can read them with en-US.
                        writer.Write("|D:" + current.Direction.X.ToString().Replace(",", ".") + ":" + current.Direction.Y.ToString().Replace(",", ".") + ":" + current.Direction.Z.ToString().Replace(",", "."));
                    }
                    if (current.BoundingRectShrink != 0)
                    {
                        // Written with the current culture, and ParseEntity also parses it with
                        // the current culture.
                        writer.Write("|B:" + current.BoundingRectShrink.ToString());
                    }
                    if (!string.IsNullOrEmpty(current.SpecificModel))
                    {
                        writer.Write("|M:" + current.SpecificModel);
                    }
                    // OperatorKey must be non-null here for every tile not of type Nothing, since
                    // its Length is read without a check.
                    if (current.TileType != TileBlockType.Door && current.OperatorKey.Length > 0)
                    {
                        writer.Write("|O:" + current.OperatorKey);
                    }
                    writer.Write("^");
                }
                else
                {
                    writer.Write("^");
                }
            }

            writer.Flush();
            writer.Close();

            // Each value is written as its decimal text with no separator. Load reads one
            // character per cell, so only single-digit values, such as the 0 and 1 this class
            // uses, keep the cells aligned.
            if (this.MinimapState != null && minimapstream != null)
            {
                writer = new StreamWriter(minimapstream);
                for (int i = 0; i < this.MinimapState.Length; i++)
                {
                    writer.Write(MinimapState[i]);
                }

                writer.Flush();
                writer.Close();
            }
        }

        /// <summary>
        /// These overloads assume the 60 by 60 layout; the minimap stream is optional.
        /// </summary>
        public static Room Load(Stream stream)
        {
            return Load(new StreamReader(stream), 60, 60, null);
        }

        public static Room Load(Stream stream, Stream minimapstream)
        {
            return Load(new StreamReader(stream), 60, 60, new StreamReader(minimapstream));
        }

        public static Room Load(StreamReader streamReader)
        {
            return Load(streamReader, 60, 60, null);
        }

        /// <summary>
        /// Splits the whole text on '^' and fills tiles column by column; with maxheight 60, the
        /// 61st record lands at x = 1, y = 0, index 60. The index always uses 60, so maxwidth and
        /// maxheight only decide when to wrap and when to stop, and slots without a record stay
        /// null. The reader is closed afterwards.
        /// </summary>
        public static Room Load(StreamReader streamReader, int maxwidth, int maxheight, StreamReader minimapstream)
        {
            var loadedRoom = new Room { Tiles = new TileEntity[3600] };

            var lines = streamReader.ReadToEnd().Split('^');
            var currentx = 0;
            var currenty = 0;
            foreach (var line in lines)
            {
                // Skips the empty piece after the final '^' as well as any doubled separator.
                if (line.Length == 0) continue;

                loadedRoom.Tiles[(currentx * 60) + currenty] = ParseEntity(line.Split('|'), currentx, currenty);

                currenty++;
                if (currenty == maxheight)
                {
                    currenty = 0;
                    currentx++;
                    if (currentx == maxwidth) break;
                }
            }

            streamReader.Close();

            if (minimapstream != null)
            {
                loadedRoom.MinimapState = new int[3600];
                for (int i = 0; i < loadedRoom.MinimapState.Length; i++)
                {
                    // Reads exactly 3600 characters: '1' marks a seen cell, and anything else,
                    // including -1 at the end of the stream, gives 0.
                    loadedRoom.MinimapState[i] = minimapstream.Read() == '1' ? 1 : 0;
                }
                minimapstream.Close();
            }

            return loadedRoom;
        }

        /// <summary>
        /// Turns one record, already split on '|', into a tile at grid (x, y) with Position (x *
        /// 50, y * 50). Fields are read by position: cols[1] holds the frames, cols[2] the shadow
        /// texture, then come the type-specific keys, and every column after those is read as a
        /// tagged field.
        /// </summary>
        public static TileEntity ParseEntity(string[] cols, int x, int y)
        {
            var current = 0;
            var result = new TileEntity
                {
                    TileX = x,
                    TileY = y,
                    Position = new Vector2(x * 50, y * 50),
                    Depth = 0.1f
                };

            // A code not listed here leaves TileType at its default value.
            switch (cols[0])
            {
                case "0":
                    result.TileType = TileBlockType.Floor;
                    break;
                case "1":
                    result.TileType = TileBlockType.Wall;
                    result.Depth = 0.5f;
                    break;
                case "2":
                    result.TileType = TileBlockType.Pit;
                    break;
                case "5":
                    result.TileType = TileBlockType.LevelEntrance;
                    break;
                case "6":
                    result.TileType = TileBlockType.LevelExit;
                    break;
                case "7":
                    result.TileType = TileBlockType.Shop;
                    break;
                case "8":
                    result.TileType = TileBlockType.SwitchOff;
                    break;
                case "9":
                    result.TileType = TileBlockType.SpawnPoint;
                    break;
                case "A":
                    result.TileType = TileBlockType.MessageTrigger;
                    break;
                case "B":
                    result.TileType = TileBlockType.Teleport;
                    break;
                case "D":
                    result.TileType = TileBlockType.Door;
                    break;
                case "N":
                    result.TileType = TileBlockType.Nothing;
                    break;
                case "O":
                    result.TileType = TileBlockType.BottomToTopBelt;
                    break;
                case "P":
                    result.TileType = TileBlockType.TopToBottomBelt;
                    break;
                case "Q":
                    result.TileType = TileBlockType.RightToLeftBelt;
                    break;
                case "R":
                    result.TileType = TileBlockType.LeftToRightBelt;
                    break;
                case "S":
                    result.TileType = TileBlockType.CheckPoint;
                    break;
                case "T":
                    result.TileType = TileBlockType.ShutDoor;
                    break;
                case "U":
                    result.TileType = TileBlockType.WallTriggerOff;
                    break;
                case "V":
                    result.TileType = TileBlockType.WallTriggerOn;
                    break;
                case "W":
                    result.TileType = TileBlockType.AltarOff;
                    break;
                case "X":
                    result.TileType = TileBlockType.AltarOn;
                    break;
                case "Y":
                    result.TileType = TileBlockType.OpenedDoor;
                    break;
                case "Z":
                    result.TileType = TileBlockType.TriggerOff;
                    break;
                case "?":
                    result.TileType = TileBlockType.TriggerOn;
                    break;
            }

            // Records of type Nothing carry only the code, as Save writes them.
            if (result.TileType != TileBlockType.Nothing)
            {
                // '10$1$a$b$' splits, with the empty trailing piece dropped, into 10, 1, a and b,
                // giving delay 10, Animated true and frames a and b.
                if (cols[1].IndexOf('$') != -1)
                {
                    var frames = cols[1].Split(new[] { '$' }, System.StringSplitOptions.RemoveEmptyEntries);
                    result.AnimationDelay = int.Parse(frames[0]);
                    result.Animated = frames[1] == "1";
                    result.AnimationFrames = new string[frames.Length - 2];
                    for (var i = 0; i < result.AnimationFrames.Length; i++)
                    {
                        result.AnimationFrames[i] = frames[i + 2];
                    }
                }
                else
                {
                    result.AnimationFrames = new[] { cols[1] };
                }

                result.ShadowTexture = cols[2];

                // current points at the last fixed column read: 2 for plain tiles, 3 after one
                // key, and 4 for altars, which carry both TargetKey and SpawnKey. For a teleport
                // record B|frame|shadow|target|key, current becomes 3 and the loop starts at 4, so
                // key becomes TileKey.
                current = 2;

                if (result.TileType == TileBlockType.Teleport || result.TileType == TileBlockType.WallTriggerOn
                    || result.TileType == TileBlockType.WallTriggerOff || result.TileType == TileBlockType.AltarOn
                    || result.TileType == TileBlockType.AltarOff || result.TileType == TileBlockType.TriggerOn
                    || result.TileType == TileBlockType.TriggerOff)
                {
                    result.TargetKey = cols[3];

                    if (result.TileType == TileBlockType.AltarOn || result.TileType == TileBlockType.AltarOff)
                    {
                        result.SpawnKey = cols[4];
                        current = 4;
                    }
                    else
                    {
                        current = 3;
                    }
                }
                else if (result.TileType == TileBlockType.LevelExit)
                {
                    result.TargetKey = cols[3];
                    current = 3;
                }
                else if (result.TileType == TileBlockType.SpawnPoint)
                {
                    result.SpawnKey = cols[3];
                    current = 3;
                }
                else if (result.TileType == TileBlockType.MessageTrigger)
                {
                    result.MessageKey = cols[3];
                    current = 3;
                }
                else if (result.TileType == TileBlockType.Door)
                {
                    result.OperatorKey = cols[3];
                    current = 3;
                }
                current++;
                for (; current < cols.Length; current++)
                {
                    // Only the text before the first ':' of an untagged field becomes TileKey, so
                    // a key that contains ':' is cut there.
                    var field = cols[current].Split(':');
                    switch (field[0])
                    {
                        case "B":
                            {
                                result.BoundingRectShrink = float.Parse(field[1]);
                                break;
                            }
                        case "D":
                            {
                                // en-US matches the '.' decimal point that Save writes for
                                // Direction.
                                var ci = new CultureInfo("en-US");
                                result.Direction = new Vector3(float.Parse(field[1], ci), float.Parse(field[2], ci), float.Parse(field[3], ci));
                                break;
                            }
                        case "M":
                            {
                                result.SpecificModel = field[1];
                                break;
                            }
                        case "O":
                            {
                                result.OperatorKey = field[1];
                                break;
                            }
                        default:
                            result.TileKey = field[0];
                            break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Copies the top-left maxwidth by maxheight corner of a 60 by 60 record file into this
        /// room, placing source tile (0, 0) at (targetx, targety). With target (10, 5) and a 3 by 2
        /// size, source (0, 0) and (0, 1) go to (10, 5) and (10, 6), and the next source column
        /// goes to (11, 5) and (11, 6). Target plus size should stay within 60 on both axes, since
        /// the index is not checked.
        /// </summary>
        public void AddTemplateBlock(int targetx, int targety, int maxwidth, int maxheight, StreamReader reader)
        {
            var currentx = 0;
            var currenty = 0;
            var starty = targety;
            var lines = reader.ReadToEnd().Split('^');
            foreach (var line in lines)
            {
                if (line.Length == 0) continue;
                if (currentx < maxwidth && currenty < maxheight)
                {
                    this.Tiles[targetx * 60 + targety] = Room.ParseEntity(line.Split('|'), targetx, targety);
                }

                currenty++;
                targety++;
                // The source is always walked as 60 records per column, whatever the copy size, so
                // records outside the corner are read and skipped.
                if (currenty == 60)
                {
                    currenty = 0;
                    targety = starty;
                    currentx++;
                    targetx++;
                    if (currentx == 60) break;
                }
            }

            reader.Close();
        }

        /// <summary>
        /// Marks minimap cells around tile (x, y) as seen, and skips the work when the tile is the
        /// same as in the last call.
        /// </summary>
        public void UpdateMapState(int x, int y)
        {
            if (this.LastMapX == x && this.LastMapY == y) return;
            this.LastMapX = x;
            this.LastMapY = y;

            // The ranges stop before x + AutomapSize, so with the default 4 and x = 10, columns 6
            // to 13 are marked: an 8 by 8 square with 4 cells on the low side and 3 on the high
            // side.
            for (int i = x - AutomapSize; i < (x + AutomapSize); i++)
            {
                for (int j = y - AutomapSize; j < (y + AutomapSize); j++)
                {
                    if (i <= -1 || j <= -1 || i >= 60 || j >= 60) continue;
                    this.MinimapState[i * 60 + j] = 1;
                }
            }
        }

        /// <summary>
        /// Builds a 60 by 60 room of floor tiles with a spawn point at (0, 0). Tiles get only a
        /// type, grid coordinates and a Position, and none of the other fields that ParseEntity
        /// sets.
        /// </summary>
        public static Room GetDefaultRoom()
        {
            var result = new Room
            {
                Tiles = new TileEntity[3600]
            };
            for (int x = 0; x < 60; x++)
            {
                for (int y = 0; y < 60; y++)
                {
                    var newtile = new TileEntity();
                    if (x == 0 && y == 0)
                    {
                        newtile.TileType = TileBlockType.SpawnPoint;
                    }
                    else
                    {
                        newtile.TileType = TileBlockType.Floor;
                    }
                    newtile.TileX = x;
                    newtile.TileY = y;
                    newtile.Position = new Vector2(x * 50, y * 50);

                    result.Tiles[x * 60 + y] = newtile;
                }
            }
            return result;
        }

        /// <summary>
        /// Finds the tile under the entity using a point 25 units, half a tile, past its X and Z,
        /// and spreads the entity's Light0 from there. Nothing happens when that point is outside
        /// the grid.
        /// </summary>
        public void ApplyLights(TDEntity ent)
        {
            var tile = this.GetTileAtPosition(ent.Position.X + 25.0f, ent.Position.Z + 25.0f);
            if (tile == null) return;
            ApplyLights(ent.Light0, tile.TileX, tile.TileY);
        }

        /// <summary>
        /// Visits a square of side 2 * Intensity + 1 centred on the tile and passes each tile its
        /// offset from the centre; Intensity 2 covers 5 by 5 = 25 tiles.
        /// </summary>
        private void ApplyLights(TDEntityLight light, int tilex, int tiley)
        {
            var basex = (-light.Intensity);
            var basey = (-light.Intensity);
            var endx = light.Intensity + 1;
            var endy = light.Intensity + 1;
            for (; basex < endx; basex++)
            {
                for (; basey < endy; basey++)
                {
                    // Tiles off either edge of the 60 by 60 grid are skipped.
                    if (basex + tilex < 0 || basey + tiley < 0 || basex + tilex >= 60 || basey + tiley >= 60) continue;
                    this.AddLight(basex, basey, this.GetTile(basex + tilex, basey + tiley), light);
                }

                // The inner loop has no initializer, so basey is reset here before the next
                // column.
                basey = (-light.Intensity);
            }
        }

        /// <summary>
        /// Each tile holds up to three lights, filled in slot order Light0, Light1, Light2; once
        /// all three are lit, further lights are ignored. The light is cloned with the tile's
        /// offset from the emitter.
        /// </summary>
        private void AddLight(int x, int y, TileEntity current, TDEntityLight light)
        {
            if (!light.IsLit)
            {
                return;
            }

            var skew = 1.4f;

            if (current.Light0.IsLit)
            {
                if (current.Light1.IsLit)
                {
                    if (current.Light2.IsLit)
                    {
                        return;
                    }
                    else
                    {
                        current.Light2 = light.Clone(x, y);
                        // For any tile that is not a floor or a door, the light direction is
                        // replaced by a horizontal vector along the offset, scaled by minus the
                        // original Y and by 1.4. Y = -1 at offset (2, -1) gives (2.8, 0, -1.4).
                        if (current.TileType != TileBlockType.Floor && current.TileType != TileBlockType.Door
                            && current.TileType != TileBlockType.ShutDoor && current.TileType != TileBlockType.OpenedDoor)
                        {
                            current.Light2.Direction = new Vector3(-current.Light2.Direction.Y * skew * x, 0.0f, -current.Light2.Direction.Y * skew * y);
                        }
                    }
                }
                else
                {
                    current.Light1 = light.Clone(x, y);
                    if (current.TileType != TileBlockType.Floor && current.TileType != TileBlockType.Door
                        && current.TileType != TileBlockType.ShutDoor && current.TileType != TileBlockType.OpenedDoor)
                    {
                        current.Light1.Direction = new Vector3(-current.Light1.Direction.Y * skew * x, 0.0f, -current.Light1.Direction.Y * skew * y);
                    }
                }
            }
            else
            {
                current.Light0 = light.Clone(x, y);
                if (current.TileType != TileBlockType.Floor && current.TileType != TileBlockType.Door
                    && current.TileType != TileBlockType.ShutDoor && current.TileType != TileBlockType.OpenedDoor)
                {
                    current.Light0.Direction = new Vector3(-current.Light0.Direction.Y * skew * x, 0.0f, -current.Light0.Direction.Y * skew * y);
                }
            }

            // Marks the emitter's own tile. This line is not reached when the tile already had
            // three lights, because of the return above.
            if (x == 0 && y == 0)
            {
                current.IsBaseEmitter = true;
            }
        }

        /// <summary>
        /// Fills TileChaseValue over the walkable tiles reachable from (x, y) and returns true. It
        /// returns false without doing anything when (x, y) was the target of the previous call.
        /// (x, y) must be inside the grid, as its index is not checked.
        /// </summary>
        public bool FloodSearch(int x, int y)
        {
            if (LastFloodX == x && LastFloodY == y) return false;
            PrevLastFloodX = LastFloodX;
            PrevLastFloodY = LastFloodY;
            LastFloodX = x;
            LastFloodY = y;
            if (this.Stack == null) this.Stack = new int[this.Tiles.Length];

            // int.MaxValue marks a tile as unvisited or blocked; the recursion treats any other
            // value as done.
            for (int i = 0; i < this.Tiles.Length; i++)
            {
                if (this.Tiles[i] == null) continue;
                this.Tiles[i].TileChaseValue = int.MaxValue;
            }

            var current = (x * 60) + y;
            this.Tiles[current].TileChaseValue = 0;

            // The eight neighbours start at depths 0 to 7, so the order of these calls decides how
            // far each branch can go.
            this.FloodSearchMove(x, y, x - 1, y, 0);
            this.FloodSearchMove(x, y, x + 1, y, 1);
            this.FloodSearchMove(x, y, x, y - 1, 2);
            this.FloodSearchMove(x, y, x, y + 1, 3);
            this.FloodSearchMove(x, y, x - 1, y - 1, 4);
            this.FloodSearchMove(x, y, x - 1, y + 1, 5);
            this.FloodSearchMove(x, y, x + 1, y - 1, 6);
            this.FloodSearchMove(x, y, x + 1, y + 1, 7);

            return true;
        }

        /// <summary>
        /// Depth-first flood: a tile keeps the value from the first visit that reaches it, so
        /// values follow the visit order and are not shortest-path distances.
        /// </summary>
        private void FloodSearchMove(int basex, int basey, int x, int y, int depth)
        {
            if (x < 0 || y < 0 || x >= 60 || y >= 60) return;
            // Each recursive call raises depth by 1 and then by 1 to 8 more. Walking straight west
            // along an open row, which the search does first, reaches depths 0, 2, 4 and so on up
            // to 40, so at most 21 tiles.
            if (depth > 40) return;

            var target = (x * 60) + y;
            var tile = this.Tiles[target];
            if (tile.TileChaseValue != int.MaxValue) return;

            // Only floors, opened doors, level entrances and exits, message triggers and spawn
            // points are walkable; any other tile stays at int.MaxValue and is not expanded.
            if (tile.TileType != TileBlockType.Floor && tile.TileType != TileBlockType.OpenedDoor
                    && tile.TileType != TileBlockType.LevelEntrance && tile.TileType != TileBlockType.LevelExit
                    && tile.TileType != TileBlockType.MessageTrigger && tile.TileType != TileBlockType.SpawnPoint)
            {
                tile.TileChaseValue = int.MaxValue;
                return;
            }

            // The value is the Manhattan distance from the target, plus depth once depth passes 10
            // and the distance is at least 2. Distance 3 at depth 12 gives 15.
            var d = System.Math.Abs(x - basex) + System.Math.Abs(y - basey);
            tile.TileChaseValue = d;
            if (d >= 2 && depth > 10)
            {
                tile.TileChaseValue += depth;
            }
            depth++;

            this.FloodSearchMove(basex, basey, x - 1, y, depth + 1);
            this.FloodSearchMove(basex, basey, x + 1, y, depth + 2);
            this.FloodSearchMove(basex, basey, x, y - 1, depth + 3);
            this.FloodSearchMove(basex, basey, x, y + 1, depth + 4);
            this.FloodSearchMove(basex, basey, x - 1, y - 1, depth + 5);
            this.FloodSearchMove(basex, basey, x - 1, y + 1, depth + 6);
            this.FloodSearchMove(basex, basey, x + 1, y - 1, depth + 7);
            this.FloodSearchMove(basex, basey, x + 1, y + 1, depth + 8);
        }

        /// <summary>
        /// Uses the tile's first animation frame as the sound key, so the tile needs at least one
        /// frame.
        /// </summary>
        public void FireSoundRequired(TileEntity source)
        {
            if (RoomSoundRequired == null) return;
            RoomSoundRequired(source.AnimationFrames[0], source.V3Position);
        }
    }
}
