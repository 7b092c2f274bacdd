/*
 * Tests of three eyelid add-ons in a simulated flight. EyelidMaster is checked through a lid
 * object's scale and visibility, KerbalEyelids through eyelid meshes on each eye, and
 * KerbalEyelidsController through one eyelids model under each head. The InFlight base starts a
 * flight with the named crew in its constructor and leaves it in Dispose, which xUnit calls after
 * each test. Tests click launcher buttons and GUI labels through the host, then run frames and
 * read the GUI text, transforms and animators. Blink timing comes from the frame times at which
 * something is shown, where a gap over 0.03 s starts a new blink.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EyelidsHost;
using KerbalEyelidMod;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Flight with the three add-ons started together, as the example joins them; left after each test.
    /// </summary>
    public abstract class InFlight : IDisposable
    {
        protected InFlight(params string[] names) { Flight.Start(names); }

        public void Dispose() { Flight.Leave(); }

        /// <summary>
        /// Finds the launcher button whose onTrue callback belongs to an instance of T. It gives
        /// null when there is none and throws when there are two, so a duplicated button fails the
        /// test.
        /// </summary>
        protected static ApplicationLauncherButton Button<T>() { return ApplicationLauncher.Instance.buttons.SingleOrDefault(b => b.onTrue.Target is T); }

        /// <summary>
        /// nth picks among labels with the same text, e.g. the second SLEEP row belongs to the
        /// second crew member listed; the two frames let the add-on act before the caller asserts.
        /// </summary>
        protected static void Click(string window, string label, int nth = 1)
        {
            Host.Click(window, label, nth);
            Flight.Frames(2);
        }

        protected static GameObject Model(string name) { return Flight.Model(Flight.Member(name)); }

        protected static Transform[] Named(string crew, string name)
        {
            // Inactive transforms are included, since hidden lids are switched off and must still
            // be found.
            return Model(crew).GetComponentsInChildren<Transform>(true).Where(t => t.name == name).ToArray();
        }

        protected static Animator Animator(string crew) { return Model(crew).transform.GetComponentInChildren<Animator>(); }

        /// <summary>
        /// Runs frames for that long; the times (from now) of the frames the predicate held in.
        /// </summary>
        protected static List<float> Watch(Func<bool> shown, float seconds)
        {
            List<float> times = new List<float>();
            // Times are measured from the watch start; the end is checked before each frame, so
            // the last sample may fall slightly past the requested span.
            for (float start = Time.time; Time.time < start + seconds;)
            {
                Flight.Frames(1);
                if (shown())
                    times.Add(Time.time - start);
            }
            return times;
        }
    }

    public class EyelidMasterTests : InFlight
    {
        public EyelidMasterTests() : base("Bob", "Alice") { }

        /// <summary>
        /// Steps to the next frame count divisible by 60 and one frame past it, so whatever the
        /// add-on does on those frames has taken effect.
        /// </summary>
        private static void UntilLogic()
        {
            while (Time.frameCount % 60 != 0)
                Flight.Frames(1);
            Flight.Frames(1);
        }

        /// <summary>
        /// Each crew member's model holds exactly one left lid object.
        /// </summary>
        private static Transform Lid(string crew) { return Named(crew, "Eyelid_eyeball_left").Single(); }

        [Fact]
        public void ToolbarButtonOpensTheSleepToolListingKerbalsWithEyelidLogic()
        {
            // Entered again just after a 60th frame, so no scan gives EyelidLogic before the first look.
            while (Time.frameCount % 60 != 0)
                Flight.Frames(1);
            Flight.Start(new[] { "Bob", "Alice" });
            Button<EyelidMaster>().Click();
            Flight.Frames(1);
            // Before any 60th-frame scan, the window holds only its title and Close.
            Assert.Equal(new[] { "[Kerbal Sleep Tool]", "  (Close)" }, Host.GuiLines);

            UntilLogic();
            Assert.Equal(new[] { "[Kerbal Sleep Tool]", "    Bob  (SLEEP)", "    Alice  (SLEEP)", "  (Close)" }, Host.GuiLines);
            Click("Kerbal Sleep Tool", "Close");
            Assert.Empty(Host.GuiLines);
        }

        [Fact]
        public void SleepClosesThatKerbalsLidsOverAFifthOfASecondAndStopsItsAnimatorWakeOpensThem()
        {
            UntilLogic();
            Button<EyelidMaster>().Click();
            Click("Kerbal Sleep Tool", "SLEEP", 2);

            Flight.Frames(4);
            // Four frames in, the closing lid is at about half of its full 1.015 height.
            Assert.Equal(0.5f, Lid("Alice").localScale.y / 1.015f, 1);
            Flight.Frames(5);
            // After nine frames the sleeper's lid is shown at full height with its animator
            // stopped; the other lid stays hidden at zero height with its animator running.
            Assert.Equal((true, 1.015f, false), (Lid("Alice").gameObject.activeSelf, Lid("Alice").localScale.y, Animator("Alice").enabled));
            Assert.Equal((false, 0f, true), (Lid("Bob").gameObject.activeSelf, Lid("Bob").localScale.y, Animator("Bob").enabled));
            Assert.Contains("    Alice  (WAKE)", Host.GuiLines);

            Click("Kerbal Sleep Tool", "WAKE");
            Flight.Frames(10);
            // Ten frames after WAKE, the lid is hidden again and the animator runs.
            Assert.Equal((false, 0f, true), (Lid("Alice").gameObject.activeSelf, Lid("Alice").localScale.y, Animator("Alice").enabled));
        }

        [Fact]
        public void AwakeLidsBlinkEveryTwoToSixSecondsAndOverSevenGeeAllClose()
        {
            UntilLogic();
            List<float> blinking = Watch(() => Lid("Bob").gameObject.activeSelf, 9.2f);
            // Keeps the first time of each run of shown frames, so each entry is one blink start.
            float[] starts = blinking.Where((t, i) => i == 0 || t - blinking[i - 1] > 0.03f).ToArray();
            // In 9.2 s with gaps of two to six seconds, two to four blinks can start; each gap is
            // checked with a little slack.
            Assert.InRange(starts.Length, 2, 4);
            for (int i = 1; i < starts.Length; i++)
                Assert.InRange(starts[i] - starts[i - 1], 1.99f, 6.1f);

            // At exactly 7 g the animator keeps running.
            Flight.Gee(7);
            Flight.Frames(20);
            Assert.True(Animator("Bob").enabled);
            // A blink running when the g-force rises ends by opening the lids; let one start and end first.
            while (!Lid("Bob").gameObject.activeSelf)
                Flight.Frames(1);
            Flight.Frames(10);
            Flight.Gee(7.1);
            Flight.Frames(11);
            // Just above 7 g, the lid is at full height and both animators are stopped.
            Assert.Equal((1.015f, false, false), (Lid("Bob").localScale.y, Animator("Bob").enabled, Animator("Alice").enabled));
        }

        [Fact]
        public void NoKerbalsFoundWithoutKerbalsAndTheDestroyedLauncherTakesTheButton()
        {
            Flight.Start(new string[0]);
            Button<EyelidMaster>().Click();
            Flight.Frames(1);
            // With no crew aboard, the window says none were found.
            Assert.Contains("  No Kerbals found.", Host.GuiLines);

            ApplicationLauncher.SetReady(false);
            GameEvents.onGUIApplicationLauncherDestroyed.Fire();
            // Destroying the launcher removes the button, and two ready events in a row still
            // leave just one.
            Assert.Null(Button<EyelidMaster>());
            ApplicationLauncher.SetReady(true);
            GameEvents.onGUIApplicationLauncherReady.Fire();
            GameEvents.onGUIApplicationLauncherReady.Fire();
            Assert.Single(ApplicationLauncher.Instance.buttons, b => b.onTrue.Target is EyelidMaster);

            // Flight left before the launcher's destroyed event: the next flight's button still works.
            Host.Clear();
            Flight.Start(new[] { "Bob" });
            Button<EyelidMaster>().Click();
            Flight.Frames(1);
            Assert.Contains("[Kerbal Sleep Tool]", Host.GuiLines);
        }
    }

    public class KerbalEyelidsTests : InFlight
    {
        public KerbalEyelidsTests() : base("Bob", "Alice") { }

        private static int Eyelids(string crew) { return Named(crew, "KerbalEyelid").Length; }

        private static bool[] Shown(string crew) { return Named(crew, "KerbalEyelid").Select(e => e.GetComponent<SkinnedMeshRenderer>().enabled).ToArray(); }

        [Fact]
        public void WindowTogglesEyelidsOnTheEyesInThatCrewMembersPart()
        {
            // Eyelids exist from the start of flight.
            Assert.True(Eyelids("Bob") > 0);
            // The eyelids made at start are hidden once they have blinked.
            while (Shown("Alice").Contains(true))
                Flight.Frames(1);
            // With the first crew member set to Available, the window lists only the second.
            Flight.Member("Bob").rosterStatus = ProtoCrewMember.RosterStatus.Available;
            Button<KerbalEyelids>().Click();
            // Clicking a crew row toggles that member's sleep, shown as [x].
            Click("Kerbal Eyelids", "Alice");

            Assert.Equal(new[] { "[Kerbal Eyelids]", "[x] Alice", "(Close)" }, Host.GuiLines);
            // One eyelid on each eye, shown.
            Assert.Equal(new[] { "eyeball_left", "eyeball_right" }, Named("Alice", "KerbalEyelid").Select(e => e.parent.name));
            Assert.Equal(new[] { true, true }, Shown("Alice"));
            Assert.All(Named("Alice", "KerbalEyelid"), e => Assert.NotNull(e.GetComponent<SkinnedMeshRenderer>().sharedMesh));

            Click("Kerbal Eyelids", "Alice");
            // Toggled off, that member's eyelids are removed; the member set to Available has none
            // either.
            Assert.Equal((0, 0), (Eyelids("Alice"), Eyelids("Bob")));
            Click("Kerbal Eyelids", "Close");
            Assert.Empty(Host.GuiLines);
        }

        [Fact]
        public void OverTheAccelerationThresholdEveryCrewMemberSleeps()
        {
            Button<KerbalEyelids>().Click();
            // At 2.9 g the crew stays awake; at 3.1 g both are marked asleep.
            Flight.Gee(2.9);
            Flight.Frames(2);
            Assert.Contains("[ ] Bob", Host.GuiLines);
            Flight.Gee(3.1);
            Flight.Frames(2);
            Assert.Equal(new[] { "[Kerbal Eyelids]", "[x] Bob", "[x] Alice", "(Close)" }, Host.GuiLines);
            // Both crew members of the part sleep, and each eye still has one eyelid.
            Assert.Equal(2, Eyelids("Bob"));
        }

        [Fact]
        public void EachEyelidBlinksEveryThreeToEightSecondsForAFifthOfASecond()
        {
            SkinnedMeshRenderer eyelid = Named("Bob", "KerbalEyelid")[0].GetComponent<SkinnedMeshRenderer>();
            // The third blink comes by 24 s at the latest; a second more lets the last one counted end.
            List<float> shown = Watch(() => eyelid.enabled, 25.5f);
            // Skips the first sample, which belongs to the blink showing at start, and counts only
            // blinks starting before 24.5 s.
            float[] starts = shown.Where((t, i) => i > 0 && t - shown[i - 1] > 0.03f && t < 24.5f).ToArray();

            // The eyelid is already shown on the first frame.
            Assert.InRange(shown[0], 0, 0.03f);
            Assert.InRange(starts.Length, 2, 7);
            foreach (float start in starts)
                Assert.InRange(shown.Count(t => t >= start && t < start + 1), 10, 11);

            // Asleep, the eyelids stay shown through their blinks.
            Flight.Gee(3.1);
            // 8.5 s is longer than the longest gap between blinks, so any blink hiding the eyelids
            // would show up here.
            Assert.Empty(Watch(() => Shown("Bob").Contains(false), 8.5f));
        }

        [Fact]
        public void EvaPutsEyelidsOnTheEvaModelBoardingRemovesThemKillingClearsSleep()
        {
            Part eva = Flight.Eva(Flight.Member("Bob"));
            // On EVA the eyelids sit on the EVA model, one per eye.
            Assert.Equal(2, Named("Bob", "KerbalEyelid").Length);
            Assert.Equal(0, Flight.Board(Flight.Member("Bob")));
            // After boarding, the EVA part compares equal to null.
            Assert.True(eva == null);

            Button<KerbalEyelids>().Click();
            Click("Kerbal Eyelids", "Alice");
            Flight.Kill(Flight.Member("Alice"));
            Flight.Frames(1);
            Assert.DoesNotContain("[x] Alice", Host.GuiLines);
            // Death removed the [x] row; assigned again, the member is listed awake, so the sleep
            // state was cleared.
            Flight.Member("Alice").rosterStatus = ProtoCrewMember.RosterStatus.Assigned;
            Flight.Frames(1);
            Assert.Contains("[ ] Alice", Host.GuiLines);
        }
    }

    public class KerbalEyelidsControllerTests : InFlight
    {
        public KerbalEyelidsControllerTests() : base("Bob", "Alice") { }

        private static GameObject Eyelids(string crew) { return Named(crew, "eyelids(Clone)").Single().gameObject; }

        /// <summary>
        /// Runs a frame, then checks both crew members. Closed means the eyelids model is shown and
        /// the animator did not run; open means the opposite.
        /// </summary>
        private static void AssertClosed(bool closed)
        {
            Flight.Frames(1);
            foreach (string crew in new[] { "Bob", "Alice" })
                Assert.Equal((closed, !closed), (Eyelids(crew).activeSelf, Animator(crew).ranLastFrame));
        }

        [Fact]
        public void OneModelUnderEachHeadShownAndAnimatorsStoppedWhenSleepingUnconsciousOrFrozen()
        {
            Flight.Frames(10);
            // The model hangs under the head, once per crew member.
            Assert.Equal("head", Eyelids("Bob").transform.parent.name);
            Assert.Single(Named("Alice", "eyelids(Clone)"));

            // The controller's button closes every crew member's eyes, and a second click opens
            // them.
            Button<KerbalEyelidsController>().Click();
            AssertClosed(true);
            Button<KerbalEyelidsController>().Click();
            // With the button off, 5.1 g closes the eyes; back at 5 g, freezing closes them until
            // unfrozen.
            Flight.Gee(5.1);
            AssertClosed(true);
            Flight.Gee(5);
            Flight.Freeze(true);
            AssertClosed(true);
            Flight.Freeze(false);
            Flight.Frames(1);
            Assert.True(Animator("Bob").ranLastFrame);
        }

        [Fact]
        public void AwakeTheModelsShowForAThirdOfABlinkEveryTwoToSixSeconds()
        {
            // A second past the blinks counted lets the last one end.
            List<float> shown = Watch(() => Eyelids("Bob").activeSelf, 13.5f);
            float[] starts = shown.Where((t, i) => (i == 0 || t - shown[i - 1] > 0.03f) && t < 12.5f).ToArray();

            Assert.InRange(starts.Length, 2, 6);
            // Unlike KerbalEyelids, the model is not shown at start; the first blink comes two to
            // six seconds in.
            Assert.InRange(starts[0], 1.95f, 6.05f);
            foreach (float start in starts)
                Assert.InRange(shown.Count(t => t >= start && t < start + 1), 7, 9);
        }

        [Fact]
        public void ItsButtonGoesWhenItIsDestroyedAndWithoutTheModelNothingIsAttached()
        {
            // Destroying the controller takes its button off the launcher.
            UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectsOfType<KerbalEyelidsController>().Single().gameObject);
            Assert.Null(Button<KerbalEyelidsController>());

            // Started before the launcher is ready, it adds its button once the launcher is.
            ApplicationLauncher.SetReady(false);
            new GameObject("KerbalEyelidsController").AddComponent<KerbalEyelidsController>();
            Flight.Frames(1);
            ApplicationLauncher.SetReady(true);
            GameEvents.onGUIApplicationLauncherReady.Fire();
            Assert.NotNull(Button<KerbalEyelidsController>());

            // A flight started with a temp folder lacking eyelids.mu logs the failure and attaches
            // no model.
            string log = Helpers.Output(() => Flight.Start(new[] { "Bob" }, Helpers.TempFolder()));
            Assert.Contains("[Log] [KerbalEyelids] Failed to load eyelids.mu", log);
            Assert.Empty(Named("Bob", "eyelids(Clone)"));
        }
    }
}
