using System.Collections.Generic;
using UnityEngine;

namespace BelvoTec
{
    // ----------------------------------------------------------------------------
    //  ChampionRaven.cs — Hugin's first word on Champions and warbands. A warning
    //  that one is near is something a player should learn once: a raven pops a
    //  tutorial (once, flagged per character).
    // ----------------------------------------------------------------------------
    internal static class ChampionRaven
    {
        /// <summary>
        /// The seen flag is kept per character under this key, so each character sees the tutorial
        /// once.
        /// </summary>
        internal const string Key = "potato_champions";
        private const string Topic = "Champions";
        private const string Text = "Some beasts rise above their kin. A champion bears a name, a crown of "
            + "stars and a primal power in its every blow. A warband marches at its back. Fell the "
            + "champion and they scatter. When it dies, stand clear: its power breaks loose.";

        internal static void Ask()
        {
            Player lp = Player.m_localPlayer;
            if (!lp || !Tutorial.instance || lp.HaveSeenTutorial(Key))
            {
                return;
            }
            // the tutorial lookup is by name, so the topic has to be in the list before it fires
            List<Tutorial.TutorialText> texts = Tutorial.instance.m_texts;
            // The tutorial text is added only if it is missing, so repeated calls don't add
            // duplicates.
            if (!texts.Exists(t => t?.m_name == Key))
            {
                texts.Add(new Tutorial.TutorialText { m_name = Key, m_topic = Topic, m_label = Topic, m_text = Text });
            }
            lp.ShowTutorial(Key);
        }
    }
}
