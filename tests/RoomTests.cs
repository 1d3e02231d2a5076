/*
 * Exercises Room loading and saving, the chase-value flood fill, light spreading and zone
 * occupancy. Maps are built as text of 3600 tile entries, a 60 by 60 grid, separated by ^, and
 * read through Room.Load from a memory stream. Saved copies go to temp files, are read back and
 * are compared field by field. The flood tests call FloodSearch on the default room first and only
 * then read TileChaseValue tile by tile.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Sylelin.Phone.XNA.Game.Maps;
using Sylelin.Phone.XNA.Game.Modelling;
using Xunit;

namespace Tests
{
    public class RoomTests
    {
        // Every tile type with fixed fields, each also carrying a TileKey, plus the tagged fields.
        private static readonly string[] Special =
        {
            "B|pad||padB|padA",
            "D|door|||gate1",
            "D|door||item_key1",
            "6|stair||town|fromtown",
            "9|floor||zombie|boss1",
            "A|floor||prison.intro|m1",
            "W|altar||grp|item_gem|alt1",
            "Z|lever||gate1|lever1",
            "?|lever||gate3|lever3",
            "V|wall_lever||gate4|wl4",
            "X|altar||grp|item_gem|alt2",
            "Y|2$0$door_a$door_b$||door9",
            "U|wall_lever||gate2|wl1|D:1.5:0:0",
            "5|floor||D:3.14:0:0",
            "0|3$1$f1$f2$|",
            "1|wall||B:30",
            "0|chest||M:chest_model|O:key2",
            "0|sign|story1",
            "N",
        };

        /// <summary>
        /// Fills every entry with plain floor, then overwrites entries 1 to 19 with the special
        /// tiles, so entry 0 stays plain and the specials take the next tile indexes. The trailing
        /// ^ ends the last entry. Index 1 holds the pad line and index 2 the door line, which the
        /// round-trip test reads back.
        /// </summary>
        private static string MapText()
        {
            var entries = Enumerable.Repeat("0|floor|", 3600).ToArray();
            for (int i = 0; i < Special.Length; i++)
            {
                entries[i + 1] = Special[i];
            }
            return string.Join("^", entries) + "^";
        }

        internal static Room LoadText(string text)
        {
            // Load gets an in-memory UTF-8 stream, so map text is parsed without touching the
            // disk.
            return Room.Load(new MemoryStream(Encoding.UTF8.GetBytes(text)));
        }

        private static string Describe(TileEntity t)
        {
            // Joins every loaded field into one string per tile, so comparing two sequences of
            // these strings checks each field of all 3600 tiles. Null frames show as "-" so they
            // differ from an empty frame list.
            return string.Join("|", t.TileType, t.AnimationFrames == null ? "-" : string.Join("$", t.AnimationFrames),
                t.AnimationDelay, t.Animated, t.ShadowTexture, t.TileKey, t.TargetKey, t.SpawnKey, t.MessageKey,
                t.OperatorKey, t.Direction, t.BoundingRectShrink, t.SpecificModel, t.TileX, t.TileY);
        }

        [Fact]
        public void SavedMapReadsBackTheSame()
        {
            var room = LoadText(MapText());
            var file = Path.GetTempFileName();
            try
            {
                room.Save(new FileStream(file, FileMode.Create));
                Room reloaded;
                using (var stream = File.OpenRead(file))
                {
                    reloaded = Room.Load(stream);
                }

                // Entry 1 is "B|pad||padB|padA": its fourth field comes back as TargetKey and its
                // fifth as TileKey.
                Assert.Equal("padB", reloaded.Tiles[1].TargetKey);
                Assert.Equal("padA", reloaded.Tiles[1].TileKey);
                // Entry 2, "D|door|||gate1", leaves the operator field empty, and it comes back as
                // an empty string, not null.
                Assert.Equal(string.Empty, reloaded.Tiles[2].OperatorKey);
                Assert.Equal("gate1", reloaded.Tiles[2].TileKey);
                // After the spot checks, the whole grid must match field for field, the tagged and
                // animated specials included.
                Assert.Equal(room.Tiles.Select(Describe), reloaded.Tiles.Select(Describe));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void SavedMinimapReadsBackTheSame()
        {
            var room = LoadText(MapText());
            // Minimap state holds one int per tile; UpdateMapState at (10, 20) is then expected to
            // set 64 cells to 1.
            room.MinimapState = new int[3600];
            room.UpdateMapState(10, 20);
            var map = Path.GetTempFileName();
            var minimap = Path.GetTempFileName();
            try
            {
                // The two-stream Save writes the map and the minimap separately, and Load takes
                // them back in the same order.
                room.Save(new FileStream(map, FileMode.Create), new FileStream(minimap, FileMode.Create));
                Room reloaded;
                using (var stream = File.OpenRead(map))
                using (var minimapStream = File.OpenRead(minimap))
                {
                    reloaded = Room.Load(stream, minimapStream);
                }

                Assert.Equal(64, reloaded.MinimapState.Count(c => c == 1));
                Assert.Equal(room.MinimapState, reloaded.MinimapState);
            }
            finally
            {
                File.Delete(map);
                File.Delete(minimap);
            }
        }

        [Fact]
        public void FloodValuesAreDistanceWithADepthPenaltyPastTenSteps()
        {
            var room = Room.GetDefaultRoom();

            // FloodSearch returns true when it runs a new flood from (10, 10).
            Assert.True(room.FloodSearch(10, 10));

            // Values count steps from the target: 0 on it, 1 for each side neighbour and 2 two
            // tiles west.
            Assert.Equal(0, room.GetTile(10, 10).TileChaseValue);
            Assert.Equal(1, room.GetTile(9, 10).TileChaseValue);
            Assert.Equal(1, room.GetTile(11, 10).TileChaseValue);
            Assert.Equal(1, room.GetTile(10, 11).TileChaseValue);
            Assert.Equal(2, room.GetTile(8, 10).TileChaseValue);
            // The first path west reaches (4,10) at depth 10 and (3,10) at depth 12.
            Assert.Equal(6, room.GetTile(4, 10).TileChaseValue);
            // At (4, 10) the depth is still ten, so the value is the plain distance 6. At (3, 10)
            // the depth of 12 is past ten and is added to the distance 7.
            Assert.Equal(7 + 12, room.GetTile(3, 10).TileChaseValue);
            // (40, 40) is never reached from (10, 10) and keeps int.MaxValue, the value of an
            // unflooded tile.
            Assert.Equal(int.MaxValue, room.GetTile(40, 40).TileChaseValue);
        }

        [Fact]
        public void WallsStopTheFlood()
        {
            var room = Room.GetDefaultRoom();
            // A full column of wall at x = 12 splits the 60-row grid, so nothing east of it can be
            // reached.
            for (int y = 0; y < 60; y++)
            {
                room.GetTile(12, y).TileType = TileBlockType.Wall;
            }

            room.FloodSearch(10, 10);

            Assert.Equal(1, room.GetTile(11, 10).TileChaseValue);
            // The wall tile itself gets no value, and tiles beyond it stay at int.MaxValue.
            Assert.Equal(int.MaxValue, room.GetTile(12, 10).TileChaseValue);
            Assert.Equal(int.MaxValue, room.GetTile(13, 10).TileChaseValue);
            Assert.Equal(int.MaxValue, room.GetTile(13, 11).TileChaseValue);
        }

        [Fact]
        public void FloodRunsAgainOnlyForANewTarget()
        {
            var room = Room.GetDefaultRoom();

            Assert.True(room.FloodSearch(10, 10));
            // Same target: no new flood runs and false comes back, and the old values stay, as the
            // 0 below shows.
            Assert.False(room.FloodSearch(10, 10));
            Assert.Equal(0, room.GetTile(10, 10).TileChaseValue);
            Assert.True(room.FloodSearch(40, 40));
            Assert.Equal(0, room.GetTile(40, 40).TileChaseValue);
            // A flood from a new target clears the old values; (10, 10) is out of reach from (40,
            // 40) and goes back to int.MaxValue.
            Assert.Equal(int.MaxValue, room.GetTile(10, 10).TileChaseValue);
        }

        [Fact]
        public void LightsSpreadWithTheirOwnFalloffAndStopAtTheGridEdges()
        {
            var room = Room.GetDefaultRoom();
            // Tile (30, 59), in the last row.
            var torch = new TDEntity { Position = new Vector3(30 * 50 - 25, 0, 59 * 50 - 25) };
            // With Direction (0, -1, 0) the expected falloff on a lit tile is 1 + 1 = 2.
            torch.Light0 = new TDEntityLight { IsLit = true, Intensity = 2, Direction = new Vector3(0, -1, 0) };

            room.ApplyLights(torch);

            TDEntityLight lit = room.GetTile(30, 58).Light0;
            Assert.True(lit.IsLit);
            Assert.Equal(1 + Math.Abs(lit.Direction.Y), lit.FallOffFactor);
            // The torch's light keeps falloff 0 while the tile's is 2, so the tile holds its own
            // falloff value.
            Assert.Equal(0f, torch.Light0.FallOffFactor);
            // Past the last row there is no tile: the next column's first row stays dark.
            Assert.False(room.GetTile(31, 0).Light0.IsLit);

            // Tile (59, 30), in the last column.
            torch.Position = new Vector3(59 * 50 - 25, 0, 30 * 50 - 25);
            // ApplyLights is called again with the torch in the last column, and the tile west of
            // it must still be lit.
            room.ApplyLights(torch);
            Assert.True(room.GetTile(58, 30).Light0.IsLit);
        }

        [Fact]
        public void ZoneKeepsOneEntryPerOccupantAndReusesFreedEntries()
        {
            var zone = new Zone();

            // The first call for id 5 takes entry 0. The second call for the same id changes
            // nothing, adding no entry and leaving the stored position, and a free entry reads -1.
            zone.SetOccupant(5, new Vector2(1, 2), 10, false, false);
            zone.SetOccupant(5, new Vector2(3, 4), 20, true, true);
            Assert.Equal(new[] { 5, -1 }, zone.Occupants.Take(2));
            Assert.Equal(new Vector2(1, 2), zone.OccupantsPos[0]);

            zone.UnsetOccupant(5);
            // After UnsetOccupant frees entry 0, the next occupant reuses it, and its radius and
            // flags replace the old ones.
            zone.SetOccupant(7, new Vector2(3, 4), 20, true, true);
            Assert.Equal(new[] { 7, -1 }, zone.Occupants.Take(2));
            Assert.Equal(20, zone.OccupantsRadius[0]);
            Assert.True(zone.OccupantIsItem[0]);
        }

        [Fact]
        public void OccupantGoesToTheZoneUnderItsPosition()
        {
            var room = new Room();
            // Without InitZones there are no zones, so UpdateOccupant returns -1.
            Assert.Equal(-1, room.UpdateOccupant(new Vector2(1200, 600), 3, Vector2.Zero, 10, false, false));

            room.InitZones();
            var zone = room.UpdateOccupant(new Vector2(1200, 600), 3, new Vector2(1200, 600), 10, false, false);

            // The expected zone for (1200, 600) is 13, and GetZoneByCoords must give the same
            // index UpdateOccupant returned.
            Assert.Equal(2 * 6 + 1, zone);
            Assert.Equal(zone, room.GetZoneByCoords(new Vector2(1200, 600)));
            Assert.Contains(3, room.Zones[zone].Occupants);
            room.RemoveOccupant(zone, 3);
            Assert.DoesNotContain(3, room.Zones[zone].Occupants);
            // x = 4000 lies past the 60 tiles of 50 units, 3000 in all, so no zone holds it and -1
            // comes back.
            Assert.Equal(-1, room.UpdateOccupant(new Vector2(4000, 0), 4, Vector2.Zero, 10, false, false));
        }
    }
}
