/*
 * Tests the undo manager with audio clip moves, then the SFMT generator, unit and number
 * conversion, path splitting, the least-recently-used resource cache and the plug-in updater. The
 * undo tests move clips through Move, whose action holds the values from before the change. Undo
 * puts those values back, and Redo reapplies the later ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using PelbeTro.Comic.Modules.Animate;
using PelbeTro.Net;
using PelbeTro.Project.Design.Animation;
using PelbeTro.Utilities;
using PelbeTro.Utilities.Helpers;
using Xunit;

namespace Comic.Tests
{
    public class UtilitiesTests
    {
        /// <summary>
        /// Moves a clip as the audio timeline does: the program's action holds the values before
        /// the change and is registered after it. A repeated move is one of those that a value
        /// box registers at each change.
        /// </summary>
        private static void Move(UndoManager manager, AudioClip clip, double startTime, string name, bool isRepeated = false)
        {
            // The action is built from the clip's values before StartTime is set, so these are
            // what Undo restores.
            UndoAction action = new AudioClipPropertyChangedAction(clip, clip.StartTime, clip.Length, clip.FadeIn, clip.FadeOut, clip.MediaStart, clip.Volume, name);
            action.IsRepeated = isRepeated;
            clip.StartTime = startTime;
            manager.Register(action);
        }

        [Fact]
        public void UndoManager_UndoesAndRedoesInOrder()
        {
            UndoManager manager = new UndoManager();
            int changes = 0;
            manager.UndoManagerChanged += delegate { changes++; };
            AudioClip a = new AudioClip("audio://a.wav");
            AudioClip b = new AudioClip("audio://b.wav");
            Move(manager, a, 1, "a");
            Move(manager, b, 2, "b");
            // UndoList holds the newest action first.
            Assert.Equal(new[] { "b", "a" }, new[] { manager.UndoList[0].ToString(), manager.UndoList[1].ToString() });

            // The targets come back in an array of the item's own type.
            object[] targets = manager.Undo();
            Assert.Same(b, Assert.IsType<AudioClip[]>(targets)[0]);
            // Undoing b's move puts b back to 0 and leaves a's move in place.
            Assert.Equal(new double[] { 1, 0 }, new double[] { a.StartTime, b.StartTime });
            manager.Undo();
            Assert.Equal(0, a.StartTime);
            Assert.False(manager.CanUndo);
            Assert.Equal("a", manager.RedoList[0].Name);

            manager.Redo();
            Assert.Equal(new double[] { 1, 0 }, new double[] { a.StartTime, b.StartTime });
            Assert.True(manager.CanRedo);
            // One UndoManagerChanged event for each of two registrations, two undos and one redo
            // makes 5.
            Assert.Equal(5, changes);

            // A new action after an undo drops what could be redone.
            Move(manager, b, 3, "b2");
            // Registering b2 clears the redo list, so b's earlier move to 2 can no longer be
            // redone.
            Assert.False(manager.CanRedo);
            manager.Undo();
            // Undoing b2 restores b's value from before it, 0, and leaves a at 1.
            Assert.Equal(new double[] { 1, 0 }, new double[] { a.StartTime, b.StartTime });
        }

        [Fact]
        public void Register_MergesOnlyRepeatsOfOneEditAndSkipsWhileDisabled()
        {
            UndoManager manager = new UndoManager();
            AudioClip a = new AudioClip("audio://a.wav");
            AudioClip b = new AudioClip("audio://b.wav");
            // Two drags of the same clip are two steps.
            Move(manager, a, 1, "drag");
            Move(manager, a, 2, "drag");
            // The repeats of one value edit are one step, which holds the value before the edit;
            // a drag or another clip starts another one.
            Move(manager, a, 3, "StartTime", true);
            Move(manager, a, 4, "StartTime", true);
            Move(manager, b, 5, "StartTime", true);
            // Two drags, the merged a step (holding 2, the value before its repeats) and b's step
            // make 4 entries.
            Assert.Equal(4, manager.UndoList.Count);

            // After an undo, a repeat is a new step.
            manager.Undo();
            Move(manager, a, 6, "StartTime", true);
            // The undo removed b's step. The new repeat on a adds a step of its own instead of
            // joining the merged step still on top.
            Assert.Equal(4, manager.UndoList.Count);

            manager.IsEnabled = false;
            Move(manager, b, 7, "StartTime", true);
            manager.IsEnabled = true;
            // While disabled, the move to 7 is made but not registered, so no later undo takes b
            // back.
            Assert.Equal(4, manager.UndoList.Count);

            // Undo order: the repeat at 6 goes back to 4, the merged step to 2, then the two drags
            // to 1 and 0. b stays at 7, since its move was never registered.
            manager.Undo();
            Assert.Equal(4, a.StartTime);
            manager.Undo();
            Assert.Equal(2, a.StartTime);
            manager.Undo();
            manager.Undo();
            Assert.Equal(new double[] { 0, 7 }, new double[] { a.StartTime, b.StartTime });
        }

        [Fact]
        public void Undo_IgnoresWhatTheUndoneChangeRegisters()
        {
            UndoManager manager = new UndoManager();
            AudioClip a = new AudioClip("audio://a.wav");
            Move(manager, a, 1, "a");
            // The handler registers an action whenever the clip changes, including the change made
            // by the undo itself. That registration is ignored, so the undo list stays empty and
            // the redo list keeps the step.
            a.PropertyChanged += delegate { Move(manager, a, a.StartTime, "echo"); };
            manager.Undo();
            Assert.True(manager.CanRedo);
            Assert.False(manager.CanUndo);
        }

        [Fact]
        public void SFMT_GivesTheReferenceSequence()
        {
            SFMT generator = new SFMT(1234);
            // The first three outputs for seed 1234 are compared with fixed reference values;
            // Next(10) then has to stay within 0 to 9.
            Assert.Equal(new uint[] { 3440181298U, 1564997079U, 1510669302U }, new uint[] { generator.Next(), generator.Next(), generator.Next() });
            // Past the first block of 624 numbers, the state is generated anew.
            for (int i = 3; i < 1000; i++)
                Assert.InRange(generator.Next(10), 0U, 9U);
        }

        [Fact]
        public void Unit_ConvertsLengthsWrittenWithTheirUnit()
        {
            // Convert reads the unit written with the number and gives device units at 96 per
            // inch: 2.54 cm is 96. A comma also works as the decimal separator, as in 8,5in.
            Assert.Equal(96.0, Unit.Convert("2.54cm", "idu", "idu"), 9);
            Assert.Equal(96.0 * 8.5, Unit.Convert("8,5in", "idu", "idu"), 9);
            // A bare number takes the given source unit: 96 device units are an inch, which is 72
            // points.
            Assert.Equal(72.0, Unit.Convert("96", "idu", "pt"), 9);
        }

        [Fact]
        public void ConverterHelper_RoundTripsUnderACommaCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
            // The argument is named so that the compiler leaves out the overload that takes a WPF
            // Thickness, which the test host cannot load.
            try
            {
                // Under fr-FR, ToString still writes a dot, and ParseDouble reads it back.
                string text = ConverterHelper.ToString(value: 1234.0625);
                Assert.Equal("1234.0625", text);
                Assert.Equal(1234.0625, ConverterHelper.ParseDouble(text));
                // 0.1 + 0.2 must come back exactly equal, so the text keeps every digit a round
                // trip needs. The next case shows ParseDouble also reads the comma text the
                // current culture writes.
                Assert.Equal(0.1 + 0.2, ConverterHelper.ParseDouble(ConverterHelper.ToString(value: 0.1 + 0.2)));
                // ComicDocument writes its soundtrack times in the current culture.
                Assert.Equal(1.5, ConverterHelper.ParseDouble((1.5).ToString()));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void StringHelper_Split_LeavesOutTheEmptyPartOfARoot()
        {
            Assert.Equal(new[] { "db" }, StringHelper.Split("db://", "://"));
            Assert.Equal(new[] { "db", "a/b" }, StringHelper.Split("db://a/b", "://"));
        }

        [Fact]
        public void ResourceManager_DropsTheLeastRecentlyUsedPastTheBudget()
        {
            PelbeTro.Utilities.ResourceManager.ResourceManager cache = new PelbeTro.Utilities.ResourceManager.ResourceManager();
            cache.TotalMemory = 100;
            cache.Add("a", "A", 40);
            cache.Add("b", "B", 40);
            Assert.Equal("A", cache.Get("a"));
            cache.Add("c", "C", 40);
            // a and b fill 80 of 100. Reading a makes b the least recently used, so adding c (120
            // in total) drops b.
            Assert.Null(cache.Get("b"));
            Assert.Equal("A", cache.Get("a"));
            Assert.Equal("C", cache.Get("c"));

            // Replacing an entry frees its old size; a lower budget drops down to it.
            cache.Add("c", "C2", 10);
            // Replacing c frees its 40 and takes 10, leaving 50, so d's 50 fits at exactly 100 and
            // nothing is dropped.
            cache.Add("d", "D", 50);
            Assert.Equal("A", cache.Get("a"));
            cache.TotalMemory = 60;
            // Lowering the budget to 60 drops entries from the least recently used: c (10) leaves
            // 90, then d (50) leaves 40. a, just read, stays.
            Assert.Null(cache.Get("c"));
            Assert.Null(cache.Get("d"));
            Assert.Equal("A", cache.Get("a"));
        }

        [Fact]
        public void Update_StagesNewerFilesAndAppliesThemAtTheNextStart()
        {
            string root = Path.Combine(Path.GetTempPath(), "ComicUpdate" + Guid.NewGuid().ToString("N"));
            string plugins = Path.Combine(root, "Plugins");
            string server = Path.Combine(root, "Server");
            Directory.CreateDirectory(plugins);
            Directory.CreateDirectory(server);
            Update.TemporaryUpdatePath = Path.Combine(root, "Update");
            try
            {
                // Versions 1.0 (this assembly) and 2.9 (xunit).
                string older = typeof(UtilitiesTests).Assembly.Location;
                string newer = typeof(FactAttribute).Assembly.Location;
                // Old.dll is newer on the server, New.dll is newer locally, and Local.dll exists
                // only locally, so only Old.dll should be staged.
                File.Copy(older, Path.Combine(plugins, "Old.dll"));
                File.Copy(newer, Path.Combine(server, "Old.dll"));
                File.Copy(newer, Path.Combine(plugins, "New.dll"));
                File.Copy(older, Path.Combine(server, "New.dll"));
                File.Copy(older, Path.Combine(plugins, "Local.dll"));
                string exe = Path.Combine(root, "restart.sh");
                File.WriteAllText(exe, "#!/bin/sh\ntouch \"" + Path.Combine(root, "restarted") + "\"\n");
                // SetUnixFileMode makes the script runnable. It is not supported on Windows, so
                // this test needs a Unix host.
                File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

                // Nothing is staged yet, so there is nothing to apply and DoUpdate returns false.
                Assert.False(Update.DoUpdate(exe));
                Assert.True(Update.CheckUpdate(new Uri(server).AbsoluteUri, plugins, "*.dll"));
                // CheckUpdate only stages into TemporaryUpdatePath; the plug-in folder keeps its
                // old file until DoUpdate.
                Assert.Equal(File.ReadAllBytes(older), File.ReadAllBytes(Path.Combine(plugins, "Old.dll")));

                Assert.True(Update.DoUpdate(exe));
                Assert.Equal(File.ReadAllBytes(newer), File.ReadAllBytes(Path.Combine(plugins, "Old.dll")));
                Assert.Equal(File.ReadAllBytes(newer), File.ReadAllBytes(Path.Combine(plugins, "New.dll")));
                // DoUpdate copies the staged file into place, removes the staging folder and
                // starts the given program, which touches the restarted marker.
                Assert.False(Directory.Exists(Update.TemporaryUpdatePath));
                // The program runs in its own process, so the test waits for its marker, up to 50
                // tries of 100 ms.
                for (int i = 0; i < 50 && !File.Exists(Path.Combine(root, "restarted")); i++)
                    Thread.Sleep(100);
                Assert.True(File.Exists(Path.Combine(root, "restarted")));

                // Nothing newer: nothing staged, nothing to apply.
                Assert.False(Update.CheckUpdate(new Uri(server).AbsoluteUri, plugins, "*.dll"));
                Assert.False(Update.DoUpdate(exe));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
