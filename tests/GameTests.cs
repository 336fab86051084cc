using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace cylafen.Tests
{
    // Each test runs the stand-in game with the plug-in in its own process, with typed input as a
    // user does, and reads what it prints: Harmony patches stack if Awake runs twice in a process.
    public class GameTests
    {
        /// <summary>
        /// The working directory is a fresh temp folder unless one is passed, so each run starts
        /// with no config file; args is appended after the two dll paths, as with --no-controller.
        /// </summary>
        private static string Play(string input, string args = "", string dir = null)
        {
            string bin = AppContext.BaseDirectory;
            var start = new ProcessStartInfo("dotnet", $"\"{bin}Game.dll\" \"{bin}cylafen.dll\" {args}")
            {
                WorkingDirectory = dir ?? Directory.CreateTempSubdirectory("cylafen").FullName,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using var game = Process.Start(start);
            // All input is written and the stream closed before reading, so the game sees the end
            // of input once the script is done; reading to the end before WaitForExit keeps a full
            // output pipe from blocking the child.
            game.StandardInput.Write(input);
            game.StandardInput.Close();
            string output = game.StandardOutput.ReadToEnd();
            game.WaitForExit();
            return output;
        }

        // What each show printed, from the player's position on.
        private static string[] Shows(string output) => output.Split("\nplayer ").Skip(1).ToArray();

        // The body's position at the start of a show.
        private static float[] Position(string show) =>
            Regex.Match(show, @"^\(([-\d.]+), ([-\d.]+), ([-\d.]+)\)").Groups.Values.Skip(1)
                 .Select(g => float.Parse(g.Value, CultureInfo.InvariantCulture)).ToArray();

        [Fact]
        public void LoadsAndFindsTheControllerAndItsProvider()
        {
            // The 200 frames before the show give the plug-in time to start, so the log lines and
            // the first window listing are all present.
            string output = Play("frames 200\nshow\n");
            Assert.Contains("[Info   :Crawl Boost] Patched ContinuousMoveProviderBase.Update", output);
            Assert.Contains("[Info   :Crawl Boost] Plugin cylafen is loaded!", output);
            Assert.Contains("Found MoveTypeController on 'MoveTypeController', standingSpeed=3", output);
            Assert.Contains("Using the controller's move provider on 'Locomotion'", output);
            Assert.Contains("state=standing swing=0.00 walkMult=1.00 moveSpeed base=3.00 now=3.00 crawl=0.00 x1.00", output);
            Assert.Contains("window cylafen\n  1 toggle [ ] Debug mode (F3)", Shows(output)[0]);
        }

        [Fact]
        public void ArmWavingSpeedsUpStandingWalkOnly()
        {
            string[] shows = Shows(Play("hands 1.3 1.3\nstick 0 1\nframes 270\nshow\nframes 90\nshow\n" +
                                        "hands 2 -\nframes 180\nshow\nposture crawl\nframes 90\nshow\n"));
            // A swing of 1.3 on both hands lifts the base of 3.00 to 5.25, a factor of 1.75.
            Assert.Contains("moveSpeed 5.25", shows[0]);
            // At 5.25 m/s the 90 frames between the two shows move the body 5.25 along z, so 90
            // frames make one second here.
            Assert.Equal(5.25f, Position(shows[1])[2] - Position(shows[0])[2], 1);
            // One controller not tracked reads as 0: the swing averages to 1.0.
            Assert.Contains("moveSpeed 4.29", shows[2]);
            // Crawling takes the bonus away, leaving the base of 3.00.
            Assert.Contains("moveSpeed 3.00", shows[3]);
        }

        [Fact]
        public void WithoutAControllerTheBaseFollowsTheGameAndTouchDropsTheBonus()
        {
            // With --no-controller the base comes from the game, here set to 4 by the speed
            // command.
            string output = Play("frames 200\nspeed 4\nhands 1.3 1.3\nframes 90\nshow\ntouch on\nframes 1\nshow\n", "--no-controller");
            Assert.Contains("Using fallback move provider on 'Locomotion'", output);
            // The same swing of 1.3 gives the same factor as the controller case, 4 × 1.75 = 7.00.
            Assert.Contains("moveSpeed 7.00", Shows(output)[0]);
            // One frame with touch on is enough to drop back to the base.
            Assert.Contains("moveSpeed 4.00", Shows(output)[1]);
        }

        [Fact]
        public void CrawlBoostExtendsTheMoveAndResetsWhenContactIsLost()
        {
            // F3 turns debug mode on so that the show lists the Crawl line.
            string[] shows = Shows(Play("key F3\nposture crawl\ntouch on\npush 0.9 0\nframes 180\nshow\nframes 90\nshow\n" +
                                        "touch off\nframes 1\nshow\ntouch on\npush 0.2 0\nframes 180\nshow\n"));
            Assert.Contains("\n  Crawl 0.90  x2.25", shows[1]);
            // Over the 90 frames, one second, the body moves the push of 0.9 times the 2.25 boost
            // along x.
            Assert.Equal(0.9f * 2.25f, Position(shows[1])[0] - Position(shows[0])[0], 1);
            // Once touch is lost the boost is back at x1.00, whatever the crawl value still reads.
            Assert.Matches(@"\n  Crawl [\d.]+  x1\.00", shows[2]);
            // Below CrawlMin there is no boost.
            Assert.Contains("\n  Crawl 0.20  x1.00", shows[3]);
        }

        [Fact]
        public void CrawlBoostStopsShortOfAWall()
        {
            // In the first vent, whose wall's inner face is at x 0.5; the head's radius is 0.15.
            string show = Shows(Play("key F4\nframes 1\nposture crawl\ntouch on\npush 0.9 0\nframes 180\nshow\n"))[0];
            // The expected 0.34 is just short of 0.5 − 0.15 = 0.35, so the head ends up slightly
            // inside the point where it would reach the wall.
            Assert.Equal(0.34f, Position(show)[0], 2);
        }

        [Fact]
        public void TestArenaEntersLeavesAndRebuilds()
        {
            // The body is moved a little before the window is opened and F4 is pressed, so leaving
            // the arena can be seen to put it back where it was.
            string output = Play("push 0 1\nframes 9\npush 0 0\nkey F3\nframes 1\nclick 39\nframes 1\n" +
                                 "key F4\nframes 1\nshow\nkey F4\nframes 1\nshow\n" +
                                 "click 41 1.5\nframes 1\nclick 45\nframes 1\nclick 44\nframes 1\nshow\n");
            string[] shows = Shows(output);
            // In the arena the body stands near y 500, with the head 0.5 above it.
            Assert.StartsWith("(0.00, 499.95, 0.50) head (0.00, 500.45, 0.50)", shows[0]);
            Assert.Contains(" 44 button Leave arena (F4)", shows[0]);
            // After leaving, the body is back at the spot it had before entering.
            Assert.StartsWith("(0.00, 0.00, 0.10)", shows[1]);
            Assert.Contains(" 44 button Enter arena (F4)", shows[1]);
            Assert.Contains("3 vents 1.00 m wide, 0.90 m high, on layer 0", output);
            // click 41 with 1.5 changes the vent width from 1.00 to 1.50, and the arena is built
            // again at the same entry point.
            Assert.Contains("3 vents 1.50 m wide, 0.90 m high, on layer 0", output);
            Assert.StartsWith("(0.00, 499.95, 0.50)", shows[2]);
        }

        [Fact]
        public void DebugModeTogglesWithF3AndTheCheckbox()
        {
            string dir = Directory.CreateTempSubdirectory("cylafen").FullName;
            // The directory is made here so that the config file the run writes can be read
            // afterwards.
            string[] shows = Shows(Play("key F3\nframes 1\nshow\nclick 1\nframes 2\nshow\n", dir: dir));
            Assert.Contains("hand text: shown", shows[0]);
            Assert.Contains("  2 label Unknown\n      Vel  0.00, 0.00, 0.00", shows[0]);
            // click 1 clears the Debug mode checkbox, which hides both the hand text and the
            // tuning sections.
            Assert.Contains("hand text: hidden", shows[1]);
            Assert.DoesNotContain("Speed tuning", shows[1]);
            // The checkbox change is already in the file when the process ends, since the stub
            // ConfigFile saves each time a value is set.
            Assert.Contains("Enabled = False", File.ReadAllText(Path.Combine(dir, "BepInEx/config/cylafen.cfg")));
        }

        [Fact]
        public void WindowSectionsFoldAndSpeedSlidersReset()
        {
            string[] shows = Shows(Play("key F3\nframes 1\nclick 8 1.2\nframes 2\nshow\nclick 18\nframes 2\nshow\n" +
                                        "click 3\nframes 2\nshow\n"));
            Assert.Contains("  7 label Waving starts at  1.20\n  8 slider 1.200 (0..3)", shows[0]);
            // click 18 puts slider 8 back at 0.600 after it was set to 1.2.
            Assert.Contains("  8 slider 0.600 (0..3)", shows[1]);
            // click 3 folds Speed tuning, shown as [+], while Hand text stays open as [-].
            Assert.Contains("  3 toggle [ ][+] Speed tuning\n  4 toggle [x][-] Hand text", shows[2]);
        }

        [Fact]
        public void HandTextShowsTheCheckedLinesInItsColourWhileLookedAt()
        {
            string[] shows = Shows(Play("key F3\nframes 1\nclick 27\nframes 1\nclick 38 3\nframes 2\nshow\n" +
                                        "look 0 0 -1\nframes 1\nshow\nclick 30\nframes 2\nshow\nclick 23\nframes 2\nshow\n"));
            // The colour is the stub's Color.yellow, and the block ends with the single checked
            // line, Speed.
            Assert.StartsWith("(0.00, 0.00, 0.00) head (0.00, 0.50, 0.00)\nmoveSpeed 3.00\nhand text: shown, " +
                              "colour RGBA(1.000, 0.922, 0.016, 1.000), size 0.012, at (0.20, 0.35, 0.50), " +
                              "facing (0.37, 0.00, 0.93)\n  Speed 0.00 m/s (flat 0.00)\nwindow", shows[0]);
            // Looking along −z turns the view away, so the text hides.
            Assert.Contains("hand text: hidden", shows[1]);
            Assert.Contains("hand text: shown", shows[2]);
            // With no line checked the text hides.
            Assert.Contains("hand text: hidden", shows[3]);
        }

        [Fact]
        public void SettingsComeBackAtTheNextStart()
        {
            string dir = Directory.CreateTempSubdirectory("cylafen").FullName;
            // click 13 with 5 changes a slider, which makes the run save the config file so that
            // there is one to edit.
            Play("key F3\nframes 1\nclick 13 5\nframes 1\n", dir: dir);
            string cfg = Path.Combine(dir, "BepInEx/config/cylafen.cfg");
            // A preset index past the list is clamped to Custom.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("ColorPreset = 0", "ColorPreset = 42")
                                                         .Replace("CustomRed = 0.2", "CustomRed = 0.7"));
            string show = Shows(Play("frames 1\nshow\n", dir: dir))[0];
            // Red 0.7 comes from the edited file, and green 1.0 and blue 0.2 are the values that
            // were saved.
            Assert.Contains("colour RGBA(0.700, 1.000, 0.200, 1.000)", show);
            Assert.Contains(" 13 slider 5.000 (1..10)", show);
            Assert.Contains("Blue [Custom]", show);
        }
    }
}
