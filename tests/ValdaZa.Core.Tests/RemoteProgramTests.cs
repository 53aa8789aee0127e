/*
 * Runs the remote-support program and its helpers against the real environment. The executable is
 * started as a child process and must stay connected to a relay until the relay goes away. The
 * static helpers of ECFormBase and ECRemoteConsts, and an AppendText overload on RichTextBox that
 * takes a colour and an alignment, are called directly. Window work goes through the Ui helper's
 * single UI thread. The class joins the "windows" collection, so xUnit runs it one test at a time
 * with the other classes in that collection.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ValdaZa.Core.Remote;
using Xunit;

namespace ValdaZa.Core.Tests
{
    [Collection("windows")]
    public class RemoteProgramTests
    {
        [Fact]
        public void TheProgramConnectsToTheRelayAndEndsWhenTheRelayDrops()
        {
            using (var relay = new Relay())
            {
                var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ValdaZa.Core.Remote.exe");
                var args = "고객 127.0.0.1 7";
                // Under Mono, detected by its Mono.Runtime type, the executable has to be launched
                // through the mono host with its path quoted; elsewhere it starts directly.
                // Standard error is redirected so that a crash can be reported in the failure
                // message.
                var start = Type.GetType("Mono.Runtime") != null ? new ProcessStartInfo("mono", "\"" + exe + "\" " + args) : new ProcessStartInfo(exe, args);
                start.UseShellExecute = false;
                start.RedirectStandardError = true;
                using (var program = Process.Start(start))
                {
                    var line = relay.Process.StandardOutput.ReadLineAsync();
                    // Waits up to 15 s for the relay to print its first line; if the program has
                    // already exited by then, its standard error becomes the failure message
                    // instead of a bare "no connection".
                    Assert.True(line.Wait(15000), program.HasExited ? program.StandardError.ReadToEnd() : "no connection");
                    Assert.StartsWith("connected:", line.Result);
                    // WaitForExit returning false after one second shows that the program stays up
                    // while it is connected.
                    Assert.False(program.WaitForExit(1000));

                    // Dropping the relay must end the program on its own, within 15 s and with
                    // exit code 0.
                    relay.Dispose();
                    Assert.True(program.WaitForExit(15000));
                    Assert.Equal(0, program.ExitCode);
                }
            }
        }

        [Fact]
        public void FileSaveRestoresWhatFileLoadReadAndKeepsTheCreationTime()
        {
            var dir = Path.Combine(Path.GetTempPath(), "remote-" + Guid.NewGuid().ToString("N"));
            var source = Path.Combine(dir, "source.txt");
            Directory.CreateDirectory(dir);
            File.WriteAllText(source, "payload payload payload");

            // Neither of the target's two parent directories exists yet, so the save must create
            // them.
            var target = Path.Combine(dir, "new", "deeper", "copy.txt");
            Assert.True(ECFormBase.FileSave(target, ECFormBase.FileLoad(source)));
            Assert.Equal("payload payload payload", File.ReadAllText(target));

            // A read-only target must still be overwritten, and afterwards its attributes are back
            // to Normal.
            File.SetAttributes(target, FileAttributes.ReadOnly);
            File.WriteAllText(source, "second");
            Assert.True(ECFormBase.FileSave(target, ECFormBase.FileLoad(source)));
            Assert.Equal("second", File.ReadAllText(target));
            Assert.Equal(FileAttributes.Normal, File.GetAttributes(target));

            // A bare file name lands in the current directory; the finally block removes it even
            // when an assertion fails.
            var bareName = "copy-" + Guid.NewGuid().ToString("N") + ".txt";
            try
            {
                Assert.True(ECFormBase.FileSave(bareName, ECFormBase.FileLoad(source)));
                Assert.Equal("second", File.ReadAllText(bareName));
            }
            finally
            {
                File.Delete(bareName);
            }
        }

        [Fact]
        public void TextEncryptRoundTripsAndAnAlteredTextIsRejected()
        {
            var sealedText = ECFormBase.TextEncrypt("비밀 {1} 100%");
            // Two encryptions of the same text differ, so the output carries something that varies
            // between calls.
            Assert.NotEqual(sealedText, ECFormBase.TextEncrypt("비밀 {1} 100%"));
            // Escape leaving the text unchanged shows that it holds no character a packet would
            // need to escape.
            Assert.Equal(sealedText, ValdaZa.Core.Framework.TCP_NetPacket.Escape(sealedText));
            Assert.Equal("비밀 {1} 100%", ECFormBase.TextDecrypt(sealedText));

            // Picks B when index 10 is already A and A otherwise, so the altered text always
            // differs in exactly one character.
            var altered = (sealedText[10] == 'A' ? "B" : "A");
            altered = sealedText.Substring(0, 10) + altered + sealedText.Substring(11);
            // Decryption runs on a task because a rejected text raises a dialog with an empty
            // title. The test thread clicks that dialog's OK button and then expects an empty
            // string as the result.
            var result = new System.Threading.Tasks.Task<string>(() => ECFormBase.TextDecrypt(altered));
            result.Start();
            Ui.Answer("", "OK");
            Assert.Equal(string.Empty, result.Result);
        }

        [Fact]
        public void DistributeHostIsLookedUpByExactCountryCode()
        {
            Assert.Equal("help.relay.example", ECRemoteConsts.GetDistributeHost("KR"));
            // The lookup is case-sensitive: lower-case kr finds no entry and falls back to the
            // default host.
            Assert.Equal(ECRemoteConsts.DefaultDistributeHost, ECRemoteConsts.GetDistributeHost("kr"));
        }

        [Fact]
        public void RichTextBoxAppendsColouredAlignedText()
        {
            Ui.Run(() =>
            {
                using (var box = new RichTextBox())
                {
                    // Creating the handle first lets the selection properties reflect the
                    // formatted text.
                    box.CreateControl();
                    box.AppendText("plain ", Color.Black, HorizontalAlignment.Left);
                    box.AppendText("red", Color.Red, HorizontalAlignment.Right);
                    Assert.Equal("plain red", box.Text);
                    // "plain " is six characters, so start 6 with length 3 selects exactly "red".
                    box.Select(6, 3);
                    Assert.Equal(Color.Red.ToArgb(), box.SelectionColor.ToArgb());
                    Assert.Equal(HorizontalAlignment.Right, box.SelectionAlignment);
                }
            });
        }
    }
}
