/*
 * Drives two messenger windows, a customer and a consultant, through a separate relay process and
 * checks chat, file offers, downloads, saving the conversation, NOOP replies and a dropped relay.
 * Relay starts the relay program and can add a raw TCP connection, the spy, that reads or writes
 * the wire protocol in place of a window. xUnit creates one MessengerTests instance per test, so
 * each test starts its own relay first, opens both windows against it, and on Dispose closes the
 * windows before stopping the relay. Helpers type text, drop files and poll bubbles or saved files
 * until a condition holds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using ValdaZa.Core.Remote;
using Xunit;

namespace ValdaZa.Core.Tests
{
    /// <summary>
    /// The relay stand-in in its own process, on the messenger port of this machine.
    /// </summary>
    public sealed class Relay : IDisposable
    {
        /// <summary>
        /// The relay process, started with redirected standard output; the constructor and Spy both
        /// read lines from that one stream.
        /// </summary>
        public readonly Process Process;

        public Relay()
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RelayServer.exe");
            // Under the Mono runtime, detected by the presence of the Mono.Runtime type, the
            // executable is launched through the mono host with its path quoted so spaces in the
            // base directory survive; otherwise it is started directly.
            var start = Type.GetType("Mono.Runtime") != null ? new ProcessStartInfo("mono", "\"" + exe + "\"") : new ProcessStartInfo(exe);
            // UseShellExecute must be false for standard output to be redirected.
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            Process = Process.Start(start);
            // Blocks until the relay prints its first line, so the constructor returns only after
            // the process has produced output.
            Process.StandardOutput.ReadLine();
        }

        /// <summary>A third party on the relay: sees what the windows send and can speak to them.</summary>
        public TcpClient Spy()
        {
            var spy = new TcpClient("127.0.0.1", ECRemoteConsts.MessengerPort);
            // A 10 second receive timeout keeps a read on the spy from waiting forever when
            // nothing comes.
            spy.ReceiveTimeout = 10000;
            // The relay passes bytes on only to the connections it has listed, and it says so.
            var listed = "connected: " + spy.Client.LocalEndPoint;
            // Skips relay output until the line naming this spy's local endpoint; if the output
            // ends first, ReadLine returns null and the assertion fails instead of looping.
            for (var line = Process.StandardOutput.ReadLine(); line != listed; line = Process.StandardOutput.ReadLine())
                Assert.NotNull(line);
            return spy;
        }

        public void Dispose()
        {
            // Kill is only called on a live process, so a second Dispose, as in the dropped-relay
            // test, just waits on the exit that already happened.
            if (!Process.HasExited)
                Process.Kill();
            Process.WaitForExit();
        }
    }

    /// <summary>
    /// Spies connect to the fixed messenger port, so tests in this collection run one at a time
    /// rather than with two relays at once.
    /// </summary>
    [CollectionDefinition("windows", DisableParallelization = true)]
    public class WindowsCollection { }

    [Collection("windows")]
    public class MessengerTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the relay is running before
        /// either window connects.
        /// </summary>
        private readonly Relay _relay = new Relay();
        private readonly ValdazaRemoteMessenger _customer;
        private readonly ValdazaRemoteMessenger _consultant;
        /// <summary>
        /// A fresh folder per test instance keeps the source and saved files of different tests
        /// apart.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "messenger-" + Guid.NewGuid().ToString("N"));

        public MessengerTests()
        {
            Directory.CreateDirectory(_dir);
            _customer = Open("고객");
            _consultant = Open("상담원");
        }

        private static ValdazaRemoteMessenger Open(string type)
        {
            return Ui.Run(() =>
            {
                var window = new ValdazaRemoteMessenger(type);
                // The second argument shows up in the window title, as the title test checks with
                // "7".
                window.InitRemoteClient("127.0.0.1", "7");
                window.Show();
                return window;
            });
        }

        public void Dispose()
        {
            // Both windows are closed before the relay is stopped.
            Ui.Run(() => { _customer.Close(); _consultant.Close(); });
            _relay.Dispose();
        }

        private const string SaveTitle = "Where do you want to save the file?";

        /// <summary>
        /// Copies the bubbles into an array so the caller's checks run on a fixed snapshot.
        /// </summary>
        private static MessageControl.Message[] Messages(ValdazaRemoteMessenger window)
        {
            return Ui.Run(() => Ui.Field<MessageControl>(window, "MessageControl").Messages.ToArray());
        }

        /// <summary>
        /// Sets the message box text and raises its KeyDown handler with the given keys, Return
        /// unless told otherwise, as a key press would.
        /// </summary>
        private static void Type(ValdazaRemoteMessenger window, string text, Keys keys = Keys.Return)
        {
            Ui.Run(() =>
            {
                var box = Ui.Field<TextBox>(window, "tbxMessage");
                box.Text = text;
                Ui.Call(window, "tbxMessage_KeyDown", box, new KeyEventArgs(keys));
            });
        }

        /// <summary>
        /// Raises the drag-drop handler with a file-drop data object holding the paths; the
        /// two-file test shows each dropped path producing its own offer.
        /// </summary>
        private static void Drop(ValdazaRemoteMessenger window, params string[] paths)
        {
            Ui.Run(() => Ui.Call(window, "tbxMessage_DragDrop", Ui.Field<TextBox>(window, "tbxMessage"),
                new DragEventArgs(new DataObject(DataFormats.FileDrop, paths), 0, 0, 0, DragDropEffects.All, DragDropEffects.All)));
        }

        /// <summary>Waits for the saved file to be closed and to hold the bytes.</summary>
        private static void ExpectFile(string target, byte[] bytes)
        {
            Ui.WaitUntil(() =>
            {
                try
                {
                    // FileNotFoundException derives from IOException, so a target not yet created
                    // also counts as not ready.
                    return File.ReadAllBytes(target).SequenceEqual(bytes);
                }
                catch (IOException)
                {
                    return false; // still open for writing
                }
            }, "the saved " + Path.GetFileName(target));
        }

        private static void Expect(ValdazaRemoteMessenger window, MessageControl.BubblePositionEnum side, string text)
        {
            // Polls until the window holds a bubble on that side with exactly that text; the
            // description names what was awaited.
            Ui.WaitUntil(() => Messages(window).Any(m => m.BubblePosition == side && m.Text == text), side + " bubble '" + text + "'");
        }

        private string SourceFile(int size)
        {
            var path = Path.Combine(_dir, "a file " + size + ".bin");
            var bytes = new byte[size];
            // Seeding Random with the size makes the content repeatable: the same size always
            // yields the same bytes, and the size in the name, as in "a file 20000.bin", keeps two
            // sizes in separate files.
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public void WindowsAreTitledByTheLocalUserAndConnectedToTheRelay()
        {
            // Both titles are the role label followed by the value passed to InitRemoteClient.
            Assert.Equal("(Customer) 7", Ui.Run(() => _customer.Text));
            Assert.Equal("(Consultant) 7", Ui.Run(() => _consultant.Text));
            Assert.True(_customer.Client.IsConnected);
            Assert.True(_consultant.Client.IsConnected);
        }

        [Fact]
        public void EnterSendsEncryptedChatShownAsBubblesOnBothSides()
        {
            using (var spy = _relay.Spy())
            {
                var reader = new StreamReader(spy.GetStream());
                // An empty box and Return combined with Shift, Control or Alt send nothing: the
                // single bubble on each side and the first line the spy reads both belong to the
                // one real message.
                Type(_customer, "");
                Type(_customer, "not sent", Keys.Return | Keys.Shift);
                Type(_customer, "not sent", Keys.Return | Keys.Control);
                Type(_customer, "not sent", Keys.Return | Keys.Alt);
                Type(_customer, "hello, how {are} you?");

                Expect(_consultant, MessageControl.BubblePositionEnum.Left, "hello, how {are} you?");
                Expect(_customer, MessageControl.BubblePositionEnum.Right, "hello, how {are} you?");
                Assert.Single(Messages(_customer));
                Assert.Single(Messages(_consultant));
                // The box is emptied once the message has gone.
                Assert.Equal("", Ui.Run(() => Ui.Field<TextBox>(_customer, "tbxMessage").Text));

                var line = reader.ReadLine();
                Assert.StartsWith("CHAT ", line);
                Assert.DoesNotContain("hello", line);
                // Everything after the five characters "CHAT " is ciphertext; decrypting it gives
                // back the typed text, braces included.
                Assert.Equal("hello, how {are} you?", ECFormBase.TextDecrypt(line.Substring(5)));
            }
        }

        [Fact]
        public void AnAcceptedFileArrivesByteForByte()
        {
            var source = SourceFile(20000);
            var target = Path.Combine(_dir, "saved copy.bin");
            Drop(_customer, source);
            Ui.Answer("File DownLoad", "Yes");
            Ui.Answer(SaveTitle, "Save", target);

            var name = Path.GetFileName(source);
            // The receiving consultant shows its message on the right and the sender shows the
            // other resource message on the left, each with {0} replaced by the file name.
            Expect(_consultant, MessageControl.BubblePositionEnum.Right, ECRemoteResource.vGetResource("MSG10497").Replace("{0}", name));
            Expect(_customer, MessageControl.BubblePositionEnum.Left, ECRemoteResource.vGetResource("MSG10498").Replace("{0}", name));
            // The bar reaching 100, the saved bytes matching the source and the connection check
            // after it together show a full transfer that leaves the link up.
            Ui.WaitUntil(() => Ui.Run(() => Ui.Field<ProgressBar>(_consultant, "pgbar").Value) == 100, "progress 100");
            ExpectFile(target, File.ReadAllBytes(source));
            Assert.True(_consultant.Client.IsConnected);
        }

        [Fact]
        public void TwoDroppedFilesAreSentEachOnTheAnswerToItsOwnOffer()
        {
            // With the consultant closed, the spy is left to play the receiving side.
            Ui.Run(() => _consultant.Close());
            var first = SourceFile(20000);
            var second = SourceFile(30000);
            using (var spy = _relay.Spy())
            {
                var stream = spy.GetStream();
                Drop(_customer, first, second);
                // Both offers come out before any answer is sent; upper-casing the lines lets the
                // command word match regardless of case.
                Assert.StartsWith("REQFILESEND ", HttpServerTests.ReadLine(stream).ToUpperInvariant());
                Assert.StartsWith("REQFILESEND ", HttpServerTests.ReadLine(stream).ToUpperInvariant());
                // One "RESFILESEND S" answer per offer; each answer releases the download of its
                // own file, in offer order, as a length line followed by exactly that many raw
                // bytes.
                var answers = Encoding.ASCII.GetBytes("RESFILESEND S\r\nRESFILESEND S\r\n");
                stream.Write(answers, 0, answers.Length);

                foreach (var bytes in new[] { File.ReadAllBytes(first), File.ReadAllBytes(second) })
                {
                    Assert.Equal("REQFILEDOWNLOAD " + bytes.Length, HttpServerTests.ReadLine(stream).ToUpperInvariant());
                    Assert.Equal(bytes, HttpServerTests.ReadBytes(stream, bytes.Length));
                }
            }
        }

        [Fact]
        public void DownloadsGoToTheirOwnSaveFilesAndTheProgressBarCountsEachChunk()
        {
            // The customer window is closed so the spy plays the sender toward the consultant.
            Ui.Run(() => _customer.Close());
            var target = Path.Combine(_dir, "chunks.bin");
            var secondTarget = Path.Combine(_dir, "second.bin");
            var bytes = new byte[8192];
            new Random(1).NextBytes(bytes);
            using (var spy = _relay.Spy())
            {
                var stream = spy.GetStream();
                var reader = new StreamReader(stream);
                // Two offers, each accepted and saved before the next; the downloads follow.
                foreach (var file in new[] { target, secondTarget })
                {
                    var offer = Encoding.ASCII.GetBytes("REQFILESEND " + Path.GetFileName(file) + "\r\n");
                    stream.Write(offer, 0, offer.Length);
                    Ui.Answer("File DownLoad", "Yes");
                    Ui.Answer(SaveTitle, "Save", file);
                    string answer;
                    // Lines starting with "CHAT " are skipped until the answer to the offer
                    // arrives.
                    do answer = reader.ReadLine().ToUpperInvariant(); while (answer.StartsWith("CHAT "));
                    Assert.Equal("RESFILESEND S", answer);
                }

                var length = Encoding.ASCII.GetBytes("REQFILEDOWNLOAD 8192\r\n");
                stream.Write(length, 0, length.Length);
                // Half of the announced 8192 bytes, 4096, must move the bar to 50; the other half
                // brings it to 100.
                stream.Write(bytes, 0, 4096);
                Ui.WaitUntil(() => Ui.Run(() => Ui.Field<ProgressBar>(_consultant, "pgbar").Value) == 50, "progress 50");
                stream.Write(bytes, 4096, 4096);
                Ui.WaitUntil(() => Ui.Run(() => Ui.Field<ProgressBar>(_consultant, "pgbar").Value) == 100, "progress 100");
                ExpectFile(target, bytes);

                // The second announcement carries its 100 bytes in the same write; they must land
                // in the second save file, so each accepted offer keeps its own target.
                var secondDownload = Encoding.ASCII.GetBytes("REQFILEDOWNLOAD 100\r\n").Concat(bytes.Take(100)).ToArray();
                stream.Write(secondDownload, 0, secondDownload.Length);
                ExpectFile(secondTarget, bytes.Take(100).ToArray());
            }
        }

        /// <summary>
        /// Covers refusing at the question and accepting but then cancelling the save prompt; both
        /// must end like a refusal.
        /// </summary>
        [Theory]
        [InlineData("No", null)]
        [InlineData("Yes", "Cancel")]
        public void ARefusedFileClosesTheSendersStreamAndBothSidesSayIt(string question, string saveDialog)
        {
            var source = SourceFile(100);
            Drop(_customer, source);
            // The one FileStream queued for the offer is taken before the answer so its closing
            // can be watched; Single also checks that exactly one stream was queued.
            var offered = Ui.Field<System.Collections.Concurrent.ConcurrentQueue<FileStream>>(_customer, "_sendFileStreams").Single();
            Ui.Answer("File DownLoad", question);
            if (saveDialog != null)
                Ui.Answer(SaveTitle, saveDialog);

            var name = Path.GetFileName(source);
            Expect(_consultant, MessageControl.BubblePositionEnum.Right, ECRemoteResource.vGetResource("MSG10495").Replace("{0}", name));
            Expect(_customer, MessageControl.BubblePositionEnum.Left, ECRemoteResource.vGetResource("MSG10496").Replace("{0}", name));
            // A disposed FileStream reports CanRead false, which is how the closed sender stream
            // shows.
            Ui.WaitUntil(() => !offered.CanRead, "the offered file closed");
        }

        [Fact]
        public void SavingTheConversationWritesOneLinePerBubble()
        {
            Type(_customer, "question one");
            Expect(_consultant, MessageControl.BubblePositionEnum.Left, "question one");
            Type(_consultant, "answer two");
            Expect(_consultant, MessageControl.BubblePositionEnum.Right, "answer two");

            var target = Path.Combine(_dir, "talk.txt");
            // The file starts as "old" so the wait can tell when the save has overwritten it.
            File.WriteAllText(target, "old");
            Ui.Post(() => Ui.Call(_consultant, "messageSaveToolStripMenuItem_Click", null, EventArgs.Empty));
            Ui.Answer("Save Check", "Yes");
            Ui.Answer("Save As", "Save", target);
            Ui.Answer("Save", "OK");

            Ui.WaitUntil(() => File.ReadAllText(target) != "old", "the conversation file");
            // Each bubble becomes one line: "<< " for text received on the left and ">> " for the
            // window's own text on the right, seen here from the consultant's side.
            Assert.Equal(new[] { "<< question one", ">> answer two" }, File.ReadAllLines(target));
        }

        [Fact]
        public void NoopIsAnsweredAndADroppedRelayClosesTheWindow()
        {
            // Closing the consultant leaves the customer window as the only other party with the
            // spy.
            Ui.Run(() => _consultant.Close());
            using (var spy = _relay.Spy())
            {
                var stream = spy.GetStream();
                var reader = new StreamReader(stream);
                var noop = Encoding.ASCII.GetBytes("NOOP\r\n");
                for (int i = 0; i < 2; i++)
                {
                    stream.Write(noop, 0, noop.Length);
                    // Each NOOP gets an "OK" line back, and sending it twice checks that the reply
                    // repeats.
                    Assert.Equal("OK", reader.ReadLine());
                }
            }

            // Stopping the relay drops the customer's connection, and the window must then dispose
            // itself.
            _relay.Dispose();
            Ui.WaitUntil(() => _customer.IsDisposed, "the window closed");
        }
    }
}
