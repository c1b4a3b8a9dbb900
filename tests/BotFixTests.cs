using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace PayloadSpeedPack.Tests
{
    public class BotFixTests
    {
        static Vector3 At(float x, float z) { return new Vector3(x, 0, z); }
        /// <summary>
        /// Reads one of ActorManager's private int fields through Harmony's Traverse, so the tests
        /// can watch the sight-check iterators and the per-frame count.
        /// </summary>
        static int Field(string name) { return Traverse.Create(ActorManager.instance).Field(name).GetValue<int>(); }

        [Fact]
        public void Load_BindsEveryConfigEntryWithItsDefault_AndApplies13Patches()
        {
            Assert.Equal(13, Game.Count(Game.LoadLog, "] Patched: "));
            Assert.DoesNotContain("Could not patch", Game.LoadLog);
            Assert.Contains("Payload Speed Pack 0.4.0 loaded. Press F8 in a match for the frame meter.", Game.LoadLog);
            int entries = 0;
            // Looks at the plugin's static non-public fields whose type name begins with
            // ConfigEntry; each must still hold its default, which also catches another test that
            // forgot to restore a value.
            foreach (FieldInfo f in typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            {
                if (!f.FieldType.Name.StartsWith("ConfigEntry")) continue;
                Traverse entry = Traverse.Create(f.GetValue(null));
                Assert.Equal(entry.Property("DefaultValue").GetValue(), entry.Property("Value").GetValue());
                entries++;
            }
            Assert.Equal(11, entries);
        }

        [Fact]
        public void Vehicles_TanksAndCarsGetCarInput_PlanesKeepThePlaneCode_OthersStand()
        {
            Game.NewMatch();
            Actor tank = Program.Soldier("Tank bot", 0, At(0, 0)), car = Program.Soldier("Car bot", 0, At(5, 0));
            Actor pilot = Program.Soldier("Pilot", 0, At(10, 0)), other = Program.Soldier("Other", 0, At(15, 0));
            // Both drivers head for z = 50, so their car input on z is clamped to 1.
            tank.controller.destination = car.controller.destination = At(0, 50);
            Program.Drive<Tank>(tank);
            Program.Drive<Car>(car);
            // Airplane keeps the plane code, which puts its throttle in the z of airplaneInput, so
            // 0.5 shows that code still ran; Tank, Car and plain Vehicle are neither Airplane nor
            // Plane and would fail its cast.
            Program.Drive<Airplane>(pilot).throttle = 0.5f;
            Program.Drive<Vehicle>(other);
            string log = Game.Capture(() => Program.Run(1));
            // A car input of 1 moves the body 5f * deltaTime a frame, about 5 m in the one second
            // run, so more than 4 shows the car code drove both, while the plain Vehicle must not
            // have moved at all.
            Assert.True(tank.seat.vehicle.body.position.z > 4 && car.seat.vehicle.body.position.z > 4);
            Assert.Equal(At(15, 0), other.seat.vehicle.body.position);
            Assert.Equal(0.5f, pilot.controller.airplaneInput.z);
            Assert.Equal(1, Game.Count(log, "'Tank bot's Tank' (Tank) driven by Tank bot is now driven with the car/tank code."));
            Assert.Equal(1, Game.Count(log, "'Car bot's Car' (Car) driven by Car bot is now driven with the car/tank code."));
            Assert.Equal(1, Game.Count(log, "(Vehicle) driven by Other is a vehicle type the bots have no driving code for"));
            Assert.DoesNotContain("Pilot", log);
        }

        [Fact]
        public void Vehicles_AnErrorInThePlaneCodeIsCaught()
        {
            Game.NewMatch();
            // Without a body, GenerateAirplaneInput throws a NullReferenceException at
            // v.body.position; it must be logged once as caught, and no [Unity] line means it
            // never reached the stub's message handler.
            Program.Drive<Plane>(Program.Soldier("Broken pilot", 0, At(0, 0)), body: false);
            string log = Game.Capture(() => Program.Run(0.2f));
            Assert.Equal(1, Game.Count(log, "driven by Broken pilot threw an error in the plane code (caught): NullReferenceException"));
            Assert.DoesNotContain("[Unity]", log);
        }

        [Fact]
        public void BotWithoutASquad_TargetingWorks_WarnedOnce_SquadNullAfter()
        {
            Game.NewMatch();
            // The loner is created first, so in the unpatched game its squad.holdFire read throws
            // and ends UpdateAI before any bot, the enemy included, gets a target.
            Actor loner = Program.Soldier("Loner", 0, At(0, 0), squad: false), enemy = Program.Soldier("Enemy", 1, At(0, 10));
            string log = Game.Capture(() => Program.Run(0.5f));
            Assert.Same(enemy, loner.controller.target);
            Assert.Same(loner, enemy.controller.target);
            // The squad stays null, so the missing squad is worked around and not filled in.
            Assert.Null(loner.controller.squad);
            Assert.Equal(1, Game.Count(log, "'Loner' is not in a squad"));
        }

        [Fact]
        public void SightCheck_SkipsTheBadPair_AndGoesOnForEveryoneElse()
        {
            Game.NewMatch();
            Actor a = Program.Soldier("A", 0, At(0, 0)), b = Program.Soldier("B", 0, At(5, 0));
            // Bad is registered on team 1 and then destroyed, so reaching its gameObject in the
            // sight check throws MissingReferenceException; A and B must still end up seeing
            // exactly X and Y, with the error logged at most once.
            Object.Destroy(Program.Soldier("Bad", 1, At(0, 30)).gameObject);
            Actor x = Program.Soldier("X", 1, At(0, 20)), y = Program.Soldier("Y", 1, At(5, 20));
            string log = Game.Capture(() => Program.Run(1));
            Assert.Equal(new[] { x, y }, a.seen);
            Assert.Equal(new[] { x, y }, b.seen);
            Assert.DoesNotContain("[Unity]", log);
            Assert.True(Game.Count(log, "Caught an error in the game's sight check") <= 1);
        }

        [Fact]
        public void SightCheck_ThreeErrorsInARow_StartOver()
        {
            Game.NewMatch();
            // Team 0's only bot is destroyed, so every one of the four pairs throws; at one pair a
            // frame the first two are stepped past, and the third error in a row sends both
            // iterators back to 0.
            Object.Destroy(Program.Soldier("Bad", 0, At(0, 0)).gameObject);
            for (int i = 0; i < 4; i++) Program.Soldier("S" + i, 1, At(i, 20));
            Program.Frame();
            Program.Frame();
            Assert.Equal(2, Field("interactionIteratorTeam1"));
            Program.Frame();
            Assert.Equal(0, Field("interactionIteratorTeam1"));
            Assert.Equal(0, Field("interactionIteratorTeam0"));
        }

        [Fact]
        public void Eyesight_FromTheTimer_NeverBelowTheGamesPace_CappedByConfig()
        {
            Game.NewMatch();
            // 28 by 29 bots make 812 pairs, and 812 over the 15 frames of a half-second round is
            // 54.1, rounded up to 55, above the game's ceil(812 / 42) = 20.
            for (int i = 0; i < 28; i++) Program.Soldier("R" + i, 0, At(i, 0));
            for (int i = 0; i < 29; i++) Program.Soldier("B" + i, 1, At(i, 50));
            try
            {
                // 812 pairs: 55 a frame for a round in 0.5 s at 30 fps; the game's own pace is 20.
                Assert.Equal(55, PerFrame());
                Plugin.EyesightMaxPerFrame.Value = 40;
                Assert.Equal(40, PerFrame());
                // A 100 s round asks for only ceil(812 / 3000) = 1 and the cap of 10 is lower
                // still, yet the result does not drop below the game's 20.
                Plugin.EyesightRound.Value = 100f;
                Plugin.EyesightMaxPerFrame.Value = 10;
                Assert.Equal(20, PerFrame());
                // Adding 72 to each side makes 100 by 101 bots; Register's ceil(10100 / 42) = 241
                // is clamped to 200, and that stands although the cap is 10.
                for (int i = 0; i < 72; i++) { Program.Soldier("R", 0, At(i, 0)); Program.Soldier("B", 1, At(i, 50)); }
                Assert.Equal(200, PerFrame());   // 10000 pairs: the game's pace is at most 200
            }
            finally { Plugin.EyesightRound.Value = 0.5f; Plugin.EyesightMaxPerFrame.Value = 400; }
        }

        static int PerFrame() { Program.Frame(); return Field("interactionUpdatesPerFrame"); }

        [Fact]
        public void ConfigOff_LeavesTheGamesOwnCode()
        {
            Game.NewMatch();
            Plugin.FixVehicleDriving.Value = Plugin.FixSquadless.Value = Plugin.GuardSightLoop.Value = Plugin.TimedEyesight.Value = false;
            try
            {
                Game.NewMatch();
                // A Tank is not an Airplane, so the game's cast in the plane code throws
                // InvalidCastException and the tank stays at the origin.
                Actor tank = Program.Soldier("Off tank", 0, At(0, 0));
                tank.controller.destination = At(0, 50);
                Program.Drive<Tank>(tank);
                Object.Destroy(Program.Soldier("Off bad", 1, At(0, 30)).gameObject);
                for (int i = 0; i < 50; i++) Program.Soldier("Off", 1, At(i, 40));
                string log = Game.Capture(() => Program.Run(0.5f));
                Assert.Contains("driven by Off tank threw an error in the plane code (caught): InvalidCastException", log);
                Assert.Equal(At(0, 0), tank.seat.vehicle.body.position);
                // One team 0 bot against 51 team 1 bots is 51 pairs, and the game's ceil(51 / 42)
                // = 2 stands without the timer.
                Assert.Equal(2, Field("interactionUpdatesPerFrame"));
                Assert.Contains("[Unity] MissingReferenceException", log);
                Assert.Equal(0, Field("interactionIteratorTeam1"));   // stuck on the bad pair

                Game.NewMatch();
                Actor loner = Program.Soldier("Off loner", 0, At(0, 0), squad: false), enemy = Program.Soldier("Off enemy", 1, At(0, 10));
                log = Game.Capture(() => Program.Run(0.2f));
                // The unpatched squad read reaches the stub's message handler, and since the loner
                // comes first the enemy's target stays null.
                Assert.Contains("[Unity] NullReferenceException", log);
                Assert.Null(enemy.controller.target);
                Assert.DoesNotContain("not in a squad", log);
            }
            finally { Plugin.FixVehicleDriving.Value = Plugin.FixSquadless.Value = Plugin.GuardSightLoop.Value = Plugin.TimedEyesight.Value = true; }
        }
    }
}
