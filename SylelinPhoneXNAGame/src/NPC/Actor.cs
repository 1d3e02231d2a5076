using System;

namespace Sylelin.Phone.XNA.Game.NPC
{
    /// <summary>
    /// A character the player can talk to. Name matches the ActorName of its entity on the map,
    /// whatever the case; Welcome is the first step of the conversation.
    /// </summary>
    public class Actor
    {
        public string Name = String.Empty;
        public Interaction Welcome;

        /// <summary>
        /// The name as shown to the player: underscores become spaces and every word starts with
        /// a capital, so "old_guard" gives "Old Guard".
        /// </summary>
        public string GetFixedName()
        {
            string[] words = Name.Replace("_", " ").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < words.Length; i++)
            {
                words[i] = words[i].Substring(0, 1).ToUpper() + words[i].Substring(1);
            }
            return String.Join(" ", words);
        }
    }
}
