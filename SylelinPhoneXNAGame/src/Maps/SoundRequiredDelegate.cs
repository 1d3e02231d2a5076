/*
 * Delegate taking a frame name and the 3D position the sound comes from.
 */
using Microsoft.Xna.Framework;

namespace Sylelin.Phone.XNA.Game.Maps
{
    public delegate void SoundRequiredDelegate(string framename, Vector3 source_position);
}
