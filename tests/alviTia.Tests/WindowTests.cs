/*
 * Drives the program's real form inside the test process. Window runs the form on its own STA
 * thread and answers dialogs automatically. The tests use reflection to read and set private
 * controls and to call private handlers, marshalling onto the window thread with Do and waiting
 * for background runs with Await. Each test then checks the form's state and the resulting
 * archive, read through BackupTests.ReadBackup or SharpZipLib.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using TCX.Configuration;
using Xunit;

namespace BackupAndRestoreDb.Tests
{
    /// <summary>
    /// The program's window on its own STA thread with its message loop. Its modal boxes (forms of
    /// that thread under Mono) are answered by a timer there: a file dialog gets File and Save/Open,
    /// a message box the button Answer or OK; their texts go to Boxes. Every wait has a time limit.
    /// </summary>
    sealed class Window : IDisposable
    {
        /// <summary>
        /// Assigned on the window thread just before Application.Run, so it is only certain to be
        /// set after Start has returned.
        /// </summary>
        public BackUpRestoreForm Form;
        /// <summary>
        /// Object initializers run after the constructor has already started the thread, so these
        /// are set late; that is safe only because the timer reads them when a box appears, which
        /// follows a later click or the startup help.
        /// </summary>
        public string Answer = "Yes", File;
        /// <summary>
        /// Added to under a lock on the window thread; tests read it without one.
        /// </summary>
        public readonly List<string> Boxes = new List<string>();
        readonly ManualResetEvent shown = new ManualResetEvent(false);
        readonly Thread thread;

        public Window(params string[] args)
        {
            thread = new Thread(() =>
            {
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                HashSet<Form> answered = new HashSet<Form>();
                // The timer is created on the window thread, so its Tick runs there and can touch
                // the forms directly.
                timer.Tick += (s, e) =>
                {
                    // Takes each open form other than the main one that belongs to this thread and
                    // was not seen before; HashSet.Add returning false skips repeats. ToArray
                    // snapshots the list because clicking closes forms and changes OpenForms.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => !(f is BackUpRestoreForm) && !f.InvokeRequired && answered.Add(f)).ToArray())
                    {
                        FieldInfo text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        lock (Boxes) Boxes.Add(text != null ? (string)text.GetValue(box) : box.Text);
                        // The first empty ComboBox of exactly that type is taken to be the file
                        // name box.
                        ComboBox name = box.Controls.OfType<ComboBox>().FirstOrDefault(c => c.GetType() == typeof(ComboBox) && c.Text == "");
                        if (name != null) name.Text = File;
                        // The first button labelled Answer, OK, Save or Open is clicked; a box
                        // without one is closed.
                        Button button = box.Controls.OfType<Button>().FirstOrDefault(b => new[] { Answer, "OK", "Save", "Open" }.Contains(b.Text));
                        if (button != null) button.PerformClick(); else box.Close();
                    }
                };
                timer.Start();
                // The form is created after the timer starts, so boxes shown during startup, such
                // as the command-line help, are answered too.
                Form = new BackUpRestoreForm(args);
                Form.Shown += (s, e) => shown.Set();
                // Returns when the form closes; the thread then ends, which is what Closed waits
                // for.
                Application.Run(Form);
                timer.Dispose();
            });
            // STA is needed for the dialogs and drag and drop; as a background thread a stuck
            // window cannot keep the test process alive.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        public Window Start()
        {
            Assert.True(shown.WaitOne(30000), "the window was not shown");
            return this;
        }

        /// <summary>
        /// True only when the thread ended within 60 seconds.
        /// </summary>
        public bool Closed() { return thread.Join(60000); }

        /// <summary>
        /// Reads a private field of the form; a wrong name throws, because GetField returns null.
        /// </summary>
        public T Get<T>(string field) { return (T)typeof(BackUpRestoreForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form); }

        public void Call(string handler, object sender, EventArgs e) { typeof(BackUpRestoreForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, new[] { sender, e }); }

        /// <summary>
        /// PerformClick has to run on the window thread, so tests call this inside Do.
        /// </summary>
        public void Click(string button) { Get<Button>(button).PerformClick(); }

        /// <summary>Runs on the window's thread, after what the window has queued so far.</summary>
        public T Do<T>(Func<T> f)
        {
            // BeginInvoke queues the call behind messages already posted, which is what lets Await
            // use an empty Do to flush them.
            IAsyncResult r = Form.BeginInvoke(f);
            Assert.True(r.AsyncWaitHandle.WaitOne(60000), "the window did not answer");
            return (T)Form.EndInvoke(r);
        }

        public void Do(Action a) { Do(() => { a(); return 0; }); }

        /// <summary>Waits for the run the last button started, and for the messages it queued.</summary>
        public void Await()
        {
            // The form keeps its last background run in _lastRunningTh; null means nothing was
            // started.
            Thread run = Get<Thread>("_lastRunningTh");
            Assert.True(run == null || run.Join(120000), "the run did not end");
            Do(() => { });
        }

        /// <summary>
        /// Item texts joined with '|', so a check on "text|" means another item follows.
        /// </summary>
        public string Items(string list) { return Do(() => string.Join("|", Get<ListView>(list).Items.Cast<ListViewItem>().Select(i => i.Text))); }

        public void Dispose()
        {
            // Closing is queued onto the window thread only while it still runs; a window already
            // closed is just joined.
            if (thread.IsAlive)
                Form.BeginInvoke((Action)Form.Close);
            Assert.True(Closed(), "the window did not close");
        }
    }

    public class WindowTests
    {
        /// <summary>Extension 100 with a password and a voicemail; returns the voicemail's path.</summary>
        static string Configure(string root)
        {
            Extension ext = PhoneSystem.Root.GetTenants()[0].CreateExtension();
            ext.Number = "100";
            ext.FirstName = "Ann";
            ext.AuthPassword = "secret";
            ext.Save();
            string mail = Path.Combine(root, "Data", "Ivr", "Voicemail", "Extensions", "100", "msg1.wav");
            Directory.CreateDirectory(Path.GetDirectoryName(mail));
            File.WriteAllText(mail, "voice");
            return mail;
        }

        static string[] Names(string zip, out XmlDocument doc)
        {
            string[] names;
            doc = BackupTests.ReadBackup(zip, out names);
            // Backslashes are changed to '/' so entry names compare the same whichever way they
            // were written.
            return names.Select(n => n.Replace('\\', '/')).ToArray();
        }

        [Fact]
        public void Start_ShowsTheTitle_OrTheControllerErrorWithTheControlsDisabled()
        {
            Install.Make();
            using (Window w = new Window().Start())
            {
                // The three values are joined into one string so a single Do reads them together
                // on the window thread.
                Assert.Equal("BRIVOLIA Phone System Backup and Restore Tool 1 True", w.Do(() => w.Form.Text + " " + w.Get<ListView>("dbListView").Columns.Count + " " + w.Get<Button>("borwseBackButton").Enabled));
                w.Do(() => w.Call("BackUpRestoreForm_KeyDown", w.Form, new KeyEventArgs(Keys.Escape)));
                Assert.True(w.Closed(), "Escape did not close the idle window");
            }
            string root = Install.Make();
            File.WriteAllText(Path.Combine(root, "Data", "Logs"), "");   // the log folder cannot be made, so neither can the controller
            using (Window w = new Window("backup", Path.Combine(root, "b.zip")).Start())   // the arguments are ignored
            {
                Assert.Equal("Please setup db connnection in BackupAndRestoreDb.exe.file and restart the application False False", w.Do(() => w.Form.Text + " " + w.Get<Button>("borwseBackButton").Enabled + " " + w.Get<CheckBox>("voiceMailcheckBox").Enabled));
                w.Do(() => w.Call("BackUpRestoreForm_KeyDown", w.Form, new KeyEventArgs(Keys.Escape)));
                Assert.True(w.Closed(), "Escape did not close the window");
            }
        }

        [Fact]
        public void BackupButton_WritesTheTickedFoldersAndTheDatabase()
        {
            string root = Install.Make();
            Configure(root);
            Directory.CreateDirectory(Path.Combine(root, "Data", "Ivr", "Prompts"));
            File.WriteAllText(Path.Combine(root, "Data", "Ivr", "Prompts", "hold.wav"), "music");
            string zip = Path.Combine(root, "b.zip");
            using (Window w = new Window { File = zip }.Start())
            {
                w.Do(() => w.Click("borwseBackButton"));
                // The whole callback runs in one window-thread turn, so the values are read
                // straight after the backup starts: controls are disabled and Escape sent during
                // the run must not close the form.
                string during = w.Do(() =>
                {
                    w.Get<CheckBox>("voiceMailcheckBox").Checked = true;
                    w.Get<CheckBox>("voicePromptcheckBox").Checked = true;
                    w.Click("backupDbButton");
                    w.Call("BackUpRestoreForm_KeyDown", w.Form, new KeyEventArgs(Keys.Escape));
                    return w.Get<TextBox>("backUpTextBox").Text + " " + w.Get<Button>("exitButton").Enabled + w.Get<Button>("backupDbButton").Enabled + w.Get<CheckBox>("voiceMailcheckBox").Enabled + w.Form.ControlBox;
                });
                w.Await();
                Assert.Equal(zip + " FalseFalseFalseFalse", during);
                // After the run the form is still visible and its buttons are enabled again.
                Assert.Equal("True True True", w.Do(() => w.Form.Visible + " " + w.Get<Button>("exitButton").Enabled + " " + w.Get<Button>("backupDbButton").Enabled));
                Assert.Contains("Operation Successful", w.Do(() => w.Get<RichTextBox>("statusTextBox").Text));
                Assert.Contains("Backup database finished...", w.Items("dbListView"));
                Assert.Contains("Saving voicemails...|", w.Items("filesListView"));
            }
            XmlDocument doc;
            string[] names = Names(zip, out doc);
            Assert.Contains("voicemails/100/msg1.wav", names);
            Assert.Contains("httpprompts/hold.wav", names);
            // A normal backup keeps the password, unlike the support archive below.
            Assert.Equal("secret", doc.SelectSingleNode("//Extension[Number='100']/AuthPassword").InnerText);
        }

        [Fact]
        public void RestoreButton_RestoresTheChosenBackup_OrSaysThatItIsMissing()
        {
            string root = Install.Make();
            string mail = Configure(root);
            string zip = Path.Combine(root, "b.zip");
            Assert.Contains("Operation Successful", Install.Hidden("hidden", "backup", zip, "/voicemails"));
            PhoneSystem.Root.GetTenants()[0].GetExtensions().Single().Delete();
            File.Delete(mail);
            using (Window w = new Window { File = zip }.Start())
            {
                // A path with no file behind it makes the run end with the missing-file message.
                w.Do(() => { w.Get<TextBox>("restoreTextBox").Text = zip + ".missing"; w.Click("restoreDbButton"); });
                w.Await();
                Assert.Equal("The source file doesn't exist. PLease select another one", w.Do(() => w.Get<RichTextBox>("statusTextBox").Text));
                // The open dialog is answered with File, pointing the restore box back at the real
                // archive.
                w.Do(() => w.Click("browseButton"));
                w.Do(() => w.Click("restoreDbButton"));
                w.Await();
                Assert.Contains("Restoring voicemails...", w.Items("filesListView"));
                Assert.Contains("Operation Successfull", w.Do(() => w.Get<RichTextBox>("statusTextBox").Text));
                Assert.True(w.Do(() => w.Get<Button>("restoreDbButton").Enabled && w.Get<Button>("exitButton").Enabled));
            }
            // Both the deleted voicemail and the deleted extension are back after the restore.
            Assert.Equal("voice", File.ReadAllText(mail));
            Assert.Equal("Ann", PhoneSystem.Root.GetTenants()[0].GetExtensions().Single().FirstName);
        }

        [Fact]
        public void GenerateSupportInfo_WarnsUnlessLogLevel3_AndWritesTheSupportZip()
        {
            string root = Install.Make();
            Configure(root);
            Parameter pass = PhoneSystem.Root.CreateParameter();
            pass.Name = "WEBSERVERPASS";
            pass.Value = "webpass";
            pass.Save();
            string zip = Path.Combine(root, "s.zip");
            // Answer "No" declines the verbose-logs question, so no archive is written on the
            // first click.
            using (Window w = new Window { File = zip, Answer = "No" }.Start())
            {
                w.Do(() => w.Click("browseGenSupButton"));
                w.Do(() => w.Click("genSupInfobutton"));
                Assert.Contains(w.Boxes, b => b.EndsWith("without verbose logs?"));
                Assert.False(File.Exists(zip));
                // With LogLevel 3 in the logger ini the second click asks nothing, which the
                // unchanged box count shows.
                File.WriteAllText(Path.Combine(root, "Bin", "BRIVOLIALogger.ini"), "[General]\r\nLogLevel=3\r\n");
                int boxes = w.Boxes.Count;
                w.Do(() => w.Click("genSupInfobutton"));
                w.Await();
                Assert.Equal(boxes, w.Boxes.Count);
            }
            XmlDocument doc;
            string[] names = Names(zip, out doc);
            Assert.Contains("BRIVOLIATunnel.ini", names);
            Assert.Contains("BRIVOLIALogger.ini", names);
            Assert.Contains("Logs/alviTiaAndRestore.log", names);
            Assert.Contains(names, n => n.StartsWith("ExtraLogging/sollavexIPConfig_"));
            Assert.DoesNotContain(names, n => n.StartsWith("voicemails"));
            // The support archive leaves out voicemails and the web server password parameter, and
            // blanks the extension passwords.
            Assert.Null(doc.SelectSingleNode("//Parameter[Name='WEBSERVERPASS']"));
            Assert.Equal("", doc.SelectSingleNode("//Extension[Number='100']/AuthPassword").InnerText);
            using (ZipFile file = new ZipFile(zip))
            {
                ZipEntry netstat = file.Cast<ZipEntry>().Single(e => e.Name.Replace('\\', '/').StartsWith("ExtraLogging/sollavexCustomNetStat_"));
                Assert.StartsWith("Active Connections", new StreamReader(file.GetInputStream(netstat)).ReadToEnd());
            }
        }

        [Fact]
        public void CommandLineBackup_WithExit_WritesTheZipAndClosesTheWindow()
        {
            string root = Install.Make();
            Configure(root);
            string zip = Path.Combine(root, "c.zip");
            // Start is not called because the /exit run closes the window itself; Closed waits for
            // that.
            Window w = new Window("backup", zip, "/voicemails", "/exit");
            Assert.True(w.Closed(), "the window did not close by itself");
            XmlDocument doc;
            Assert.Contains("voicemails/100/msg1.wav", Names(zip, out doc));
            Assert.Equal("Ann", doc.SelectSingleNode("//Extension[Number='100']/FirstName").InnerText);
        }

        [Theory]
        [InlineData("BRIVOLIA Backup and Restore utility", "?")]
        [InlineData("Invalid arguments Please read the help", "/bogus")]
        [InlineData("Please provide a valid file path!!!  Please read the help", "backup", "/voicemails")]
        public void CommandLine_ShowsTheHelpBoxAndCloses(string start, params string[] args)
        {
            Install.Make();
            Window w = new Window(args);
            Assert.True(w.Closed(), "the window did not close");
            Assert.StartsWith(start, w.Boxes.Single().TrimStart());
            Assert.Contains("Usage:", w.Boxes.Single());
        }

        [Fact]
        public void Drop_FillsThePathBox_AndExitCloses()
        {
            string zip = Path.Combine(Install.Make(), "d.zip");
            using (Window w = new Window().Start())
            {
                // Dragging text is refused with None, while a file drag gets Copy; dropping the
                // file puts its path in the restore box and enables the restore button.
                Assert.Equal("None Copy " + zip + " True", w.Do(() =>
                {
                    TextBox box = w.Get<TextBox>("restoreTextBox");
                    DragEventArgs text = new DragEventArgs(new DataObject(DataFormats.Text, "x"), 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
                    DragEventArgs file = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { zip }), 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
                    w.Call("textBox_DragEnter", box, text);
                    w.Call("textBox_DragEnter", box, file);
                    w.Call("textBox_DragDrop", box, file);
                    return text.Effect + " " + file.Effect + " " + box.Text + " " + w.Get<Button>("restoreDbButton").Enabled;
                }));
                w.Do(() => w.Click("exitButton"));
                Assert.True(w.Closed(), "Exit did not close the window");
            }
        }

        [Fact]
        public void StatusLink_OpensThroughProcessStart_OrIsOnlyLogged()
        {
            string root = Install.Make();
            string opened = Path.Combine(root, "opened"), link = Path.Combine(root, "link.sh");
            // A script that writes a marker file; opening its path through the link runs it in its
            // own process.
            File.WriteAllText(link, "#!/bin/sh\necho opened > '" + opened + "'\n");
            Process.Start("chmod", "+x " + link).WaitForExit();
            using (Window w = new Window().Start())
            {
                w.Do(() => w.Call("statusTextBox_LinkClicked", w.Get<RichTextBox>("statusTextBox"), new LinkClickedEventArgs(link)));
                // A path that does not exist fails to start, and that failure is written to the
                // log instead of being shown.
                w.Do(() => w.Call("statusTextBox_LinkClicked", w.Get<RichTextBox>("statusTextBox"), new LinkClickedEventArgs(Path.Combine(root, "missing"))));
                // The empty call flushes anything the handlers queued before the window closes.
                w.Do(() => { });
            }
            // Polls for up to 10 seconds (100 × 100 ms), because the script runs separately and
            // may finish after the window closes.
            for (int i = 0; i < 100 && !File.Exists(opened); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(opened), "the link was not opened");
            Assert.Contains("Win32Exception", File.ReadAllText(Path.Combine(root, "Data", "Logs", "alviTiaAndRestore.log")));
        }
    }
}
