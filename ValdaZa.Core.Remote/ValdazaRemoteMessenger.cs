/*
 * A chat window that talks to a peer through a Messenger_Client on MessengerPort and also carries
 * file transfers. InitRemoteClient must be called after construction: it creates the client, maps
 * incoming command names to handlers, hooks the close event and starts receiving. Chat text is
 * encrypted before sending and decrypted on arrival, then shown as bubbles, with local messages on
 * the right and the peer's on the left. A transfer runs as an offer (ReqFileSend), an answer
 * (ResFileSend) and a download (ReqFileDownload followed by the stream). The two stream queues
 * pair answers and downloads with streams in arrival order, and UI work reached from network
 * handlers is posted to the UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Net.Sockets;
using ValdaZa.Core.Framework;

namespace ValdaZa.Core.Remote
{
    public class ValdazaRemoteMessenger : ECFormBase
    {
        #region 필드
        // Offered files wait here in the order of their offers, which the peer answers in turn;
        // chosen save files wait in the order of the "S" answers, which their downloads follow.
        private readonly ConcurrentQueue<FileStream> _sendFileStreams = new ConcurrentQueue<FileStream>();
        private readonly ConcurrentQueue<FileStream> _saveFileStreams = new ConcurrentQueue<FileStream>();
        private string _host;
        private string _channelNo;
        /// <summary>
        /// Created only by InitRemoteClient. Sending, the packet handlers and FormClosed all use
        /// it, so InitRemoteClient must run before the form is used.
        /// </summary>
        public Messenger_Client Client;
        /// <summary>
        /// Display labels for the two sides. The constructor fills them from the same two resource
        /// keys and swaps the keys according to its type argument.
        /// </summary>
        private string _otherUser = string.Empty;
        private string _localUser = string.Empty;

        //송신시 Buffer 단위
        private int buffersize = 4096;

        private IContainer components;
        private Panel panel2;
        private TextBox tbxMessage;
        private ProgressBar pgbar;
        private Button btnFile;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripMenuItem messageSaveToolStripMenuItem;
        private MessageControl MessageControl;
        #endregion

        #region 생성자
        /// <summary>
        /// A type equal to "고객" takes the first branch. Any other value, including null, gets the
        /// swapped labels.
        /// </summary>
        public ValdazaRemoteMessenger(string type)
        {
            this.InitializeComponent();

            if (type == "고객")
            {
                this._otherUser = ECRemoteResource.vGetResource("LBL13149");
                this._localUser = ECRemoteResource.vGetResource("LBL20496");
            }
            else
            {
                this._otherUser = ECRemoteResource.vGetResource("LBL20496");
                this._localUser = ECRemoteResource.vGetResource("LBL13149");
            }

            #region Resource Set
            // This runs after InitializeComponent because the menu texts are looked up from the
            // resource keys that InitializeComponent stores in each item's Tag.
            ECRemoteResource.ReplaceResource(this);
            //Controls
            fileToolStripMenuItem.Text = ECRemoteResource.vGetResource(fileToolStripMenuItem.Tag as string);
            messageSaveToolStripMenuItem.Text = ECRemoteResource.vGetResource(messageSaveToolStripMenuItem.Tag as string);
            #endregion
        }
        #endregion

        #region 메소드
        public void InitRemoteClient(string host, string channelNo)
        {
            _host = host;
            _channelNo = channelNo;
            // The title shows the local label and the channel, for example "(label) 42".
            Text = ECUtil.FormatString("({0}) {1}", _localUser, channelNo);

            // Each entry routes an incoming command name to its handler, which returns false when
            // the packet's fields cannot be read.
            Client = new Messenger_Client(_host, ECRemoteConsts.MessengerPort, 10)
            {
                CommandMap = new Dictionary<string, Func<Messenger_Client, TCP_NetPacket, bool>>()
                {
                    { "RESCONSULTANTCHAT", (c, p) => OnPacketResConsultantChat(c, p) },
                    { "RESCUSTOMERCHAT", (c, p) => OnPacketResCustomerChat(c, p) },
                    { "CHAT", (c, p) => OnPacketChat(c, p) },
                    { "REQFILESEND", (c, p) => OnPacketReqFileSend(c, p) },
                    { "RESFILESEND", (c, p) => OnPacketResFileSend(c, p) },
                    { "REQFILEDOWNLOAD", (c, p) => OnPacketReqFileDownload(c, p) },
                },
            };
            // The callback is set before receiving starts, so events caused by the first packets
            // already reach OnNetworkEvent.
            Client.EventCallback = OnNetworkEvent;
            StartReceive();
        }

        public void StartReceive()
        {
            Client.StartReceive();
        }

        #region 네트워크 이벤트
        /// <summary>
        /// Only CLOSED is acted on: the client is disposed and the window closed, which also runs
        /// the FormClosed handler. Other reasons are ignored.
        /// </summary>
        private void OnNetworkEvent(Messenger_Client client, NET_EVENT_REASON reason, object state)
        {
            if (reason == NET_EVENT_REASON.CLOSED)
            {
                client.SafeDispose();

                Close();
            }
        }

        /// <summary>
        /// Both chat acknowledgements are accepted without reading any fields.
        /// </summary>
        private bool OnPacketResConsultantChat(Messenger_Client client, TCP_NetPacket rPacket)
        {
            return true;
        }

        private bool OnPacketResCustomerChat(Messenger_Client client, TCP_NetPacket rPacket)
        {
            return true;
        }

        /// <summary>
        /// The peer's text arrives encrypted. It is decrypted and shown as a left bubble, because
        /// isSender is false.
        /// </summary>
        private bool OnPacketChat(Messenger_Client client, TCP_NetPacket rPacket)
        {
            string strMessage;
            if (rPacket.Read(out strMessage) == false) return false;

            // Decrypt
            WriteMessage(ECFormBase.TextDecrypt(strMessage), Color.Blue, false);

            return true;
        }

        /// <summary>
        /// Handles a peer's offer. Only the file-name part of the sender's path is shown. On No, a
        /// local notice is written, "F" with "Cancel" is answered and a chat notice is sent. On
        /// Yes, SelectSaveFile asks for a location and sends the answer itself.
        /// </summary>
        private bool OnPacketReqFileSend(Messenger_Client client, TCP_NetPacket rPacket)
        {
            string file;

            if (rPacket.Read(out file) == false) return false;

            if (MessageBox.Show(ECUtil.FormatString(ECRemoteResource.vGetResource("MSG10494"), this._otherUser, Path.GetFileName(file)),
                "File DownLoad", MessageBoxButtons.YesNo) == DialogResult.No)
            {
                WriteMessage(ECRemoteResource.vGetResource("MSG10495").vFormat(Path.GetFileName(file)), Color.Black, true);
                client.SendMessage("ResFileSend", "F", "Cancel");
                this.Client.SendMessage("CHAT", ECFormBase.TextEncrypt(ECRemoteResource.vGetResource("MSG10496").vFormat(Path.GetFileName(file))));
            }
            else
            {
                SelectSaveFile(client, file);
            }

            return true;
        }

        /// <summary>
        /// The answer is for the oldest pending offer. "F" closes its stream. Any other answer
        /// sends the length and then the whole stream.
        /// </summary>
        private bool OnPacketResFileSend(Messenger_Client client, TCP_NetPacket rPacket)
        {
            string successOrfail;

            if (rPacket.Read(out successOrfail) == false) return false;

            FileStream sendFileStream;
            // Dequeuing pairs this answer with the oldest stream queued by the drag-and-drop or
            // file-menu handlers.
            _sendFileStreams.TryDequeue(out sendFileStream);
            if (successOrfail.vIsEquals("F"))
            {
                if (sendFileStream.vIsNotNull())
                {
                    sendFileStream.Close();
                    sendFileStream.SafeDispose();
                }
            }
            else
            {
                // The length goes first so the receiver knows how many bytes of stream data
                // follow.
                this.Client.SendMessage("ReqFileDownload", sendFileStream.Length);

                this.Client.Send(new TCP_StreamPacket(sendFileStream, -1));
            }

            return true;
        }

        /// <summary>
        /// Like the "F" branch of OnPacketResFileSend, this closes the oldest offered stream, but
        /// it does nothing when the queue is empty.
        /// </summary>
        public bool OnPacketResFileCancel(Messenger_Client client, TCP_NetPacket rPacket)
        {
            FileStream sendFileStream;
            if (_sendFileStreams.TryDequeue(out sendFileStream))
            {
                sendFileStream.Close();
                sendFileStream.SafeDispose();
            }
            return true;
        }

        public bool OnPacketReqFileDownload(Messenger_Client client, TCP_NetPacket rPacket)
        {
            CheckForIllegalCrossThreadCalls = false;

            FileStream saveFileStream = null;
            try
            {
                int fileLength;
                // The length is read as an int.
                if (!rPacket.Read(out fileLength)) return false;

                // Pairs this download with the oldest stream queued by SelectSaveFile. With none
                // queued, the method returns false before reading any data.
                if (!_saveFileStreams.TryDequeue(out saveFileStream)) return false;

                SetProgress(0);

                // Reads in buffersize chunks, and the last read takes only the remainder. With
                // 10000 bytes and 4096 the reads are 4096, 4096 and 1808. Progress shows 41 and 82
                // after the first two reads, then 100. A zero length reads nothing and leaves an
                // empty file.
                for (int i = 0; i < fileLength; i += buffersize)
                {
                    //마지막 수신시 나머지 길이만 수신.
                    if (i + buffersize > fileLength)
                    {
                        // Last partial chunk, between 1 and buffersize - 1 bytes. A length that is
                        // an exact multiple, such as 8192, never reaches this branch: it reads
                        // 4096 twice, shows 50 and then 100, and the loop ends.
                        client.Driver.ReadToStream(saveFileStream, fileLength - i);
                        SetProgress(100);
                        break;
                    }
                    else
                    {
                        // A full chunk is read only while i + buffersize ≤ fileLength, so the
                        // progress computed next never exceeds 100.
                        client.Driver.ReadToStream(saveFileStream, buffersize);
                        // Progress counts the bytes received with this chunk.
                        SetProgress((int)Math.Round((i + buffersize) * 100d / fileLength));
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // The stream is released after every download, ended or failed, so each transfer
                // needs its own save dialog.
                if (saveFileStream.vIsNotNull())
                {
                    saveFileStream.Close();
                    saveFileStream.SafeDispose();
                }
            }

            return true;
        }

        /// <summary>
        /// The download runs on the network thread, so the bar's value is queued to the UI thread.
        /// </summary>
        private void SetProgress(int value)
        {
            // Minimum and Maximum are reset on every call so that any value from 0 to 100 is
            // accepted.
            if (this.InvokeRequired) { this.BeginInvoke(new MethodInvoker(() => SetProgress(value))); return; }

            pgbar.Minimum = 0;
            pgbar.Maximum = 100;
            pgbar.Value = value;
        }

        private void SelectSaveFile(Messenger_Client client, string filename)
        {
            // Shows a dialog, so it is posted to the UI thread; posting returns at once, so the
            // network handler does not wait on the user.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(() => SelectSaveFile(client, filename)));
                return;
            }

            string strFilePath = string.Empty;

            SaveFileDialog diag = new SaveFileDialog();
            diag.Filter = "All files (*.*)|*.*";
            diag.RestoreDirectory = true;
            diag.Title = "Where do you want to save the file?";
            diag.FileName = System.IO.Path.GetFileName(filename);

            if (diag.ShowDialog() == DialogResult.OK)
            {
                strFilePath = diag.FileName;

                // FileMode.Create replaces an existing file of the same name. The stream is queued
                // for the next ReqFileDownload.
                if (strFilePath != string.Empty)
                {
                    //Download 
                    _saveFileStreams.Enqueue(new System.IO.FileStream(strFilePath, FileMode.Create, FileAccess.Write));
                }

                // The stream is queued before "S" is sent, so it is already waiting when the peer
                // replies with the download.
                client.SendMessage("ResFileSend", "S");
                WriteMessage(ECRemoteResource.vGetResource("MSG10497").vFormat(Path.GetFileName(filename)), Color.Black, true);
                this.Client.SendMessage("CHAT", ECFormBase.TextEncrypt(ECRemoteResource.vGetResource("MSG10498").vFormat(Path.GetFileName(filename))));
            }
            else
            {
                // Refusing in the dialog follows the same steps as answering No in
                // OnPacketReqFileSend.
                client.SendMessage("ResFileSend", "F", "Cancel");
                WriteMessage(ECRemoteResource.vGetResource("MSG10495").vFormat(Path.GetFileName(filename)), Color.Black, true);
                this.Client.SendMessage("CHAT", ECFormBase.TextEncrypt(ECRemoteResource.vGetResource("MSG10496").vFormat(Path.GetFileName(filename))));
            }
        }
        #endregion

        #region 이벤트 핸들러
        //window 크기 변경 이벤트
        private void ValdazaRemoteMessenger_Resize(object sender, EventArgs e)
        {
        }
        #endregion

        #region 메소드
        private void tbxMessage_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyData == Keys.Return)
            {
                if (e.Shift || e.Alt || e.Control)
                {
                    e.SuppressKeyPress = true;
                    return;
                }
                else
                {
                    // Plain Enter sends the text and clears the box; suppressing the key keeps the
                    // newline out of the multiline box.
                    btnSend_Click(sender, e);
                    tbxMessage.Text = "";
                }
                e.SuppressKeyPress = true;
            }
        }

        private void btnSend_Click(object sender, EventArgs e)
        {
            // An empty box sends nothing. Text made only of spaces is still sent.
            if (tbxMessage.Text != "")
            {
                // The text is encrypted on the wire but shown locally in plain form as a right
                // bubble.
                this.Client.SendMessage("CHAT", TextEncrypt(tbxMessage.Text));
                WriteMessage(tbxMessage.Text, Color.Black, true);
            }
        }
        private void WriteMessage(string message, Color color, bool isSender)
        {
            // Posts itself to the UI thread when called from a network handler.
            if (this.InvokeRequired) { this.BeginInvoke(new MethodInvoker(() => this.WriteMessage(message, color, isSender))); return; }

            MessageControl.BubblePositionEnum position;

            // Local messages go right and received ones go left; SaveTextData relies on this to
            // mark each line's direction.
            if (isSender)
                position = MessageControl.BubblePositionEnum.Right;
            else
                position = MessageControl.BubblePositionEnum.Left;

            MessageControl.Add(message, position);

            // Scrolls to the bottom so the newest bubble is visible.
            this.MessageControl.VerticalScroll.Value = this.MessageControl.VerticalScroll.Maximum;
        }

        /// <summary>
        /// Any failure, whether in the dialog or in the write, ends in one generic error message.
        /// </summary>
        private void SaveTextData()
        {
            try
            {
                SaveFileDialog dialog = new SaveFileDialog();
                dialog.CreatePrompt = true;
                dialog.OverwritePrompt = true;
                dialog.DefaultExt = "*.txt";
                dialog.Filter = "Text File|*.txt";

                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    // Left bubbles (the other side's) are prefixed "<< ", and all others get ">> ",
                    // one line per message.
                    File.WriteAllLines(dialog.FileName, MessageControl.Messages.vSelect(x => (x.BubblePosition == MessageControl.BubblePositionEnum.Left ? "<< " + x.Text : ">> " + x.Text)));
                }
            }
            catch (Exception)
            {
                MessageBox.Show(ECRemoteResource.vGetResource("SaveError"));
            }
        }
        #endregion
        #endregion

        private void ValdazaRemoteMessenger_Load(object sender, EventArgs e)
        {
            // The designer sets TopMost to true; it is cleared once the form loads.
            TopMost = false;
        }

        private void ValdazaRemoteMessenger_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The client is told to close and is then disposed.
            Client.OnClose();
            Client.SafeDispose();
        }

        private void btnFile_Click(object sender, EventArgs e)
        {
            // In either case the menu opens one button-height above the button's top-left corner.
            if (btnFile.PointToScreen(new Point(btnFile.Left, btnFile.Top)).Y + contextMenuStrip1.Size.Height > Screen.PrimaryScreen.WorkingArea.Height)
            {
                contextMenuStrip1.Show(btnFile, new Point(0, -btnFile.Height));
            }
            else
                contextMenuStrip1.Show(btnFile, new Point(0, -btnFile.Height));
        }

        private void btnFile_MouseHover(object sender, EventArgs e)
        {
        }

        private void tbxMessage_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops are accepted; any other data shows the no-drop effect.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effect = DragDropEffects.All;
            else
                e.Effect = DragDropEffects.None;
        }

        private void tbxMessage_DragDrop(object sender, DragEventArgs e)
        {
            // Each dropped file opens a stream, queued until its offer is answered, and sends its
            // full path as an offer.
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];

            if (files != null)
            {
                foreach (string file in files)
                {
                    // Opening the file before sending the offer ensures the stream is queued when
                    // the answer arrives. A missing or locked file throws here, and then no offer
                    // is sent. Files are offered in drop order, and answers are matched in that
                    // order.
                    _sendFileStreams.Enqueue(new System.IO.FileStream(file, FileMode.Open, FileAccess.Read));
                    this.Client.SendMessage("ReqFileSend", file);
                }
            }
        }

        private void messageSaveToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Saving runs only after the user confirms.
            if (MessageBox.Show(ECRemoteResource.vGetResource("SaveCheck"), "Save Check", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                SaveTextData();
            }
        }

        private void fileToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Existence checks on the file and path stop missing files from reaching the
            // FileStream constructor below.
            OpenFileDialog diag = new OpenFileDialog();

            diag.Filter = "All Files|*.*";
            diag.CheckFileExists = true;
            diag.CheckPathExists = true;
            diag.Multiselect = true;
            diag.RestoreDirectory = true;

            // As with drag and drop, each selected file queues its stream and sends its own offer.
            if (diag.ShowDialog() == DialogResult.OK)
            {
                foreach (var file in diag.FileNames)
                {
                    _sendFileStreams.Enqueue(new System.IO.FileStream(file, FileMode.Open, FileAccess.Read));
                    this.Client.SendMessage("ReqFileSend", file);
                }
            }
        }

        #region Designer
        /// <summary>
        /// Disposes the designer's component container before the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout. The Tag values on the two menu items are the resource keys that the
        /// constructor uses afterwards to replace their texts.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.panel2 = new System.Windows.Forms.Panel();
            this.tbxMessage = new System.Windows.Forms.TextBox();
            this.btnFile = new System.Windows.Forms.Button();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.messageSaveToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.pgbar = new System.Windows.Forms.ProgressBar();
            this.MessageControl = new MessageControl();
            this.panel2.SuspendLayout();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.tbxMessage);
            this.panel2.Controls.Add(this.btnFile);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel2.Location = new System.Drawing.Point(0, 502);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(494, 49);
            this.panel2.TabIndex = 2;
            // 
            // tbxMessage
            // 
            this.tbxMessage.AllowDrop = true;
            this.tbxMessage.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tbxMessage.Location = new System.Drawing.Point(56, 0);
            this.tbxMessage.Multiline = true;
            this.tbxMessage.Name = "tbxMessage";
            this.tbxMessage.Size = new System.Drawing.Size(438, 49);
            this.tbxMessage.TabIndex = 1;
            this.tbxMessage.DragDrop += new System.Windows.Forms.DragEventHandler(this.tbxMessage_DragDrop);
            this.tbxMessage.DragEnter += new System.Windows.Forms.DragEventHandler(this.tbxMessage_DragEnter);
            this.tbxMessage.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbxMessage_KeyDown);
            // 
            // btnFile
            // 
            this.btnFile.BackColor = System.Drawing.Color.White;
            this.btnFile.BackgroundImage = Properties.Resources.file;
            this.btnFile.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnFile.ContextMenuStrip = this.contextMenuStrip1;
            this.btnFile.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnFile.Dock = System.Windows.Forms.DockStyle.Left;
            this.btnFile.FlatAppearance.BorderColor = System.Drawing.Color.White;
            this.btnFile.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnFile.ImageAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnFile.Location = new System.Drawing.Point(0, 0);
            this.btnFile.Name = "btnFile";
            this.btnFile.Size = new System.Drawing.Size(56, 49);
            this.btnFile.TabIndex = 4;
            this.btnFile.UseVisualStyleBackColor = false;
            this.btnFile.Click += new System.EventHandler(this.btnFile_Click);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.messageSaveToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(181, 70);
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.fileToolStripMenuItem.Tag = "LBL20498";
            this.fileToolStripMenuItem.Text = " 파일";
            this.fileToolStripMenuItem.Click += new System.EventHandler(this.fileToolStripMenuItem_Click);
            // 
            // messageSaveToolStripMenuItem
            // 
            this.messageSaveToolStripMenuItem.Name = "messageSaveToolStripMenuItem";
            this.messageSaveToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.messageSaveToolStripMenuItem.Tag = "LBL20497";
            this.messageSaveToolStripMenuItem.Text = "대화내용저장";
            this.messageSaveToolStripMenuItem.Click += new System.EventHandler(this.messageSaveToolStripMenuItem_Click);
            // 
            // pgbar
            // 
            this.pgbar.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pgbar.Location = new System.Drawing.Point(0, 551);
            this.pgbar.Name = "pgbar";
            this.pgbar.Size = new System.Drawing.Size(494, 10);
            this.pgbar.Step = 1;
            this.pgbar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.pgbar.TabIndex = 3;
            // 
            // MessageControl
            // 
            this.MessageControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.MessageControl.AutoScroll = true;
            this.MessageControl.BackColor = System.Drawing.Color.White;
            this.MessageControl.BubbleIndent = 345;
            this.MessageControl.BubbleSpacing = 10;
            this.MessageControl.DrawArrow = true;
            this.MessageControl.LeftBubbleColor = System.Drawing.Color.FromArgb(240, 240, 240);
            this.MessageControl.LeftBubbleTextColor = System.Drawing.Color.Black;
            this.MessageControl.Location = new System.Drawing.Point(0, 1);
            this.MessageControl.Name = "MessageControl";
            this.MessageControl.RightBubbleColor = System.Drawing.Color.FromArgb(254, 240, 27);
            this.MessageControl.RightBubbleTextColor = System.Drawing.Color.Black;
            this.MessageControl.Size = new System.Drawing.Size(494, 495);
            this.MessageControl.TabIndex = 4;
            // 
            // ValdazaRemoteMessenger
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(494, 561);
            this.Controls.Add(this.MessageControl);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.pgbar);
            this.Name = "ValdazaRemoteMessenger";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Valdaza Remote Messenger";
            this.TopMost = true;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.ValdazaRemoteMessenger_FormClosed);
            this.Load += new System.EventHandler(this.ValdazaRemoteMessenger_Load);
            this.Resize += new System.EventHandler(this.ValdazaRemoteMessenger_Resize);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
