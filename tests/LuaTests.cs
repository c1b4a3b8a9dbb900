/*
 * Checks the SpeedPack table the plugin adds to the game's Lua on the Payload map. Each test
 * starts a match, takes the engine's script and asks TankSpot, TankBox or TankBodies about places
 * whose contents the map fixes.
 */
using HarmonyLib;
using Lua;
using Lua.Proxy;
using MoonSharp.Interpreter;
using UnityEngine;
using Xunit;

namespace PayloadSpeedPack.Tests
{
    public class LuaTests
    {
        /// <summary>
        /// Replaced by each Map call, so every test calls Map before Lua or Spot.
        /// </summary>
        static Script script;

        // The Payload map in a new match, with the game's Lua given the tanks as `tank1` and `tank2`.
        static void Map()
        {
            Game.NewMatch();
            Rigidbody[] tanks = Program.PayloadMap();
            Program.Run(1.1f);   // the bridge looks once a second
            // The script is a private engine field, read through Traverse; the tanks become
            // globals so Lua code can pass them as arguments.
            script = Traverse.Create(RavenscriptManager.engine).Field("script").GetValue<Script>();
            script.Globals["tank1"] = UserData.Create(new RigidbodyProxy(tanks[0]));
            script.Globals["tank2"] = UserData.Create(new RigidbodyProxy(tanks[1]));
        }

        /// <summary>
        /// Prefixing return brings back the expression's values: several arrive as a tuple, a lone
        /// number in Number.
        /// </summary>
        static DynValue Lua(string code) { return script.DoString("return " + code); }
        // TankSpot for a 3 x 5 m tank (or the size given) at x, z, facing +z.
        static DynValue Spot(float x, float z, string rest = "nil, false, 0, 0, 0, 0, false", string size = "1.5, 2.5")
        {
            return Lua("SpeedPack.TankSpot(" + x + ", " + z + ", 0, 8, " + size + ", 2.5, 0.3, 30, 0.2, " + rest + ")");
        }

        [Fact]
        public void SpeedPack_IsAddedToTheGamesLua_AndTankSpotAnswersFromTheMap()
        {
            Map();
            Assert.Equal(1, Lua("SpeedPack.version").Number);
            DynValue r = Spot(1000, 0);
            Assert.Equal(new object[] { 0.0, 0.0, 0.0, 0.0, false }, new object[] { r.Tuple[0].Number, r.Tuple[1].Number, r.Tuple[2].Number, r.Tuple[3].Number, r.Tuple[4].Boolean });
        }

        [Fact]
        public void TankSpot_InTheWay_NoGround_TooSteep_Uneven()
        {
            Map();
            Assert.True(Spot(1008.1f, 0).Tuple[4].Boolean);   // next to the wall
            // A failed spot answers with one number: 1 at x 1200, 2 at z 30 and 3 at z 60, in the
            // order of no ground, too steep and uneven in the test's name.
            Assert.Equal(1, Spot(1200, 0).Number);
            Assert.Equal(2, Spot(1000, 30).Number);
            Assert.Equal(3, Spot(1000, 60).Number);
        }

        [Fact]
        public void Rays_LookPastTheTanks_AndOverTheCartPastWhatIsAboveItsDeck()
        {
            Map();
            Assert.Equal(0, Lua("SpeedPack.TankBodies()").Number);
            // Before the tanks are registered the rays stop on this tank's roof; once TankBodies
            // registers them, the same spot gives 0.
            Assert.Equal(2, Spot(1000, 120).Tuple[1].Number);   // on the tank's roof
            Assert.Equal(2, Lua("SpeedPack.TankBodies(tank1, tank2)").Number);
            Assert.Equal(0, Spot(1000, 120).Tuple[1].Number);
            Assert.Equal(3, Spot(1000, 90, size: "0.5, 1").Number);   // the crate under the middle
            // Naming the cart at 1000, 90 with true lets the rays reach past what stands on its
            // deck, so the crate no longer makes the spot uneven.
            Assert.Equal(1, Spot(1000, 90, "nil, true, 1000, 1, 90, 0, false", "0.5, 1").Tuple[1].Number);
        }

        [Fact]
        public void InTheWay_LeavesOutTheCartsNeighbours_Triggers_AndTheTankItself()
        {
            Map();
            string crate = "SpeedPack.TankBox(1000, 1.5, 90, 1, 1, 1, 0, 0, 0, nil, ";
            Assert.True(Lua(crate + "false, 0, 0)").Boolean);
            // Naming the cart at 1000, 90 leaves its neighbour, the crate, out.
            Assert.False(Lua(crate + "true, 1000, 90)").Boolean);
            string tank = "SpeedPack.TankBox(1000, 1.5, 120, 1, 1, 1, 0, 30, 0, ";
            Assert.True(Lua(tank + "nil, false, 0, 0)").Boolean);
            Assert.False(Lua(tank + "tank1, false, 0, 0)").Boolean);
            Program.Box("Trigger", new Vector3(1000, 1.5f, 10), new Vector3(2, 2, 2)).isTrigger = true;
            Assert.False(Lua("SpeedPack.TankBox(1000, 1.5, 10, 1, 1, 1, 0, 0, 0, nil, false, 0, 0)").Boolean);
        }

        [Fact]
        public void ChecksInPluginOff_TheTableHasOnlyTheVersion()
        {
            Game.NewMatch();
            // The match first makes sure the plugin is loaded; finally restores the setting, which
            // later tests share.
            Plugin.TankChecksInPlugin.Value = false;
            try
            {
                Map();
                Assert.Equal(1, Lua("SpeedPack.version").Number);
                Assert.True(Lua("SpeedPack.TankSpot == nil and SpeedPack.TankBox == nil and SpeedPack.TankBodies == nil").Boolean);
            }
            finally { Plugin.TankChecksInPlugin.Value = true; }
        }
    }
}
