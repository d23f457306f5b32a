/*
 * Tests the file manager kept in Global: index handles for plain and serz files, error boxes
 * answered by a timer, closing rules for both lists, and the program's entry point. Each test gets
 * its own temp folder and initialized settings. Dispose closes every file before it deletes the
 * folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace RSBinTool.Tests
{
    public class FileManagerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh random folder under
        /// the temp path.
        /// </summary>
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Caption and private field values of the last box that Answer handled, joined with '|'.
        /// The assertions that follow the call which showed the box read it.
        /// </summary>
        string shown;
        FileManager fileManager;

        public FileManagerTests()
        {
            Directory.CreateDirectory(folder);
            Global.InitializeSettings();
            fileManager = Global.FileManager;
        }

        public void Dispose()
        {
            fileManager.CloseAllFiles();
            Directory.Delete(folder, true);
        }

        string Make(string name)
        {
            string fileName = Path.Combine(folder, name);
            // The file's content is its own name, so the file exists and is not empty.
            File.WriteAllText(fileName, name);
            return fileName;
        }

        // Answers the next message box from inside its modal loop, keeping its caption and texts.
        void Answer(DialogResult answer, Action beforeAnswer = null)
        {
            // This is a Forms timer, so it ticks on the message loop that the modal box runs. It
            // fires while the call under test is still blocked in the box.
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                // No box is open yet, so it keeps polling every 50 ms.
                if (Application.OpenForms.Count == 0)
                {
                    return;
                }
                // Stopping first means one call to Answer handles only one box.
                timer.Stop();
                Form box = Application.OpenForms[0];
                shown = box.Text;
                // Mono's box paints its message, so the text is read from the box's own fields.
                foreach (FieldInfo field in box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                {
                    shown += "|" + field.GetValue(box);
                }
                // Runs before the answer, so a Retry sees the change this makes.
                beforeAnswer?.Invoke();
                // Setting DialogResult on a modal form closes it, and ShowDialog returns this
                // value.
                box.DialogResult = answer;
            };
            timer.Start();
        }

        [Fact]
        public void OpenFileHandsOutIndexesAndOpensForReadAndWrite()
        {
            // Indexes follow the order of opening. With no access argument, the stream is opened
            // for both reading and writing.
            Assert.Equal(0, fileManager.OpenFile(Make("a.bin"), FileMode.Open));
            Assert.Equal(1, fileManager.OpenFile(Make("b.bin"), FileMode.Open, FileAccess.Read));
            Assert.True(fileManager.BaseFiles[0].CanRead && fileManager.BaseFiles[0].CanWrite);
            Assert.False(fileManager.BaseFiles[1].CanWrite);
        }

        [Fact]
        public void FailedOpenShowsErrorAndCancelReturnsMinusOne()
        {
            string missing = Path.Combine(folder, "missing.bin");
            Answer(DialogResult.Cancel);
            Assert.Equal(-1, fileManager.OpenFile(missing, FileMode.Open));
            // The box's caption comes first in shown, so this checks that the caption is
            // RSBinTool.
            Assert.StartsWith("RSBinTool|", shown);
            Assert.Contains("missing.bin", shown);
            Assert.DoesNotContain("Read Only", shown);

            Answer(DialogResult.Cancel);
            // Opening the folder path fails in a different way, and that message adds the
            // read-only hint.
            Assert.Equal(-1, fileManager.OpenFile(folder, FileMode.Open));
            Assert.Contains("Check the file is not set to 'Read Only'", shown);
            Assert.Empty(fileManager.BaseFiles);
        }

        [Fact]
        public void RetryRunsTheOpenAgain()
        {
            string late = Path.Combine(folder, "late.bin");
            // The file only appears once the box is up, so the first attempt fails and the retry
            // succeeds.
            Answer(DialogResult.Retry, () => File.WriteAllText(late, "late"));
            Assert.Equal(0, fileManager.OpenFile(late, FileMode.Open));
            Assert.Single(fileManager.BaseFiles);
        }

        [Fact]
        public void OpenSerzFileWrapsTheStreamAndPassesFailureOn()
        {
            fileManager.OpenFile(Make("a.bin"), FileMode.Open);
            // Serz handles count only serz files, so this is 0 even though its stream sits at base
            // index 1.
            Assert.Equal(0, fileManager.OpenSerzFile(Make("b.bin"), FileMode.Open));
            Assert.Equal(Path.Combine(folder, "b.bin"), fileManager.BaseFiles[1].Name);
            Assert.Single(fileManager.SerzFiles);

            Answer(DialogResult.Cancel);
            Assert.Equal(-1, fileManager.OpenSerzFile(Path.Combine(folder, "missing.bin"), FileMode.Open));
            Assert.Single(fileManager.SerzFiles);
        }

        [Fact]
        public void ClosedEntriesStayUntilAllAboveAreClosed()
        {
            for (int i = 0; i < 3; i++)
            {
                fileManager.OpenSerzFile(Make(i + ".bin"), FileMode.Open);
            }
            FileStream middle = fileManager.BaseFiles[1];
            // Closing the middle entry closes its stream but keeps its slot. Closing the top entry
            // then drops both, which leaves 3 → 1.
            fileManager.CloseFile(1);
            Assert.False(middle.CanRead);
            Assert.Equal(3, fileManager.BaseFiles.Count);
            fileManager.CloseFile(2);
            Assert.Single(fileManager.BaseFiles);

            // The serz list follows the same rule. Closing serz 0 also closes its base stream.
            fileManager.CloseSerzFile(1);
            Assert.Equal(3, fileManager.SerzFiles.Count);
            fileManager.CloseSerzFile(2);
            Assert.Single(fileManager.SerzFiles);
            fileManager.CloseSerzFile(0);
            Assert.Empty(fileManager.SerzFiles);
            Assert.False(fileManager.BaseFiles[0].CanRead);
        }

        [Fact]
        public void CloseAllFilesClosesOpenStreamsAndStartsHandlesAgain()
        {
            fileManager.OpenFile(Make("a.bin"), FileMode.Open);
            fileManager.OpenSerzFile(Make("b.bin"), FileMode.Open);
            FileStream last = fileManager.BaseFiles[1];
            fileManager.CloseFile(0);
            // Copes with the entry that is already closed. It empties both lists, so the next open
            // gets 0 again.
            fileManager.CloseAllFiles();
            Assert.False(last.CanRead);
            Assert.Empty(fileManager.BaseFiles);
            Assert.Empty(fileManager.SerzFiles);
            Assert.Equal(0, fileManager.OpenFile(Make("c.bin"), FileMode.Open));
        }

        [Fact]
        public void StartPrintsEachFileWithItsHandle()
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            // Cleared, so that the last check reads the manager that the entry point leaves in
            // Global.
            Global.FileManager = null;
            try
            {
                typeof(FileManager).Assembly.EntryPoint.Invoke(null, new object[] { new[] { Make("a.bin"), Make("b.bin") } });
            }
            finally
            {
                // Restores the console even if Main throws.
                Console.SetOut(console);
            }
            // Make rewrites each file and returns the same path, so the expected lines match
            // Main's serz handles 0 and 1.
            Assert.Equal(Make("a.bin") + ": 0" + Environment.NewLine + Make("b.bin") + ": 1" + Environment.NewLine, output.ToString());
            Assert.Empty(Global.FileManager.BaseFiles);
        }
    }
}
