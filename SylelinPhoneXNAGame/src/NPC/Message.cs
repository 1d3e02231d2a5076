/*
 * Holds one dialogue message for an actor, linked to other messages by key through NextKey and
 * ParentKey, with its text split into pieces.
 */
using System;

namespace Sylelin.Phone.XNA.Game.NPC
{
    public class Message
    {
        public string Key = String.Empty;
        public string Actor = String.Empty;
        public string ActorPortrait = String.Empty;
        public string NextKey = String.Empty;
        public string ParentKey = String.Empty;
        public string[] Text;
        public bool AutoDelete;
        public bool Deleted;
        
        /// <summary>
        /// Appends each piece followed by a space, so the result ends with a space: {"Hi", "there"}
        /// gives "Hi there ".
        /// </summary>
        public string FullText
        {
            get 
            {
                string returnValue = String.Empty;
                foreach (string st in Text)
                {
                    returnValue += st + " ";
                }
                return returnValue;
            }
        }
    }
}
