using System;
using System.Collections.Generic;

namespace Sylelin.Phone.XNA.Game.NPC
{
    /// <summary>
    /// One step of a conversation: what the actor says ("|" starts a new line) and the answers
    /// offered. A non-empty AcceptQuest gives that quest instead of showing the step.
    /// </summary>
    public class Interaction
    {
        public string Text = String.Empty;
        public string AcceptQuest = String.Empty;
        public List<PlayerQuestion> Questions = new List<PlayerQuestion>();
    }
}
