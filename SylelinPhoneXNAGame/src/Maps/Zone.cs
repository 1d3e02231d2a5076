/*
 * Tracks up to 100 occupants of a zone in parallel arrays that share an index, with an id of -1
 * marking a free entry. SetOccupant fills the first free entry with an occupant's position, radius
 * and flags, and UnsetOccupant frees that entry again.
 */
using System;
using Microsoft.Xna.Framework;

namespace Sylelin.Phone.XNA.Game.Maps
{
    public class Zone
    {
        public int[] Occupants = new int[100];
        public Vector2[] OccupantsPos = new Vector2[100];
        public float[] OccupantsRadius = new float[100];
        public bool[] OccupantMissileOnlyCollision = new bool[100];
        public bool[] OccupantIsItem = new bool[100];
        public Zone()
        {
            for (int x = 0; x < Occupants.Length; x++)
            {
                Occupants[x] = -1;
            }
        }
        public void SetOccupant(int id, Vector2 pos, float radius, bool missileonlycollision, bool isitem)
        {
            // check for duplicates.
            for (int x = 0; x < Occupants.Length; x++)
            {
                // The scan stops at the first entry that matches or is free. If ids 5 and 7 sit at
                // indexes 0 and 1, SetOccupant(7, ...) returns at index 1 and leaves its stored
                // position unchanged.
                if (Occupants[x] == id)
                {
                    return;
                }
                else
                {
                    if (Occupants[x] == -1)
                    {
                        Occupants[x] = id;
                        OccupantsPos[x] = pos;
                        OccupantsRadius[x] = radius;
                        OccupantMissileOnlyCollision[x] = missileonlycollision;
                        OccupantIsItem[x] = isitem;
                        return;
                    }
                }
            }
            // Reached only when all 100 entries hold other ids.
            throw new OutOfMemoryException();
        }
        public void UnsetOccupant(int id)
        {
            for (int x = 0; x < Occupants.Length; x++)
            {
                if (Occupants[x] == id)
                {
                    // Only the id is reset; the old position, radius and flags stay until the
                    // entry is reused. An absent id is ignored.
                    Occupants[x] = -1;
                    return;
                }
            }
        }
    }
}
