/*
 * Keys a transceiver's PTT over a serial port while a text-to-speech client reads typed or preset
 * messages aloud, and keeps the port, radio type and presets in config.xml. Two command styles are
 * supported: CI-V, where strings of hex digits are packed into bytes, and CAT, where ASCII text is
 * written as is. A talk refreshes the port settings from the controls, keys the radio in ptt_on
 * (which opens the port), waits while the speech client reports playback, and releases in ptt_off
 * (which closes it). The test button checks the settings and sends one query, and the save button
 * writes config.xml only after such a test has run. All state sits in private fields shared by the
 * handlers.
 */
using System;
using System.Windows.Forms;

using System.Linq;
using System.Xml.Serialization;
using System.IO;
using System.Text;

namespace PTT
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Display name of the selected radio type, shown in the status bar as "TRX:" plus this
        /// value.
        /// </summary>
        private string trx;
        /// <summary>
        /// Name of the checked radio button, stored in config.xml and compared against
        /// "RadioButton_civ" or "RadioButton_cat" on load.
        /// </summary>
        private string trx_name;
        /// <summary>
        /// Holds either the bare port digits (when loaded or saved) or "COM" plus the digits (after
        /// read_data or a test); only the prefixed form is used to open the port.
        /// </summary>
        private string comport;
        private string baudrate;
        /// <summary>
        /// Numeric baud rate parsed from baudrate; set only by read_data and the test button, so
        /// the loaded config alone does not fill it.
        /// </summary>
        private int baud;
        /// <summary>
        /// Index of the baud combo box entry, kept current by its SelectedIndexChanged handler and
        /// saved so the same entry can be reselected on load.
        /// </summary>
        private int baud_id;
        /// <summary>
        /// Stays 0 until the test button gets past all its checks; Button_save_Click writes nothing
        /// while it is not 1.
        /// </summary>
        private int check_trx;
        /// <summary>
        /// Transceiver address as hex digits, spliced between the leading "FEFE" and the rest of
        /// every CI-V frame.
        /// </summary>
        private string civ_address;
        /// <summary>
        /// Byte buffer rebuilt by write_civ_data for each CI-V frame.
        /// </summary>
        private byte[] result;
        /// <summary>
        /// Last command text; each sender sets it right before calling write_civ_data or
        /// write_cat_data.
        /// </summary>
        private string send_data;

        private string speak_msg;
        private FNF.Utility.BouyomiChanClient BouyomiChan;

        public Form1()
        {
            InitializeComponent();
            // One client is created here, reused by every speak call and disposed when the form
            // closes.
            BouyomiChan = new FNF.Utility.BouyomiChanClient();
        }

        /// <summary>
        /// フォームロード
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            // Both radio buttons are cleared first so that only the selection restored by
            // read_file ends up checked.
            RadioButton_civ.Checked = false;
            RadioButton_cat.Checked = false;
            read_file();
        }

        private void check_civ_trx()
        {
            // Frame built as hex text; it is sent on the port that Button_cat_test_Click opened
            // and is not read back.
            send_data = "FEFE" + civ_address + "001800FD";
            write_civ_data();

        }
        private void check_cat_trx()
        {
            send_data = "PS0;";
            write_cat_data();
        }

        private void write_civ_data()
        {
            // Packs each pair of hex digits into one byte. Example with address "A0":
            // "FEFEA0001800FD" has 14 characters and yields 7 bytes FE FE A0 00 18 00 FD. An
            // odd-length string makes Substring throw on the last pair, and a non-hex digit makes
            // Convert.ToByte throw a FormatException.
            result = new byte[send_data.Length / 2];
            int x = 0;
            for (int i = 0; i < send_data.Length; i += 2)
            {
                result[x] = Convert.ToByte(send_data.Substring(i, 2), 16);
                x++;
            }
            serialPort1.Write(result, 0, result.Length);

        }

        private void write_cat_data()
        {
            // CAT commands are sent as text through the port's current encoding, with no
            // conversion.
            serialPort1.Write(send_data);

        }

        /// <summary>
        /// シリアルポートオープン　CAT
        /// </summary>
        private void serialPort_cat_open()
        {
            // CAT settings: 8 data bits, no parity, two stop bits and RTS/CTS handshaking; baud
            // and comport must already be filled by read_data or the test button.
            serialPort1.BaudRate = baud;
            serialPort1.Parity = System.IO.Ports.Parity.None;
            serialPort1.DataBits = 8;
            serialPort1.StopBits = System.IO.Ports.StopBits.Two;
            serialPort1.Handshake = System.IO.Ports.Handshake.RequestToSend;
            serialPort1.PortName = comport;
            // SerialPort.Open throws if the port is already open, so every open here is paired
            // with a later serialPort_close.
            serialPort1.Open();


        }
        /// <summary>
        /// シリアルポートオープン　CIV
        /// </summary>
        private void serialPort_civ_open()
        {
            // CI-V settings: 8 data bits, no parity, one stop bit and no handshaking.
            serialPort1.BaudRate = baud;
            serialPort1.Parity = System.IO.Ports.Parity.None;
            serialPort1.DataBits = 8;
            serialPort1.StopBits = System.IO.Ports.StopBits.One;
            serialPort1.Handshake = System.IO.Ports.Handshake.None;
            serialPort1.PortName = comport;
            serialPort1.Open();


        }

        /// <summary>
        /// シリアルポートクローズ
        /// </summary>
        private void serialPort_close()
        {
            serialPort1.Close();
        }

        /// <summary>
        /// PTT on
        /// </summary>
        private void ptt_on()
        {
            // Opens the port for the selected radio type, so ptt_off must run afterwards with the
            // same selection to close it; with neither button checked nothing is opened or sent.
            if (RadioButton_civ.Checked)
            {
                serialPort_civ_open();
                send_data = "FEFE" + civ_address + "001A060102FD";
                write_civ_data();
                // The two CI-V frames are written 50 ms apart.
                System.Threading.Thread.Sleep(50);

                send_data = "FEFE" + civ_address + "001C0001FD";
                write_civ_data();
            }
            else if (RadioButton_cat.Checked)
            {
                serialPort_cat_open();
                send_data = "TX1;"; // PTT ON   

                // In CAT mode the 50 ms pause comes between opening the port and the write.
                System.Threading.Thread.Sleep(50);
                write_cat_data();
            }



        }

        /// <summary>
        /// PTT off
        /// </summary>
        private void ptt_off()
        {
            // Assumes ptt_on already opened the port; it writes first and closes afterwards. The
            // CI-V frames go out in the reverse order of ptt_on.
            if (RadioButton_civ.Checked)
            {
                send_data = "FEFE" + civ_address + "001C0000FD";
                write_civ_data();
                System.Threading.Thread.Sleep(50);

                send_data = "FEFE" + civ_address + "001A060000FD";
                write_civ_data();
                // The last write is followed by 200 ms before the port is closed.
                System.Threading.Thread.Sleep(200);
                serialPort_close();
            }
            else if (RadioButton_cat.Checked)
            {
                send_data = "TX0;"; // PTT OFF   
                write_cat_data();
                System.Threading.Thread.Sleep(200);
                serialPort_close();
            }


        }

        /// <summary>
        /// configファイル読み込み
        /// </summary>
        private void read_file()
        {
            // Relative path, so the file is looked up in the process's working directory.
            string path = "./config.xml";

            if (System.IO.File.Exists(path))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Config));
                // Read as UTF-8 without a byte order mark, the same encoding Button_save_Click
                // writes.
                StreamReader sr = new StreamReader(path, new UTF8Encoding(false));

                var result = (Config)serializer.Deserialize(sr);

                sr.Close();

                trx_name = result.file_trx;
                comport = result.file_comport;
                baudrate = result.file_baudrate;
                baud_id = result.file_baud_id;
                civ_address = result.file_civ_address;
                textBox_No1.Text = result.file_text1;
                textBox_No2.Text = result.file_text2;
                textBox_No3.Text = result.file_text3;
                textBox_No4.Text = result.file_text4;
                textBox_No5.Text = result.file_text5;
                textBox_No6.Text = result.file_text6;
                textBox_No7.Text = result.file_text7;
                textBox_No8.Text = result.file_text8;

                // Any other stored value leaves both radio buttons unchecked and trx unchanged.
                if (trx_name == "RadioButton_civ")
                {
                    RadioButton_civ.Checked = true;
                    TextBox_civ_address.Text = civ_address;
                    StatusLabel_civ.Text = string.Format("0x" + civ_address);
                    trx = "CI-V";
                    StatusLabel_select_trx.Text = string.Format("TRX:" + trx);
                }
                else if (trx_name == "RadioButton_cat")
                {
                    RadioButton_cat.Checked = true;

                    trx = "CAT";
                    StatusLabel_select_trx.Text = string.Format("TRX:" + trx);
                }
                // The port text box gets the bare digits saved by Button_save_Click; read_data
                // adds the "COM" prefix when talking.
                TextBox_ComNumber.Text = comport;
                StatusLabel_port.Text = string.Format(comport);
                // Setting the index fires ComboBox_baudrate_SelectedIndexChanged, which stores
                // baud_id again; an index outside the list's range throws.
                ComboBox_baudrate.SelectedIndex = baud_id;
                StatusLabel_baud.Text = string.Format(baudrate + "bps");
                Label_ReadData.Text = "Read DATA";
                Label_ReadData.BackColor = System.Drawing.Color.LimeGreen;
                Label_setup_ok.BackColor = System.Drawing.Color.LimeGreen;
                StatusLabel_save_load.Text = string.Format("Read OK");
                return;
            }
            else
            {
                // Without a config file the fields keep their defaults and the user must enter
                // settings and run the test before saving.
                MessageBox.Show("Please set the configuration", "Not find config.xml", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }


        }

        private void speak()
        {
                try
                {
                    label_talk_status.Text = string.Format("Now Talking...");
                    // The message is queued with three leading spaces before PTT is keyed.
                    BouyomiChan.AddTalkTask("   " + speak_msg);

                    // Port name, baud rate and address are reread from the controls before every
                    // talk, so edits since the last test take effect; with no baud rate selected
                    // SelectedItem is null and this throws.
                    read_data();
                    ptt_on();
                    // Waits 100 ms, then polls NowPlaying every 100 ms; PTT stays keyed until the
                    // client reports playback has ended.
                    System.Threading.Thread.Sleep(100);
                    while (BouyomiChan.NowPlaying == true)
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                    ptt_off();
                    label_talk_status.Text = string.Format("Waiting...");
                }
                catch (System.Runtime.Remoting.RemotingException)
                {
                    //棒読みちゃんに接続できなかった場合
                    if (serialPort1.IsOpen)
                    {
                        // Only a RemotingException is caught here; if the port was open, PTT is
                        // released and the port closed before the message box.
                        ptt_off(); // 話している途中で切れた場合もPTT off
                    }
                    MessageBox.Show("棒読みちゃんに接続できませんでした");
                }
            
           
        }

        private void read_data()
        {
            // Adds the "COM" prefix to the digits typed by the user, e.g. "3" becomes "COM3".
            comport = "COM"+TextBox_ComNumber.Text;       // ポート名
            baudrate = ComboBox_baudrate.SelectedItem.ToString();
            baud = int.Parse(baudrate);
            civ_address = TextBox_civ_address.Text;
        }

        /// <summary>
        /// TRX選択
        /// </summary>
        private void RadioButton_civ_CheckedChanged(object sender, EventArgs e)
        {
            TextBox_civ_address.Enabled = true;
        }
        private void RadioButton_cat_CheckedChanged(object sender, EventArgs e)
        {
            TextBox_civ_address.Enabled = false;
        }

        /// <summary>
        /// トランシーバチェック
        /// </summary>
        private void Button_cat_test_Click(object sender, EventArgs e)
        {

            // The radio buttons in groupBox1 normally allow at most one checked button;
            // SingleOrDefault returns null when none is checked and throws if several are.
            var targetRadioButton = groupBox1.Controls.OfType<RadioButton>().SingleOrDefault(rb => rb.Checked);
            if (targetRadioButton == null)
            {
                MessageBox.Show("Please Select TRX", "TRX not selected");
                return;
            }
            else
            {
                // The button's own caption becomes the displayed TRX name.
                trx = targetRadioButton.Text;
                StatusLabel_select_trx.Text = string.Format("TRX:" + trx);
            }

            // Each check below shows a message and returns early, leaving check_trx unchanged so
            // saving stays blocked.
            if (TextBox_ComNumber.Text == "")
            {
                MessageBox.Show("Please enter the Com Port", "Com port not entered");
                return;
            }
            else
            {
                comport = "COM" + TextBox_ComNumber.Text;
                StatusLabel_port.Text = string.Format(comport);
            }

            if (ComboBox_baudrate.SelectedItem == null)
            {
                MessageBox.Show("Please select BaudRate", "BaudRate not selected");
                return;
            }
            else
            {
                baudrate = ComboBox_baudrate.SelectedItem.ToString();
                StatusLabel_baud.Text = string.Format(baudrate + "bps");
                baud = int.Parse(baudrate);
            }

            if (RadioButton_civ.Checked)
            {
                // The address is required only for CI-V; CAT commands carry no address.
                if (TextBox_civ_address.Text == "")
                {
                    MessageBox.Show("Please TransciverAddress(Hex)", "TransciverAddress(Hex) no entered");
                    return;
                }
                else
                {
                    civ_address = TextBox_civ_address.Text;
                    StatusLabel_civ.Text = string.Format("0x" + civ_address);

                }

            }
            Label_setup_ok.BackColor = System.Drawing.Color.LimeGreen;

            // Sends one query with the settings just checked, waits 1050 ms and closes the port;
            // no reply is read, so check_trx becomes 1 whether or not the radio answered.
            if (RadioButton_civ.Checked)
            {
                serialPort_civ_open();
                check_civ_trx();
                System.Threading.Thread.Sleep(1050);
                serialPort_close();
                check_trx = 1;
            }
            else
            {
                serialPort_cat_open();
                check_cat_trx();
                System.Threading.Thread.Sleep(1050);
                serialPort_close();
                check_trx = 1;
            }

        }

        /// <summary>
        /// データ保存
        /// </summary>
        private void Button_save_Click(object sender, EventArgs e)
        {
            // Nothing is saved until a test has run in this session, since check_trx is only set
            // by the test button.
            if (check_trx == 1)
            {
                if (RadioButton_civ.Checked)
                {
                    trx_name = "RadioButton_civ";

                }
                else if (RadioButton_cat.Checked)
                {
                    trx_name = "RadioButton_cat";
                }


                // Saved without the "COM" prefix; read_file puts these digits back into the text
                // box.
                comport = TextBox_ComNumber.Text;
                // SelectedItem is null if no baud rate is selected, which makes ToString throw.
                baudrate = ComboBox_baudrate.SelectedItem.ToString();
                civ_address = TextBox_civ_address.Text;

                Config data = new Config
                {
                    file_trx = trx_name,
                    file_comport = comport,
                    file_baudrate = baudrate,
                    file_baud_id = baud_id,
                    file_civ_address = civ_address,
                    file_text1 = textBox_No1.Text,
                    file_text2 = textBox_No2.Text,
                    file_text3 = textBox_No3.Text,
                    file_text4 = textBox_No4.Text,
                    file_text5 = textBox_No5.Text,
                    file_text6 = textBox_No6.Text,
                    file_text7 = textBox_No7.Text,
                    file_text8 = textBox_No8.Text
                };

                XmlSerializer serializer = new XmlSerializer(typeof(Config));                         
                // Overwrites config.xml in the working directory, UTF-8 without a byte order mark.
                StreamWriter sw = new StreamWriter("./config.xml", false, new UTF8Encoding(false)); 
                serializer.Serialize(sw, data);                                          
                sw.Close();                                                                       

                Label_ReadData.Text = "Write DATA";
                Label_ReadData.BackColor = System.Drawing.Color.Tomato;
                StatusLabel_save_load.Text = string.Format("Write OK");

            }

        }

        private void Button_talk_Click(object sender, EventArgs e)
        {
            // speak returns only after playback ends and PTT is released, so the message is logged
            // afterwards.
            speak_msg = TextBox_talk.Text;
            speak();
            // Appends the message to the textBox1 log, then clears the input and refocuses it for
            // the next message.
            textBox1.AppendText(TextBox_talk.Text + "\r\n");
            TextBox_talk.ResetText();
            TextBox_talk.Focus();
           
        }

        private void button_No1_Click(object sender, EventArgs e)
        {
            // Preset buttons 1 to 8 each speak the text of their matching preset box, which is
            // loaded from and saved to config.xml.
            speak_msg = textBox_No1.Text;
            speak();
        }

        private void button_No2_Click(object sender, EventArgs e)
        {
            speak_msg = textBox_No2.Text;
            speak();
        }

        private void button_No3_Click(object sender, EventArgs e)
        {
            speak_msg = textBox_No3.Text;
            speak();
        }

        private void button_No4_Click(object sender, EventArgs e)
        {
            speak_msg = textBox_No4.Text;
            speak();
        }

        private void button_No5_Click(object sender, EventArgs e)
        {
            speak_msg = textBox_No5.Text;
            speak();
        }

        private void button_No6_Click(object sender, EventArgs e)
        {
            speak_msg = textBox_No6.Text;
            speak();
        }

        private void button_No7_Click(object sender, EventArgs e)
        {
            speak_msg = textBox_No7.Text;
            speak();
        }

        private void button_No8_Click(object sender, EventArgs e)
        {
            speak_msg = textBox_No8.Text;
            speak();
        }

        private void ComboBox_baudrate_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Keeps baud_id in step with the combo box so Button_save_Click can store the index.
            baud_id = ComboBox_baudrate.SelectedIndex;
        }

        private void TextBox_ComNumber_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Only the digits 0 to 9 and backspace reach the text box; every other character is
            // marked handled and dropped.
            if ((e.KeyChar < '0' || e.KeyChar > '9') && e.KeyChar != '\b'
                || e.KeyChar == '%' || e.KeyChar == '\'' || e.KeyChar == '.')
            {
                e.Handled = true;
            }

        }

        private void TextBox_civ_address_KeyDown(object sender, KeyEventArgs e)
        {
            bool keyFlg = true;
            // Checks key codes, not characters, so A to F pass whether or not Shift is held;
            // digits, keypad digits, arrows, Delete and Backspace also pass, and every other key
            // is suppressed.
            if (e.KeyValue >= (int)Keys.A && e.KeyValue <= (int)Keys.F || //A～F
                e.KeyValue >= (int)Keys.D0 && e.KeyValue <= (int)Keys.D9 || //0～9
                e.KeyValue >= (int)Keys.NumPad0 && e.KeyValue <= (int)Keys.NumPad9 || //テンキー0～9
                e.KeyValue == (int)Keys.Left || //←
                e.KeyValue == (int)Keys.Right || //→
                e.KeyValue == (int)Keys.Delete || //Delete
                e.KeyValue == (int)Keys.Back) //BackSpace
            {
                keyFlg = false;
            }

            e.SuppressKeyPress = keyFlg;
        }

        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            // timerCheck is stopped and the speech client disposed once the form has closed.
            timerCheck.Stop();
            BouyomiChan.Dispose();
        }
    }
}
