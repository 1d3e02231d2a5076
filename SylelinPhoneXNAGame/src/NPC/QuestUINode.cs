/*
 * An Actor for a quest node; the constructor runs Load, which sets its Name.
 */
using Sylelin.Phone.XNA.Game;

namespace Sylelin.Phone.XNA.Game.NPC
{
    public class QuestUINode : Actor
    {
        public QuestUINode(IAssetsManager assets)
        {
            Load(assets);
        }
        public void Load(IAssetsManager assets)
        {
            Name = "Quest Node";
        }
    }
}
