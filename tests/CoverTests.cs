/*
 * Checks how the plugin takes over bots' cover. A script behaviour named with a CoverHandoff tag
 * is taken over and renamed CoverTaken. CoverBrain is built from a parsed HandoffTag and ticked
 * after each frame, and it moves, crouches, silences and hands back threatened bots. Most tests
 * share one scene, a wall with a team 0 bot past its end and a team 1 bot across it. They check
 * the controller fields the brain sets: speedMultiplier, crouch and holdFire.
 */
using UnityEngine;
using Xunit;

namespace PayloadSpeedPack.Tests
{
    public class CoverTests
    {
        /// <summary>
        /// Set by Scene and shared by the tests, so each test calls Scene before using them.
        /// </summary>
        static Actor bot, enemy;

        // A wall; a team 0 bot beside its end, seen by a team 1 bot across it.
        static void Scene()
        {
            Game.NewMatch();
            // A 10 x 3 x 1 wall at the origin spans x from -5 to 5, so the bot at x = 8 starts
            // past its end and in the seeker's open sight, as the first test checks.
            Program.Box("Wall", new Vector3(0, 1.5f, 0), new Vector3(10, 3, 1));
            bot = Program.Soldier("Hider", 0, new Vector3(8, 0, -3));
            enemy = Program.Soldier("Seeker", 1, new Vector3(0, 0, 12));
        }

        // Fields after "CoverHandoff|1|": eagerness, search, hold, dash, duck, teams, sharp, shoot running,
        // aware range, test keys, roles, cart, cart x, y, z, push range, attackers.
        static CoverBrain Brain(string fields) { return new CoverBrain(HandoffTag.Parse("CoverHandoff|1|" + fields)); }

        static void Tick(CoverBrain brain, float seconds)
        {
            // 30 frames a second, with the brain ticked after each frame at the current Time.time.
            for (int i = 0; i < seconds * 30; i++) { Program.Frame(); brain.Tick(Time.time); }
        }

        /// <summary>
        /// Cover means the line from the seeker's eye, 1.5 m up, to the bot's chest, 1 m up, hits
        /// something.
        /// </summary>
        static bool Covered(Actor a) { return Physics.Linecast(enemy.position + Vector3.up * 1.5f, a.position + Vector3.up); }
        /// <summary>
        /// A bot the brain has not touched, or has handed back, has the default multiplier and
        /// neither crouch nor hold fire set.
        /// </summary>
        static bool Untouched(Actor a) { return a.controller.speedMultiplier == 1f && !a.controller.crouch && !a.controller.holdFire; }

        [Fact]
        public void TheHandoffIsTaken_AndAThreatenedBotEndsBehindCover()
        {
            Scene();
            Assert.False(Covered(bot));
            // Version 1 and 17 settings fields; once taken, the object is renamed with CoverTaken
            // and the same fields.
            Lua.ScriptedBehaviour sb = Program.Script("CoverHandoff|1|100|12|3|150|1|1|1|0|25|0|0|0|0|0|0|8|-1", "CoverMutator");
            string log = Game.Capture(() => Program.Run(2.5f));
            Assert.Equal("CoverTaken|1|100|12|3|150|1|1|1|0|25|0|0|0|0|0|0|8|-1", sb.gameObject.name);
            Assert.Equal(1, Game.Count(log, "[Cover] Took over the Bots Take Cover mutator's work (teams: 0, eagerness 100%"));
            Assert.True(bot.controller.crouch && Covered(bot));
        }

        [Fact]
        public void HandoffTag_Parse()
        {
            // Too few fields or a version other than 1 give null; the CoverTaken prefix parses
            // too, an unreadable eagerness falls back to 70, duck 0 is false and cart x, y, z of
            // 4, 0, 5 become CartPos.
            Assert.Null(HandoffTag.Parse("CoverHandoff|1|100|12"));
            Assert.Null(HandoffTag.Parse("CoverHandoff|2|100|12|3|150|1|0|1|0|25|0|0|0|0|0|0|8|-1"));
            HandoffTag t = HandoffTag.Parse("CoverTaken|1|x|12|3|150|0|2|1|0|25|0|1|1|4|0|5|8|1");
            Assert.Equal(70f, t.Settings.Eagerness);
            Assert.Equal(2, t.Settings.Teams);
            Assert.False(t.Settings.Duck);
            Assert.Equal(new Vector3(4, 0, 5), t.CartPos);
            Assert.Equal(1, t.Attackers);
        }

