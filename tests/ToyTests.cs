/*
 * Runs xUnit checks against one load of the plug-in shared through GameFixture, so pieces placed
 * and settings changed by one test are still there for the next. The first checks read back the
 * settings file the load wrote and look up registered pieces through PieceManager and Host. The
 * rest drive placed toys: a press goes through Host.Target, FrameLoop.Run advances the given
 * number of seconds, and AssertTurned compares a pivot's local rotation with an angle about an
 * axis. Host.Visit adds another copy of a placed toy, reached through Host.Copies, so the tests
 * can check that every copy follows one press and one stored state.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Jotunn.Entities;
using Jotunn.Managers;
using MellaVio.Example;
using UnityEngine;
using Xunit;

namespace MellaVio.Tests
{
    public class ToyTests : IClassFixture<GameFixture>
    {
        private readonly GameFixture game;

        public ToyTests(GameFixture game)
        {
            this.game = game;
        }

        [Fact]
        public void LoadWritesTheSettingsAddsTheTabAndRegistersEveryToyTheWorldCanPayFor()
        {
            string settings = File.ReadAllText(game.ConfigPath);
            foreach (string section in new[] { "Toy Visibility", "Comfort Levels", "Build Costs" })
            {
                // Takes the text after the section header, up to the next line that opens a
                // header. The fixture wrote 1, 1 and 8 entries in these sections, so 32 in each
                // shows the load added the missing keys. Multiline makes ^ match at each line
                // start, so only keys are counted.
                string entries = settings.Split("[" + section + "]")[1].Split("\n[")[0];
                Assert.Equal(32, Regex.Matches(entries, "^RWtoys_", RegexOptions.Multiline).Count);
            }
            Assert.Contains("CustomHammerTab = ", settings);
            // The tab setting " Toys " becomes one trimmed category. The log expects two of the 32
            // toys to fail; SettingsShapeTabVisibilityComfortAndCosts checks that RWtoys_WitchCat
            // and RWtoys_PirateHat are the two missing.
            Assert.Equal(new[] { "Toys" }, PieceManager.Instance.Categories);
            Assert.Contains("[MellaVio] Registered 30/32 toys. Failed: 2.", game.StartLog);
        }

        [Fact]
        public void HammerMenuPieceCarriesItsRegistration()
        {
            // The fixture's file has no bear entry, so these values are the bear's registration
            // with no setting overriding them.
            CustomPiece bear = Host.FindPiece("RWtoys_Bear");
            Assert.Equal("Cute Bear Toy", bear.Piece.m_name);
            Assert.Equal("An adorable little bear toy.", bear.Piece.m_description);
            Assert.NotNull(bear.Piece.m_icon);
            Assert.Equal(1, bear.Piece.m_comfort);
            Assert.Equal("RWc_Deer 50", Cost(bear));
            Assert.Equal("piece_workbench", bear.Config.CraftingStation);
            Assert.True(bear.PiecePrefab.GetComponent<ZNetView>().m_persistent);
            WearNTear wearNTear = bear.PiecePrefab.GetComponent<WearNTear>();
            Assert.Equal(1000f, wearNTear.m_health);
            // Assert.Equal compares sequences in order, so the effects must also come in this
            // order.
            Assert.Equal(new[] { "vfx_Place_wood", "sfx_build_hammer_wood" }, bear.Piece.m_placeEffect.m_effectPrefabs.Select(effect => effect.m_prefab.name));
            Assert.Equal(new[] { "vfx_destroyed", "sfx_wood_break" }, wearNTear.m_destroyedEffect.m_effectPrefabs.Select(effect => effect.m_prefab.name));

            // One interaction component serves several prefabs, so each kind of behaviour drives
            // more than one toy.
            Assert.All(new[] { "RWtoys_Wooden_Horse", "RWtoys_yoyo" }, name => Assert.NotNull(Prefab(name).GetComponent<RockingHorseInteract>()));
            Assert.All(new[] { "RWtoys_train", "RWtoys_Plane", "RWtoys_Robot_Blue" }, name => Assert.NotNull(Prefab(name).GetComponent<ToyTrainInteract>()));
            Assert.All(new[] { "RWtoys_elephant", "RWtoys_Robot_Egg" }, name => Assert.NotNull(Prefab(name).GetComponent<ElephantKeyInteract>()));
            Assert.All(new[] { "RWtoys_Yellow_Box", "RWtoys_Blue_Box", "RWtoys_Green_Box", "RWtoys_Orange_Box", "RWtoys_LightOrange_Box" }, name => Assert.NotNull(Prefab(name).GetComponent<YellowBoxInteract>()));
            // GetComponent with an interface type finds any component that implements it, so null
            // means the plain robot has no interaction at all.
            Assert.Null(Prefab("RWtoys_Robot").GetComponent<Interactable>());
        }

        [Fact]
        public void SettingsShapeTabVisibilityComfortAndCosts()
        {
            // Every piece takes the tab from the setting, including the hidden cone.
            Assert.All(PieceManager.Instance.Pieces, piece => Assert.Equal("Toys", piece.Config.Category));
            // Binding the same section and key again returns the entry the plug-in already bound,
            // so setting Value here changes the live setting; the empty default and description do
            // not replace it.
            var tab = Host.PluginObject.GetComponent<MellaVio>().Config.Bind("General", "CustomHammerTab", string.Empty, string.Empty);
            // A tab of only spaces counts as unset, and the categories fall back to "Syrino".
            // Padding around a name is trimmed, and the last assignment restores the fixture's
            // value for later tests.
            tab.Value = "  ";
            Assert.Equal(new[] { "Syrino" }, ToyRegistrar.GetAllCategories());
            tab.Value = " Toys ";
            Assert.Equal(new[] { "Toys" }, ToyRegistrar.GetAllCategories());

            // RWtoys_cone = false keeps the piece registered but disabled, and FindPiece does not
            // return it.
            Assert.False(PieceManager.Instance.Pieces.Single(piece => piece.PiecePrefab.name == "RWtoys_cone").Config.Enabled);
            Assert.Null(Host.FindPiece("RWtoys_cone"));
            // The fixture asks for comfort -3, and the registered comfort is 0.
            Assert.Equal(0, Host.FindPiece("RWtoys_Cat").Piece.m_comfort);

            // Pairs may be separated by spaces. A repeated item stays as two requirements, which
            // still makes four pairs.
            Assert.Equal("Wood 2, Stone 3", Cost(Host.FindPiece("RWtoys_train")));
            Assert.Equal("Wood 1, Stone 1, Resin 1, Wood 1", Cost(Host.FindPiece("RWtoys_Telescope")));
            // Each of the next five settings (five pairs, an amount of 0, no amount, 2.5, Gold) is
            // expected to end as a RWc_Deer cost instead, whose amount differs by toy: 10, 60 or
            // 100.
            Assert.Equal("RWc_Deer 10", Cost(Host.FindPiece("RWtoys_Rocket")));
            Assert.Equal("RWc_Deer 10", Cost(Host.FindPiece("RWtoys_Boat")));
            Assert.Equal("RWc_Deer 60", Cost(Host.FindPiece("RWtoys_Dog")));
            Assert.Equal("RWc_Deer 10", Cost(Host.FindPiece("RWtoys_musketeer")));
            Assert.Equal("RWc_Deer 100", Cost(Host.FindPiece("RWtoys_Clown")));
            Assert.DoesNotContain(PieceManager.Instance.Pieces, piece => piece.PiecePrefab.name == "RWtoys_WitchCat" || piece.PiecePrefab.name == "RWtoys_PirateHat");
        }

        [Fact]
        public void RockingHorseRocksForFiveSecondsAndYoyoWiggles()
        {
            GameObject horse = Host.Place("RWtoys_Wooden_Horse");
            Transform pivot = horse.transform.Find("RockingPivot");
            // A held press returns false; only a tap starts the rock.
            Assert.False(Host.Target("RWtoys_Wooden_Horse").Interact(Host.Player, true, false));
            Assert.Contains("Sound: sfx_RWtoys_RockingHorse_Creak", GameFixture.Capture(() => Host.Target("RWtoys_Wooden_Horse").Interact(Host.Player, false, false)));
            // One second after the press the pivot leans -6.1 degrees about forward. At 5.1
            // seconds it is upright again.
            FrameLoop.Run(1f);
            AssertTurned(pivot, -6.1f, Vector3.forward);
            FrameLoop.Run(4.1f);
            AssertTurned(pivot, 0f, Vector3.forward);

            Host.Place("RWtoys_yoyo");
            // The yoyo shares the horse's component but names its action Wiggle.
            Assert.EndsWith("Wiggle", ((Hoverable)Host.Target("RWtoys_yoyo")).GetHoverText());
        }

        [Fact]
        public void TrainPlaneAndRobotRunOnceEach()
        {
            Transform train = Host.Place("RWtoys_train").transform.Find("TrackCenter").Find("pivot");
            Assert.Contains("Sound: sfx_RWtoys_Train", GameFixture.Capture(() => Host.Target("RWtoys_train").Interact(Host.Player, false, false)));
            // At 10 s the train stands half round. At the first ten seconds' average of 18 degrees
            // a second, 0.1 s more would be 1.8 degrees, beyond AssertTurned's margin. So being
            // back at 0 at 20.1 s means it stopped after one lap, and the press while running
            // returned false without restarting it.
            FrameLoop.Run(10f);
            AssertTurned(train, 180f, Vector3.up);
            Assert.False(Host.Target("RWtoys_train").Interact(Host.Player, false, false));
            FrameLoop.Run(10.1f);
            AssertTurned(train, 0f, Vector3.up);

            Transform propeller = Host.Place("RWtoys_Plane").transform.Find("TrackCenter").Find("Sphere");
            Assert.Contains("Sound: sfx_RWtoys_Plane", GameFixture.Capture(() => Host.Target("RWtoys_Plane").Interact(Host.Player, false, false)));
            FrameLoop.Run(1f);
            // Adding 360 degrees only flips the quaternion's sign, which AssertTurned accepts. So
            // this checks the same pose as -2571.4285 + 8 × 360 = 308.57 degrees. The propeller is
            // at rest at 0 by 7 s.
            AssertTurned(propeller, -2571.4285f, Vector3.forward);
            FrameLoop.Run(6f);
            AssertTurned(propeller, 0f, Vector3.forward);
            Assert.EndsWith("Spin propeller", ((Hoverable)Host.Target("RWtoys_Plane")).GetHoverText());

            Transform robot = Host.Place("RWtoys_Robot_Blue").transform.Find("TrackCenter").Find("pivot");
            Assert.Contains("Sound: sfx_RWtoys_Robot_Blue", GameFixture.Capture(() => Host.Target("RWtoys_Robot_Blue").Interact(Host.Player, false, false)));
            // At 0.16 s the robot has risen to between 0.29 and 0.3. At 0.82 s in all it has
            // turned half round about up.
            FrameLoop.Run(0.16f);
            Assert.InRange(robot.localPosition.y, 0.29f, 0.3f);
            FrameLoop.Run(0.66f);
            AssertTurned(robot, 180f, Vector3.up);
        }

        [Fact]
        public void WindUpKeysTurnWhileTheBulbBlinks()
        {
            foreach (string toyName in new[] { "RWtoys_elephant", "RWtoys_Robot_Egg" })
            {
                GameObject toy = Host.Place(toyName);
                Transform key = toy.transform.Find("TrackCenter").Find("Sphere");
                Light bulb = toy.transform.Find("Bulb").GetComponent<Light>();
                // The elephant's key turns about forward and the egg's about right; one component
                // drives both.
                Vector3 axis = toyName == "RWtoys_elephant" ? Vector3.forward : Vector3.right;
                Assert.True(Host.Target(toyName).Interact(Host.Player, false, false));
                FrameLoop.Run(2f);
                // Two seconds in, the key stands at -36 degrees and the bulb is lit with a colour
                // other than white.
                AssertTurned(key, -36f, axis);
                Assert.True(bulb.enabled);
                Assert.True(bulb.intensity > 0f);
                Assert.NotEqual(Color.white, bulb.color);
                FrameLoop.Run(19f);
                // At 21 s the key is back at 0 and the bulb is off, white and at zero intensity,
                // so the run ends by resetting the light.
                AssertTurned(key, 0f, axis);
                Assert.False(bulb.enabled);
                Assert.Equal(Color.white, bulb.color);
                Assert.Equal(0f, bulb.intensity);
            }
        }

        [Fact]
        public void LetterBoxTurnsToItsStoredFace()
        {
            GameObject box = Host.Place("RWtoys_Blue_Box");
            ZDO zdo = box.GetComponent<ZNetView>().GetZDO();
            Assert.True(Host.Target("RWtoys_Blue_Box").Interact(Host.Player, false, false));
            // The first press stores face 1 in the ZDO. A press during the turn returns false and
            // leaves the stored face as it is.
            Assert.Equal(1, zdo.GetInt("MellaVio_YellowBoxState", 0));
            Assert.False(Host.Target("RWtoys_Blue_Box").Interact(Host.Player, false, false));
            FrameLoop.Run(0.5f);
            // Half a second later, stored face 1 shows as 90 degrees about up.
            AssertTurned(box.transform.Find("TrackCenter").Find("pivot"), 90f, Vector3.up);

            // The copy Visit builds stands at 90 degrees with no FrameLoop.Run in between and
            // plays no sound, so it takes the stored face rather than replaying the turn.
            string visitLog = GameFixture.Capture(() => Host.Visit("RWtoys_Blue_Box"));
            AssertTurned(Host.Copies("RWtoys_Blue_Box")[1].transform.Find("TrackCenter").Find("pivot"), 90f, Vector3.up);
            Assert.DoesNotContain("Sound:", visitLog);

            // Seven more presses, each 0.52 s apart so the last turn has finished, make eight in
            // all and bring the stored face back to 0.
            for (int press = 2; press <= 8; press++)
            {
                Assert.True(Host.Target("RWtoys_Blue_Box").Interact(Host.Player, false, false));
                FrameLoop.Run(0.52f);
            }
            Assert.Equal(0, zdo.GetInt("MellaVio_YellowBoxState", 0));
        }

        [Fact]
        public void PressOnTheInteractionChildStartsEveryCopyOnce()
        {
            Host.Place("RWtoys_Wooden_Horse");
            Interactable target = Host.Target("RWtoys_Wooden_Horse");
            // The press lands on a proxy rather than the horse's own component. Its hover text
            // gives the piece name, then the key E and the action.
            Assert.IsType<RockingHorseInteractionProxy>(target);
            Assert.Equal("Wooden Rocking Horse\n[<color=yellow><b>E</b></color>] Rock", ((Hoverable)target).GetHoverText());

            Host.Visit("RWtoys_Wooden_Horse");
            string log = GameFixture.Capture(() => Assert.True(Host.Target("RWtoys_Wooden_Horse").Interact(Host.Player, false, false)));
            // One press plays the creak twice, once for each copy after Visit. Every copy
            // Host.Copies lists then leans -6.1 degrees after a second.
            Assert.Equal(2, Regex.Matches(log, "Sound: sfx_RWtoys_RockingHorse_Creak").Count);
            FrameLoop.Run(1f);
            Assert.All(Host.Copies("RWtoys_Wooden_Horse"), horse => AssertTurned(horse.transform.Find("RockingPivot"), -6.1f, Vector3.forward));
        }

        [Fact]
        public void UnloadUnsubscribesFromPrefabRegistration()
        {
            // OnPrefabsRegistered is a private static event field, so its value is the chain of
            // subscribed handlers: non-null while the plug-in listens, and null once the last one
            // is removed.
            FieldInfo handlers = typeof(PrefabManager).GetField("OnPrefabsRegistered", BindingFlags.Static | BindingFlags.NonPublic);
            Assert.NotNull(handlers.GetValue(null));
            UnityEngine.Object.Destroy(Host.PluginObject);
            Assert.Null(handlers.GetValue(null));
        }

        private static GameObject Prefab(string prefabName)
        {
            // Single throws when no piece, or more than one, has the name. Unlike FindPiece, this
            // searches all registered pieces, disabled ones too.
            return PieceManager.Instance.Pieces.Single(piece => piece.PiecePrefab.name == prefabName).PiecePrefab;
        }

        private static string Cost(CustomPiece piece)
        {
            // Lists the requirements in their stored order as "Item Amount", joined by ", ",
            // matching how the expected strings are written.
            return string.Join(", ", piece.Config.Requirements.Select(requirement => requirement.Item + " " + requirement.Amount));
        }

        /// <summary>
        /// q and -q are the same rotation, so the two agree when their dot product is about 1 either
        /// way; the margin is about 0.2 degrees.
        /// </summary>
        private static void AssertTurned(Transform pivot, float degrees, Vector3 axis)
        {
            Quaternion expected = Quaternion.AngleAxis(degrees, axis);
            Quaternion actual = pivot.localRotation;
            // For unit quaternions this is the cosine of half the angle between them.
            // acos(0.999998) is about 0.002 radians, so up to 0.004 radians, or 0.23 degrees,
            // passes.
            double dot = expected.x * actual.x + expected.y * actual.y + expected.z * actual.z + expected.w * actual.w;
            // The message shows the raw components, so a failure reveals where the pivot actually
            // stands.
            Assert.True(Math.Abs(dot) > 0.999998, pivot.name + " stands at " + actual.x + ", " + actual.y + ", " + actual.z + ", " + actual.w);
        }
    }
}
