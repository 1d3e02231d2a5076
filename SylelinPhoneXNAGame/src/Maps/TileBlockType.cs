using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Sylelin.Phone.XNA.Game.Sprites;

namespace Sylelin.Phone.XNA.Game.Maps
{
    /// <summary>
    /// Type d'une zone.
    /// </summary>
    [Flags]
    public enum TileBlockType : int
    {
        /// <summary>
        /// Each value is a single bit, so values can be combined with | and tested with HasFlag or
        /// &amp;. Zero has no name here.
        /// </summary>
        Floor = 1,
        Wall = 2,
        Pit = 4,
        Teleport = 8,
        Door = 16,
        LevelEntrance = 32,
        LevelExit = 64,
        Shop = 128,
        /// <summary>
        /// The Off and On pairs are separate bits, so a tile can carry both unless callers keep
        /// them exclusive.
        /// </summary>
        SwitchOff = 256,
        SpawnPoint = 512,
        MessageTrigger = 1024,
        /// <summary>
        /// Nothing and Empty are distinct bits and do not mean zero.
        /// </summary>
        Nothing = 2048,
        BottomToTopBelt = 4096,
        TopToBottomBelt = 8192,
        LeftToRightBelt = 16384,
        RightToLeftBelt = 32768,
        CheckPoint = 65536,
        OpenedDoor = 131072,
        TriggerOff = 262144,
        TriggerOn = 524288,
        ShutDoor = 1048576,
        WallTriggerOff = 2097152,
        WallTriggerOn = 4194304,
        AltarOff = 8388608,
        AltarOn = 16777216,
        /// <summary>
        /// This is bit 1 &lt;&lt; 25; Slide and Stairs take the next two. New values must take further
        /// powers of two to stay distinct.
        /// </summary>
        Empty = 33554432,
        /// <summary>
        /// Raised walkable surfaces a dropped item rests on; no map code makes them.
        /// </summary>
        Slide = 67108864,
        Stairs = 134217728,
        /// <summary>
        /// The game's names for the map's tile types. PathPoint, Ambient and Collectible are the
        /// tiles the player operates with USE (a door, a wall trigger, a floor trigger); Entity
        /// is a tile that shows its ShadowTexture message; Damage kills the player standing on
        /// it; items on an altar (itemBelow, itemAbove) rest at its height.
        /// </summary>
        none = Nothing,
        Invisible = Nothing,
        roomInChange = LevelEntrance,
        Exit = LevelExit,
        Message = MessageTrigger,
        Damage = Pit,
        Entity = Shop,
        PathPoint = Door,
        Ambient = WallTriggerOff,
        Collectible = TriggerOff,
        Altar = AltarOff,
        itemBelow = AltarOff,
        itemAbove = AltarOn
    }
}