        [Fact]
        public void Teams_OnlyTheNamedTeamIsLookedAfter()
        {
            Scene();
            Tick(Brain("100|12|3|150|1|1|1|0|25|0|0|0|0|0|0|8|-1"), 0.5f);
            // Teams 1 looks after team 0 only, whose bot dashes at the 150 setting while the
            // seeker is untouched; teams 2 swaps them.
            Assert.Equal(1.5f, bot.controller.speedMultiplier);
            Assert.True(Untouched(enemy));
            Scene();
            Tick(Brain("100|12|3|150|1|2|1|0|25|0|0|0|0|0|0|8|-1"), 0.5f);
            Assert.True(Untouched(bot));
            Assert.Equal(1.5f, enemy.controller.speedMultiplier);
        }

        [Fact]
        public void Eagerness0_NeverGoes()
        {
            Scene();
            Tick(Brain("0|12|3|150|1|1|1|0|25|0|0|0|0|0|0|8|-1"), 4);
            Assert.True(Untouched(bot));
        }

        [Fact]
        public void Attackers_OnlyTakeCoverWithinPushRangeOfTheCart()
        {
            Scene();
            // Without the cart the nearest cover is 4 m south; the cart is 8 m south.
            Tick(Brain("100|12|3|150|1|1|1|0|25|0|1|1|8|0|-11|1|0"), 2);
            // Roles and cart are on with the cart at (8, 0, -11) and a push range of 1, so the bot
            // must settle within 1 m of the cart, past the nearer cover.
            Assert.True(Vector3.Distance(bot.position, new Vector3(8, 0, -11)) <= 1f);
            Assert.True(bot.controller.crouch);
        }

        [Fact]
        public void AfterHold_TheBotIsGivenBack()
        {
            Scene();
            CoverBrain brain = Brain("100|12|3|150|1|1|0|0|25|0|0|0|0|0|0|8|-1");
            Tick(brain, 1.5f);
            // The hold field is 3 s; once the bot is crouched and silent, the loop ticks one frame
            // at a time until crouch clears, giving up after 5 s.
            Assert.True(bot.controller.crouch && bot.controller.holdFire);
            float held = Time.time;
            while (bot.controller.crouch && Time.time < held + 5) Tick(brain, 1f / 30);
            // The range allows for the hold having begun up to 1.5 s before it was first seen.
            Assert.InRange(Time.time - held, 1.5f, 3.1f);
            Assert.True(Untouched(bot));
        }

        [Fact]
        public void Deaths_OnlyLoudOnesAlarmTeammates()
        {
            Scene();
            // With the seeker gone no enemy threatens the bot, so only a teammate's death can set
            // it moving.
            Object.Destroy(enemy.gameObject);
            Actor mate = Program.Soldier("Mate", 0, new Vector3(0, 0, 12)), other = Program.Soldier("Other", 0, new Vector3(1, 0, 12));
            Program.Script("CoverHandoff|1|100|12|3|150|1|1|1|0|25|0|0|0|0|0|0|8|-1", "CoverMutator");
            Program.Run(1.1f);
            // A silent kill leaves the bot alone; the loud death after it sets it dashing.
            mate.Die(null, true);
            Program.Run(1);
            Assert.True(Untouched(bot));
            other.Die(null, false);
            Program.Run(1);
            Assert.Equal(1.5f, bot.controller.speedMultiplier);
        }

        [Fact]
        public void RunInPluginOff_GivesEveryBotBack()
        {
            Scene();
            Program.Script("CoverHandoff|1|100|12|3|150|1|1|1|0|25|0|0|0|0|0|0|8|-1", "CoverMutator");
            Program.Run(2);
            Assert.True(bot.controller.crouch);
            // Turning CoverInPlugin off mid-match must give back the crouching bot within 1.1 s;
            // finally restores it for the default check in BotFixTests.
            Plugin.CoverInPlugin.Value = false;
            try
            {
                Program.Run(1.1f);
                Assert.True(Untouched(bot));
            }
            finally { Plugin.CoverInPlugin.Value = true; }
        }
    }
}
