/*
 * Declares a content store of five name-keyed dictionaries (textures, fonts, sound effects, songs
 * and models), plus methods that queue assets by entity, level, interface or name, then load them
 * through LoadNext or directly through LoadNow.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using Sylelin.Phone.XNA.Game.Modelling;
using Sylelin.Phone.XNA.Game.Sprites;
using Sylelin.Phone.XNA.Game.Maps;
using Sylelin.Phone.XNA.Game.NPC;

namespace Sylelin.Phone.XNA.Game
{
    /// <summary>
    /// Permet de gérer le contenu XNA.
    /// </summary>
    public interface IAssetsManager
    {
        // Properties
        Dictionary<string, Texture2D> Textures { get; set; }
        Dictionary<string, SpriteFont> Fonts { get; set; }
        Dictionary<string, SoundEffect> SoundEffects { get; set; }
        Dictionary<string, Song> Songs { get; set; }
        Dictionary<string, Model> Models { get; set; }

        // Methods
        void AddStockEntity(string entityname, string entityfolder);
        void EnqueueEntity(Sprites.Entity ent, string contentfolder);
        void EnqueueInterfaceAssets();
        void EnqueueLevel(int level);
        void EnqueueLevelEntities(int level);
        void EnqueueAsset(string name);
        bool LoadNext();
        /// <summary>
        /// Takes the folder and the asset name separately, while EnqueueAsset takes only a name.
        /// </summary>
        void LoadNow(string assetfolder, string assetname);
    }
}
