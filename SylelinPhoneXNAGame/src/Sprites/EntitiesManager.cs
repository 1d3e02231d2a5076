/*
 * Keeps entities in a fixed array with a live Count, plus 64 spare slots above the given capacity.
 * Add and AddRange append at Count without growing the array, and Clear only resets Count.
 * TakeOutTrash compacts away Trashed entries once Count reaches the capacity passed in.
 */
namespace Sylelin.Phone.XNA.Game.Sprites
{
    public class EntitiesManager
    {
        public int CacheHitCap;
        public int Count = 0;
        public Entity[] Entities;
        /// <summary>
        /// For example, capacity 100 gives a 164-slot array, and compaction starts at 100 entries.
        /// </summary>
        public EntitiesManager(int capacity)
        {
            CacheHitCap = capacity;

            capacity += 64;

            Entities = new Entity[capacity];
        }

        public void AddRange(Entity[] entities)
        {
            entities.CopyTo(Entities, Count);
            Count += entities.Length;
        }

        public void Add(Entity ent)
        {
            Entities[Count++] = ent;
        }

        public void Clear()
        {
            Count = 0;
        }

        /// <summary>
        /// Counts the surviving entries first, copies them in order into a temporary array, then
        /// writes them back to the front. Slots past the new Count keep their old references.
        /// </summary>
        public void TakeOutTrash()
        {
            if (Count < CacheHitCap)
            {
                return;
            }

            int count = 0;
            for (int i = 0; i < Count; i++)
            {
                if (!Entities[i].Trashed)
                {
                    count++;
                }
            }

            Entity[] tmp = new Entity[count];
            count = 0;
            for (int i = 0; i < Count; i++)
            {
                if (!Entities[i].Trashed)
                {
                    tmp[count++] = Entities[i];
                }
            }

            tmp.CopyTo(Entities, 0);

            Count = count;
        }
    }
}
