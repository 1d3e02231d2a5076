/*
 * Names the kinds of control the display code can hold, from gameplay objects such as players,
 * shots and items to interface pieces such as windows, buttons and textboxes.
 */
using Sylelin.Phone.XNA.Game.Display;
using Microsoft.Xna.Framework;
using Sylelin.Phone.XNA.Game;
using Microsoft.Xna.Framework.Graphics;
using Sylelin.Phone.XNA.Game.Helpers;

namespace Sylelin.Phone.XNA.Game.Display
{
    /// <summary>
    /// Every member has an explicit value from 0 to 26, so the numbers stay the same if members are
    /// reordered.
    /// </summary>
    public enum ControlType
    {
        Empty = 0,
        Player = 1,
        Enemy = 2,
        PlayerShot = 3, 
        EnemyShot = 4,
        BonusShot = 5,
        PowerUp = 6,
        Active = 7,
        Inactive = 8,
        Special = 9,
        NPC = 10, 
        PC = 11,
        Image2D = 12,
        Text = 13,
        Monster = 14,
        Item = 15,
        QuestNode = 16,
        Switch = 17,
        Creator = 18,
        PlayerCreated = 19,
        Window = 20,
        Button = 21,
        Textbox = 22,
        Emitter = 23,
        Background = 24,
        CameraBg = 25,
        AudioMixer = 26,
        
        
    }

    
}
