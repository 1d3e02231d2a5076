using System.Collections.Generic;
using Sylelin.Phone.XNA.Game.Helpers;

namespace Sylelin.Phone.XNA.Game.Modelling
{
    /// <summary>
    /// Fixed array of the 3D entities of the current map with a live Count, like the sprites'
    /// EntitiesManager; Add past capacity+64 throws. SelectedIndex is the item the player faces,
    /// -1 when none.
    /// </summary>
    public class TDEntitiesManager
    {
        public int CacheHitCap;
        public int Count = 0;
        public TDEntity[] Entities;
        public int SelectedIndex = -1;

        /// <summary>
        /// Whether entities may step diagonally between tiles.
        /// </summary>
        internal bool DiagonalMovement;

        public TDEntitiesManager(int capacity)
        {
            CacheHitCap = capacity;

            capacity += 64;

            Entities = new TDEntity[capacity];
        }

        public void Add(TDEntity ent)
        {
            Entities[Count++] = ent;
        }

        public void Clear()
        {
            Count = 0;
            SelectedIndex = -1;
        }

        public void SetDiagonalMovement(bool enabled)
        {
            DiagonalMovement = enabled;
        }

        /// <summary>
        /// Writes the entities still in play to isolated storage as "fullpath.entities", a
        /// List&lt;TDEntity&gt; in XML. The player's spells are left out: the spell they carry is
        /// not saved with them.
        /// </summary>
        public void Save(string fullpath)
        {
            List<TDEntity> alive = new List<TDEntity>();
            for (int i = 0; i < Count; i++)
            {
                if (!Entities[i].Trashed && Entities[i].EntityType != TDEntityType.MagicalAttack)
                {
                    alive.Add(Entities[i]);
                }
            }

            Serialization.Save<List<TDEntity>>(fullpath + ".entities", alive);
        }

        /// <summary>
        /// Adds the entities Save wrote under the same path, if there are any.
        /// </summary>
        public void Load(string fullpath)
        {
            List<TDEntity> saved = Serialization.LoadIfExistsFromStorage<List<TDEntity>>(fullpath + ".entities");
            foreach (TDEntity ent in saved)
            {
                Add(ent);
            }
        }

        /// <summary>
        /// Compacts once Count reaches CacheHitCap, or at once when forced, keeping the surviving
        /// entities in order. Indexes held in SelectedIndex and the entities' InteractEntity are
        /// moved with them, or set to -1 when their entity is gone.
        /// </summary>
        public void TakeOutTrash(bool force)
        {
            if (!force && Count < CacheHitCap)
            {
                return;
            }

            int[] moved = new int[Count];
            int count = 0;
            for (int i = 0; i < Count; i++)
            {
                if (Entities[i].Trashed)
                {
                    moved[i] = -1;
                }
                else
                {
                    moved[i] = count;
                    Entities[count++] = Entities[i];
                }
            }

            for (int i = 0; i < count; i++)
            {
                if (Entities[i].InteractEntity >= 0 && Entities[i].InteractEntity < moved.Length)
                {
                    Entities[i].InteractEntity = moved[Entities[i].InteractEntity];
                }
            }

            if (SelectedIndex >= 0 && SelectedIndex < moved.Length)
            {
                SelectedIndex = moved[SelectedIndex];
            }

            Count = count;
        }
    }
}
