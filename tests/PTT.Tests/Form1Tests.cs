/*
 * Runs Form1 as a user would and checks what it shows, writes and sends. Each fact gets a fresh
 * temporary working directory, with Console output captured as speech. A UI timer closes every
 * dialog and records its caption. Facts may write config.xml, start python3 radio.py on COM7 and
 * click buttons found by name. They then compare status labels, captions, printed radio lines and
 * spoken text with what they expect. Parallel runs are turned off because the current directory
 * and Console.Out are shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PTT.Tests
{
    /// <summary>
    /// What Form1 does, each part run as a user runs it: controls found by Name as the designer joins them,
    /// buttons clicked, with config.xml and the radio stand-in (stubs/radio.py on ./COM7) in a fresh working directory.
    /// </summary>
    public class Form1Tests : IDisposable
    {
        /// <summary>
        /// Dispose switches back here before deleting workDirectory.
        /// </summary>
        private readonly string startDirectory = Directory.GetCurrentDirectory();
        /// <summary>
        /// xUnit builds a new instance for each fact, so each fact starts in its own empty
        /// directory with no config.xml.
        /// </summary>
        private readonly string workDirectory = Path.Combine(Path.GetTempPath(), "ptt-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Filled by the output event on a thread-pool thread, so every read and write takes a lock
        /// on it.
        /// </summary>
        private readonly List<string> radioLines = new List<string>();
        private readonly List<string> messageBoxes = new List<string>();
        private readonly StringWriter spoken = new StringWriter();
        private readonly TextWriter consoleOut = Console.Out;
        /// <summary>
        /// A WinForms timer ticks on the UI thread, and a modal MessageBox runs its own message
        /// loop, so ticks still arrive while Form1's handler waits inside MessageBox.Show.
        /// </summary>
        private readonly System.Windows.Forms.Timer messageBoxCloser = new System.Windows.Forms.Timer { Interval = 100 };
        private Process radio;

        public Form1Tests()
        {
            Directory.CreateDirectory(workDirectory);
            Directory.SetCurrentDirectory(workDirectory);
            // Redirected before any form exists, so text the speech client writes to standard
            // output lands in spoken.
            Console.SetOut(spoken);
            // A message box is modal: note its caption and close it.
            messageBoxCloser.Tick += (sender, e) =>
            {
                // ToList takes a snapshot, because closing a form removes it from OpenForms and
                // would change the collection while it is being enumerated.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => !(f is Form1)).ToList())
                {
                    // A box with no caption is recorded as an empty string, which the Talk fact
                    // relies on.
                    messageBoxes.Add(box.Text);
                    box.Close();
                }
            };
            messageBoxCloser.Start();
        }

        public void Dispose()
        {
            messageBoxCloser.Dispose();
            Console.SetOut(consoleOut);
            if (radio != null)
            {
                // Kill and then wait, so the process has ended before its working directory is
                // deleted below.
                radio.Kill();
                radio.WaitForExit();
            }
            Directory.SetCurrentDirectory(startDirectory);
            // Recursive, so config.xml and the COM7 file go with the directory.
            Directory.Delete(workDirectory, true);
        }

        [Fact]
        public void Start_ReadsConfigBackIntoTheControls()
        {
            WriteConfig("RadioButton_civ", "94");

            Form1 form = Open();

            Assert.Empty(messageBoxes);
            Assert.Equal("Read OK", Status(form, "StatusLabel_save_load"));
            Assert.Equal("TRX:CI-V", Status(form, "StatusLabel_select_trx"));
            // The stored address "94" is shown as "0x94", and the rate "9600" is shown as
            // "9600bps".
            Assert.Equal("0x94", Status(form, "StatusLabel_civ"));
            Assert.Equal("9600bps", Status(form, "StatusLabel_baud"));
            Assert.True(Find<RadioButton>(form, "RadioButton_civ").Checked);
            Assert.Equal("7", Find<TextBox>(form, "TextBox_ComNumber").Text);
            Assert.Equal("9600", Find<ComboBox>(form, "ComboBox_baudrate").SelectedItem);
            Assert.Equal("94", Find<TextBox>(form, "TextBox_civ_address").Text);
            for (int no = 1; no <= 8; no++)
            {
                Assert.Equal("preset " + no, Find<TextBox>(form, "textBox_No" + no).Text);
            }
            // LimeGreen marks a successful read; after a write the same label turns Tomato.
            Assert.Equal(Color.LimeGreen, Find<Label>(form, "Label_ReadData").BackColor);
            form.Close();
        }

        [Fact]
        public void Start_WithoutConfig_AsksForTheConfiguration()
        {
            Form1 form = Open();

            // Only one box appears, and the status and both radio buttons stay as they were at
            // start.
            Assert.Equal(new[] { "Not find config.xml" }, messageBoxes);
            Assert.Equal("--------", Status(form, "StatusLabel_save_load"));
            Assert.False(Find<RadioButton>(form, "RadioButton_civ").Checked);
            Assert.False(Find<RadioButton>(form, "RadioButton_cat").Checked);
            form.Close();
        }

        [Fact]
        public void TrxTest_CiV_SendsTheCheckFrame_AndAnEmptyFieldStopsIt()
        {
            StartRadio();
            Form1 form = Open();
            // Each click fills one more field and expects the next refusal caption; only the fifth
            // click, with every field set, reaches the radio.
            Click(form, "Button_cat_test");
            Find<RadioButton>(form, "RadioButton_civ").Checked = true;
            Click(form, "Button_cat_test");
            Find<TextBox>(form, "TextBox_ComNumber").Text = "7";
            Click(form, "Button_cat_test");
            Find<ComboBox>(form, "ComboBox_baudrate").SelectedIndex = 1;
            Click(form, "Button_cat_test");
            Find<TextBox>(form, "TextBox_civ_address").Text = "94";
            Click(form, "Button_cat_test");

            // The first caption comes from Open, since no config.xml exists yet.
            Assert.Equal(new[] { "Not find config.xml", "TRX not selected", "Com port not entered", "BaudRate not selected", "TransciverAddress(Hex) no entered" }, messageBoxes);
            // Waiting for one line plus the extra pause lets a stray second frame show up and fail
            // this Equal.
            Assert.Equal(new[] { "FE FE 94 00 18 00 FD" }, RadioLines(1));
            Assert.Equal("COM7", Status(form, "StatusLabel_port"));
            form.Close();
        }

        [Fact]
        public void Save_WritesConfigOnlyAfterATrxTest_AndANewFormReadsItBack()
        {
            StartRadio();
            Form1 form = Open();
            Find<RadioButton>(form, "RadioButton_civ").Checked = true;
            Find<TextBox>(form, "TextBox_ComNumber").Text = "7";
            // Index 2 reads back below as "19200".
            Find<ComboBox>(form, "ComboBox_baudrate").SelectedIndex = 2;
            Find<TextBox>(form, "TextBox_civ_address").Text = "A4";
            Find<TextBox>(form, "textBox_No3").Text = "CQ CQ";

            // Save before any trx test writes nothing.
            Click(form, "Button_save");
            Assert.False(File.Exists("config.xml"));

            Click(form, "Button_cat_test");
            Click(form, "Button_save");
            Assert.Equal("Write OK", Status(form, "StatusLabel_save_load"));
            Assert.Equal(Color.Tomato, Find<Label>(form, "Label_ReadData").BackColor);
            form.Close();

            Form1 reopened = Open();
            Assert.Equal("Read OK", Status(reopened, "StatusLabel_save_load"));
            Assert.True(Find<RadioButton>(reopened, "RadioButton_civ").Checked);
            Assert.Equal("7", Find<TextBox>(reopened, "TextBox_ComNumber").Text);
            Assert.Equal("19200", Find<ComboBox>(reopened, "ComboBox_baudrate").SelectedItem);
            Assert.Equal("A4", Find<TextBox>(reopened, "TextBox_civ_address").Text);
            Assert.Equal("CQ CQ", Find<TextBox>(reopened, "textBox_No3").Text);
            reopened.Close();
        }

        [Fact]
        public void Talk_Cat_KeysTheTransmitterWhileBouyomiChanSpeaks()
        {
            WriteConfig("RadioButton_cat", "");
            StartRadio();
            Form1 form = Open();
            Find<TextBox>(form, "TextBox_talk").Text = "CQ test";

            Click(form, "Button_talk");

            // The transmitter is keyed before the speech and unkeyed after it.
            Assert.Equal(new[] { "TX1;", "TX0;" }, RadioLines(2));
            Assert.Contains("BouyomiChan:    CQ test", spoken.ToString());
            // The spoken text is appended to the log with CRLF, and the input box is cleared.
            Assert.Equal("CQ test\r\n", Find<TextBox>(form, "textBox1").Text);
            Assert.Equal("", Find<TextBox>(form, "TextBox_talk").Text);

            // BouyomiChan drops its connection while it speaks: the error box shows and the transmitter is unkeyed all the same.
            var bouyomiChan = (IDisposable)typeof(Form1).GetField("BouyomiChan", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
            Find<TextBox>(form, "TextBox_talk").Text = "CQ CQ CQ de test";
            // BouyomiChanClient keeps NowPlaying true for 60 ms per character, so 16 characters
            // (960 ms) are still playing when it is disposed at 300 ms. Its next call throws
            // RemotingException.
            new Thread(() => { Thread.Sleep(300); bouyomiChan.Dispose(); }).Start();
            Click(form, "Button_talk");

            // The failure shows one box with an empty caption, and TX0; is still sent.
            Assert.Equal(new[] { "" }, messageBoxes);
            Assert.Equal(new[] { "TX1;", "TX0;", "TX1;", "TX0;" }, RadioLines(4));
            form.Close();
        }

        [Fact]
        public void Preset_CiV_Tx3_SendsTheKeyingFramesAndSpeaksItsText()
        {
            WriteConfig("RadioButton_civ", "94");
            StartRadio();
            Form1 form = Open();
            // Button.PerformClick does nothing unless the button can be selected, and controls on
            // a hidden tab page are not visible.
            Find<TabControl>(form, "tabControl1").SelectedTab = Find<TabPage>(form, "tabPage2");

            Click(form, "button_No3");

            // Four frames are expected, in exactly this order.
            Assert.Equal(new[] { "FE FE 94 00 1A 06 01 02 FD", "FE FE 94 00 1C 00 01 FD", "FE FE 94 00 1C 00 00 FD", "FE FE 94 00 1A 06 00 00 FD" }, RadioLines(4));
            Assert.Contains("BouyomiChan:    preset 3", spoken.ToString());
            form.Close();
        }

        [Fact]
        public void EntryRules_RefuseWrongKeys_AndCatDisablesTheAddress()
        {
            WriteConfig("RadioButton_civ", "94");
            Form1 form = Open();
            TextBox comNumber = Find<TextBox>(form, "TextBox_ComNumber");
            TextBox address = Find<TextBox>(form, "TextBox_civ_address");

            // KeyPress returns true when the key was refused: letters are refused, while digits
            // and backspace pass.
            Assert.True(KeyPress(comNumber, 'a'));
            Assert.False(KeyPress(comNumber, '7'));
            Assert.False(KeyPress(comNumber, '\b'));
            // In the address box, G is suppressed, while hex letters, keypad digits and backspace
            // pass.
            Assert.True(KeyDown(address, Keys.G));
            Assert.False(KeyDown(address, Keys.A));
            Assert.False(KeyDown(address, Keys.NumPad9));
            Assert.False(KeyDown(address, Keys.Back));

            Find<RadioButton>(form, "RadioButton_cat").PerformClick();
            Assert.False(address.Enabled);
            Find<RadioButton>(form, "RadioButton_civ").PerformClick();
            Assert.True(address.Enabled);
            form.Close();
        }

        /// <summary>
        /// Serializes Form1.Config to ./config.xml as UTF-8 without a byte-order mark, overwriting
        /// any existing file. file_trx holds the name of the radio button to check.
        /// </summary>
        private static void WriteConfig(string trx, string address)
        {
            var config = new Form1.Config
            {
                file_trx = trx,
                file_comport = "7",
                file_baudrate = "9600",
                file_baud_id = 1,
                file_civ_address = address,
                file_text1 = "preset 1",
                file_text2 = "preset 2",
                file_text3 = "preset 3",
                file_text4 = "preset 4",
                file_text5 = "preset 5",
                file_text6 = "preset 6",
                file_text7 = "preset 7",
                file_text8 = "preset 8"
            };
            using (var writer = new StreamWriter("./config.xml", false, new UTF8Encoding(false)))
            {
                new XmlSerializer(typeof(Form1.Config)).Serialize(writer, config);
            }
        }

        private void StartRadio()
        {
            // The script path is quoted so that spaces in the test output directory survive. COM7
            // is the script's argument.
            var info = new ProcessStartInfo("python3", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "radio.py") + "\" COM7")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = workDirectory
            };
            radio = Process.Start(info);
            // The handler is attached before BeginOutputReadLine so no early line is lost. A null
            // Data marks the end of the stream.
            radio.OutputDataReceived += (sender, e) =>
            {
                lock (radioLines)
                {
                    if (e.Data != null) radioLines.Add(e.Data);
                }
            };
            radio.BeginOutputReadLine();
            // Polls for up to 5 s for a COM7 file to appear in the working directory, then returns
            // either way.
            var watch = Stopwatch.StartNew();
            while (!File.Exists("COM7") && watch.ElapsedMilliseconds < 5000) Thread.Sleep(50);
        }

        /// <summary>What the radio printed, once it has printed count lines or a while has passed.</summary>
        private List<string> RadioLines(int count)
        {
            // Polls every 50 ms for up to 3 s. Without enough lines it returns whatever arrived,
            // so the Equal assertion fails.
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 3000)
            {
                lock (radioLines)
                {
                    if (radioLines.Count >= count) break;
                }
                Thread.Sleep(50);
            }
            // This extra pause lets lines beyond count arrive too, so unexpected extra frames are
            // caught.
            Thread.Sleep(200);
            lock (radioLines) return radioLines.ToList();
        }

        private static Form1 Open()
        {
            var form = new Form1();
            // Show raises the form's startup events, and any modal box they open is closed by the
            // timer. DoEvents then handles messages still queued.
            form.Show();
            Application.DoEvents();
            return form;
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            // The search goes through nested containers such as tab pages. Single throws when a
            // name matches no control or more than one.
            return (T)form.Controls.Find(name, true).Single();
        }

        private static string Status(Form form, string name)
        {
            // Status items are ToolStripItems, not Controls, so they are looked up in
            // statusStrip1.Items. A missing name gives null and then a NullReferenceException.
            return Find<StatusStrip>(form, "statusStrip1").Items[name].Text;
        }

        private static void Click(Form form, string name)
        {
            ((IButtonControl)form.Controls.Find(name, true).Single()).PerformClick();
            // Lets messages queued by the click run before the fact asserts.
            Application.DoEvents();
        }

        private static bool KeyPress(Control box, char key)
        {
            var args = new KeyPressEventArgs(key);
            Raise(box, "OnKeyPress", args);
            return args.Handled;
        }

        private static bool KeyDown(Control box, Keys key)
        {
            var args = new KeyEventArgs(key);
            Raise(box, "OnKeyDown", args);
            // SuppressKeyPress true means the handler refused the key.
            return args.SuppressKeyPress;
        }

        private static void Raise(Control control, string method, EventArgs args)
        {
            // Invokes the protected OnKeyPress or OnKeyDown, which raises the event to the form's
            // handlers. Reflection calls it virtually, so TextBox overrides also run.
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { args });
        }
    }
}
