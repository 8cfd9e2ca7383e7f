/*
 * Drives a serial link to a multichannel measuring device using Modbus ASCII style frames: a
 * colon, hex fields, a two-digit LRC and CRLF. Button handlers and the poll timer build frames
 * with add_port_request and queue them. The 100 ms dispatcherTimer sends the head request only
 * while port_ans_req is 0, and backgroundWorker1 reads the reply up to CRLF. RunWorkerCompleted
 * checks the LRC and exception replies, routes the reply by the request's sender to Ans_disp or
 * Ans_Error, and dequeues it. A device search reads the channel count and name, rebuilds the
 * per-channel rows and queues reads of each channel's settings.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows;
using System.ComponentModel;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Text.RegularExpressions;
using System.Text;
using System.Windows.Input;
using System.Linq;

namespace bl_test
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One port serves the whole window. Sends happen in dispatcherTimer_Tick on the UI thread
        /// and reads in backgroundWorker1_dowork on the worker thread, while open_up_port closes it
        /// and reopens it with new settings.
        /// </summary>
        private static SerialPort sp = new SerialPort();

        /// <summary>
        /// The order must stay in step with sp_errors, because Ans_Error uses the enum value as the
        /// index into this array.
        /// </summary>
        private string[] sp_err_str = { "CRC ERR", "Timeout", "BWerror", "Ошибка" };

        /// <summary>
        /// Ticks every 100 ms for the window's lifetime and is the one place where a queued frame
        /// is written to the port.
        /// </summary>
        private DispatcherTimer dispatcherTimer = new DispatcherTimer();
        private DispatcherTimer poll_timer = new DispatcherTimer();

        /// <summary>
        /// Holds pending requests in send order. The head stays queued while it is on the line, so
        /// RunWorkerCompleted can Peek its sender, register and function before it is dequeued.
        /// </summary>
        private Queue<QStruct> req_queue = new Queue<QStruct>();

        private const string ok_str = "OK";

        /// <summary>
        /// The device address put into each frame, except the address and speed writes. It is kept
        /// in step with textBox13 by devadr_changed and stored in the settings.
        /// </summary>
        private ushort Dev_adr = 1;

        /// <summary>
        /// This is 1 while a frame has been sent and its reply is still being read, and 2 while Тест
        /// listens for a frame. The timer sends nothing until RunWorkerCompleted sets it back to 0.
        /// </summary>
        private static byte port_ans_req = 0;

        /// <summary>
        /// The reply text, CRLF included, built one char at a time by the worker. It is cleared
        /// before each run and read by RunWorkerCompleted once the worker has finished.
        /// </summary>
        private string message;

        /// <summary>
        /// Set when the port fails to open. While it is true, add_port_request drops every new
        /// request, until a later open succeeds.
        /// </summary>
        private bool block_rw = false;

        /// <summary>
        /// The channel count from the last successful device search, zero until then. While it is
        /// zero the sensor buttons and the poll toggle queue nothing. It also sets the size of each
        /// progress bar step and the expected length of a poll reply.
        /// </summary>
        private int dev_chan_num = 0;

        /// <summary>
        /// Started only while port_ans_req is 0, which RunWorkerCompleted sets after each run, so a
        /// new run never starts while one is still active.
        /// </summary>
        private BackgroundWorker backgroundWorker1 = new BackgroundWorker();

        public MainWindow()
        {
            InitializeComponent();

            // Lists the serial ports that are present when the window is built.
            string[] ports = System.IO.Ports.SerialPort.GetPortNames();
            for (int i = 0; i < ports.Length; i++)
                comboBox1.Items.Add(ports[i]);

            // Settings are loaded first so that open_up_port finds the saved port name and speed
            // in the two combo boxes.
            ReadSettings();

            open_up_port();

            // The index of speed_set_combo is the speed code that set_adr_speed_but_Click sends,
            // so it starts at the first entry.
            speed_set_combo.SelectedIndex = 0;

            backgroundWorker1.WorkerSupportsCancellation = true;
            // The worker reports a read timeout by setting e.Cancel, which arrives here as
            // e.Cancelled. Any other exception arrives as e.Error.
            backgroundWorker1.RunWorkerCompleted += backgroundWorker1_RunWorkerCompleted;
            backgroundWorker1.ProgressChanged += backgroundWorker1_ProgressChanged;
            backgroundWorker1.DoWork += new DoWorkEventHandler(backgroundWorker1_dowork);

            dispatcherTimer.Tick += dispatcherTimer_Tick;
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            // Started at once, so queued requests go out as soon as the window exists.
            dispatcherTimer.Start();

            poll_timer.Tick += poll_timer_Tick;
            // poll_timer drives live polling and is only started from the poll toggle.
            poll_timer.Interval = new TimeSpan(0, 0, 1);
        }

        /// <summary>
        /// Sends at most one request per tick, and only while nothing is on the line. The head
        /// request is written with its LRC and CRLF, the status is set to 1 and the reader is
        /// started. When the queue is empty it re-enables the port, speed and address controls,
        /// which stay locked while traffic is pending.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (port_ans_req == 0)
            {
                if (req_queue.Count > 0)
                {
                    try
                    {
                        // Discards unread input, so stray or late bytes from an earlier exchange
                        // are not taken as the start of this reply.
                        sp.ReadExisting();

                        comboBox1.IsEnabled = false;
                        comboBox2.IsEnabled = false;
                        textBox13.IsEnabled = false;

                        // Peek, not Dequeue: the request must stay at the head until
                        // RunWorkerCompleted has routed its reply.
                        QStruct qs = req_queue.Peek();
                        // The LRC is added only at send time, so queued strings never carry it.
                        // Example: ":01030130000F" sums 01+03+01+30+00+0F = 0x44, which gives LRC
                        // 0xBC, so ":01030130000FBC" plus CRLF is written.
                        string str = str_add_lrc(qs.str);

                        sp.Write(str + "\r\n");
                    }
                    catch (Exception)
                    {
                        // The port is closed or gone, so nothing queued can be sent: the queue is
                        // dropped and the head request's owner is told, as for a failed exchange.
                        object owner = req_queue.Peek().sender;
                        req_queue.Clear();
                        Ans_Error(owner, (byte)sp_errors.BW_ERROR);
                        return;
                    }

                    // Set only after a successful write, so a failed write leaves the line free
                    // and nothing waits for a reply.
                    port_ans_req = 1;

                    // The worker appends to message, so it must be empty before each run.
                    message = "";
                    backgroundWorker1.RunWorkerAsync();
                }
                else
                {
                    comboBox1.IsEnabled = true;
                    comboBox2.IsEnabled = true;
                    textBox13.IsEnabled = true;
                }
            }
        }

        public void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }

        /// <summary>
        /// Runs on the UI thread once the reader finishes, and decides which handler gets the
        /// reply. Whatever the outcome, it releases the line and drops the request, so a failed
        /// request is never retried. A frame heard by Тест has no request: its sender stays null,
        /// so it only shows its status, and the queue is left alone.
        /// </summary>
        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Peek is not used when port_ans_req is 2, because no request belongs to a frame heard
            // by Тест and the queue may be empty.
            QStruct qs = port_ans_req == 2 ? new QStruct() : req_queue.Peek();
            // Cancelled means the worker hit a read timeout.
            if (e.Cancelled)
            {
                Ans_Error(qs.sender, (byte)sp_errors.TIMEOUT_ERROR);
            }
            else if (e.Error != null)
            {
                // Any other exception thrown inside the reader ends here, for example one from a
                // closed port.
                Ans_Error(qs.sender, (byte)sp_errors.BW_ERROR);
            }
            else
            {
                // message still ends in CRLF; LRC_check strips that together with the two LRC
                // digits.
                if (LRC_check(message) == false)
                {
                    Ans_Error(qs.sender, (byte)sp_errors.CRC_ERROR);
                }
                else
                {
                    // message[3] is the high digit of the function code. A '8' there means the top
                    // bit is set, as in 83 or 86, which marks an exception reply from the device.
                    if(message[3] == '8')
                        Ans_Error(qs.sender, (byte)sp_errors.ANS_ERROR);
                    else
                    {
                        label28.Content = ok_str;
                        // A frame heard by Тест only sets the status to OK; data is decoded only
                        // for a queued request.
                        if (port_ans_req == 1) Ans_disp(qs.sender, message, qs.askadr, qs.cmd);
                    }
                }
            }
            // Ans_disp may already have queued new requests behind this one; removing the head
            // lets the next tick send them in order.
            if (port_ans_req == 1) req_queue.Dequeue();
            port_ans_req = 0;
        }

        /// <summary>
        /// Collects one reply a byte at a time until the text ends in CRLF. Each ReadByte waits up
        /// to ReadTimeout (3000 ms), so the limit is 3 s of silence per byte, not per reply. A
        /// timeout sets e.Cancel, and any other exception ends the run as e.Error.
        /// </summary>
        public void backgroundWorker1_dowork(object sender, DoWorkEventArgs e)
        {
            bool run = true;
            while (run == true)
            {
                try
                {
                    // Each byte becomes one char, so the reply is handled as ASCII hex text.
                    message += ((char)sp.ReadByte()).ToString();

                    int len = message.Length;

                    // The text must be longer than three chars before a CRLF ends it, so a bare
                    // CRLF at the very start does not end the read.
                    if (len > 3)
                    {
                        if ((message[len - 2] == '\r') && (message[len - 1] == '\n'))
                        {
                            run = false;
                        }
                    }
                }
                catch (TimeoutException)
                {
                    run = false;
                    e.Cancel = true;
                }
            }
        }



        /// <summary>
        /// Checks a received frame, CRLF included: its last four chars are the two LRC hex digits
        /// and CRLF. The rest must have odd length, the colon plus whole byte pairs, or calc_LRC
        /// would read past its end. Example: ":010302001AE0" plus CRLF leaves ":010302001A", whose
        /// sum 0x20 gives 0xE0, which matches "E0".
        /// </summary>
        bool LRC_check(string str)
        {
            // With fewer than four chars there is no room for the LRC and CRLF.
            if (str.Length < 4) return false;
            string ss = str.Remove(str.Length - 4);

            if (ss.Length % 2 == 0) return false;

            byte calc_lrc = calc_LRC(ss);

            // The high digit comes first: "E0" gives 0xE << 4 | 0x0 = 0xE0.
            byte lrc = Hex2Dec(str[str.Length - 4]);
            lrc <<= 4;
            lrc |= Hex2Dec(str[str.Length - 3]);


            if (calc_lrc == lrc)
                return true;

            return false;
        }
        /// <summary>
        /// Computes the LRC of a colon-led hex string. It skips index 0 and adds each following
        /// pair of hex digits as one byte. It returns the two's complement of the sum's low byte,
        /// so the bytes plus the LRC sum to zero mod 256. The string length must be odd, or the
        /// last pair reads past the end.
        /// </summary>
        byte calc_LRC(string str)
        {
            int ss = 0;
            int dd = 0;
            for (int i = 1; i < str.Length; i += 2)
            {
                dd = Hex2Dec(str[i]);
                dd <<= 4;
                dd += Hex2Dec(str[i + 1]);

                ss += dd;
            }

            // Casting the negated int keeps only its low byte: a sum of 0x144 gives -0x144, whose
            // low byte is 0xBC.
            return (byte)(-ss);
        }

        /// <summary>
        /// Returns the frame with its two LRC hex digits appended; the caller adds CRLF.
        /// </summary>
        string str_add_lrc(string str)
        {
            byte lrc = calc_LRC(str);

            str += toHex2(lrc);

            return str;
        }



        /// <summary>
        /// Closes the port and applies the name and speed shown in comboBox1 and comboBox2, with
        /// fixed 8N1 framing and timeouts, then reopens it. Returns false and sets block_rw when
        /// the open fails, and true otherwise.
        /// </summary>
        private bool open_up_port()
        {
            // SerialPort refuses a PortName change while it is open, so the port is closed first;
            // the loop waits until IsOpen reports false.
            if (sp.IsOpen) sp.Close();
            while (sp.IsOpen) ;

            sp.PortName = comboBox1.Text;
            // Parse throws if the speed box text is not a number.
            sp.BaudRate = Int32.Parse(comboBox2.Text);


            sp.DataBits = 8;
            sp.StopBits = StopBits.One;
            sp.Parity = Parity.None;
            // ReadTimeout limits the wait for each reply byte. WriteTimeout makes a stuck write
            // throw into the send catch in dispatcherTimer_Tick.
            sp.ReadTimeout = 3000;
            sp.WriteTimeout = 500;

            try
            {
                sp.Open();
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show(this, "Порт не открывается. Возможно он занят другим приложением.", "Ошибка!", MessageBoxButton.OK, MessageBoxImage.Error);
                // Blocks queuing so that requests do not build up for a port that cannot send; a
                // later successful open clears the flag.
                block_rw = true;
                return false;
            }

            block_rw = false;

            return true;
        }

        /// <summary>
        /// Loads the device address, port name and speed into the three input controls;
        /// open_up_port then reads the port and speed back from the combo boxes.
        /// </summary>
        private void ReadSettings()
        {
            Dev_adr = Properties.Settings.Default.dev_adr;
            textBox13.Text = Dev_adr.ToString();

            comboBox1.Text = Properties.Settings.Default.port_adr;

            comboBox2.Text = Properties.Settings.Default.port_speed;
        }

        /// <summary>
        /// Stores the current address and the port and speed as shown in the combo boxes, then
        /// saves at once. It is called after a port or speed change, after an address and speed
        /// write fails, and on close.
        /// </summary>
        private void SaveSettings()
        {
            Properties.Settings.Default.dev_adr = Dev_adr;

            Properties.Settings.Default.port_adr = comboBox1.Text;

            Properties.Settings.Default.port_speed = comboBox2.Text;

            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Returns the value of one hex digit in either case. Any other char gives 0 rather than an
        /// error, so a corrupt digit becomes a wrong value that only the LRC comparison can reveal.
        /// </summary>
        byte Hex2Dec(char ch)
        {
            if (ch >= '0' && ch <= '9') return (byte)(ch - '0');
            else if (ch >= 'A' && ch <= 'F') return (byte)(ch - 'A' + 10);
            else if (ch >= 'a' && ch <= 'f') return (byte)(ch - 'a' + 10);

            return 0;
        }
        /// <summary>
        /// Formats the low byte of val as two uppercase hex digits and drops the higher bits, so
        /// 0x1A3 gives "A3".
        /// </summary>
        public static String toHex2(ushort val)
        {
            StringBuilder sb = new StringBuilder(2);
            const string hexDigits = "0123456789ABCDEF";

            val &= 0xFF;

            sb.Append(hexDigits[val >> 4]);              // index into hexDigits using high-nibble
            sb.Append(hexDigits[val & 0xF]);             // index into hexDigits using low-nibble

            return sb.ToString();
        }
        /// <summary>
        /// Formats all 16 bits as four uppercase hex digits, high nibble first: 0x01B0 gives
        /// "01B0".
        /// </summary>
        public static String toHex4(ushort val)
        {
            StringBuilder sb = new StringBuilder(4);
            const string hexDigits = "0123456789ABCDEF";

            sb.Append(hexDigits[(val & 0xf000) >> 12]);
            sb.Append(hexDigits[(val & 0x0f00) >> 8]);
            sb.Append(hexDigits[(val & 0x00f0) >> 4]);
            sb.Append(hexDigits[val & 0xF]);             // index into hexDigits using low-nibble

            return sb.ToString();
        }

        /// <summary>
        /// Queues a request with a function code, a register and one 16-bit value, such as a read's
        /// register count or a write's new value. The frame is ":" followed by address, function,
        /// register and value in hex, without LRC. The register and function are stored with it so
        /// the reply handler knows what the reply answers, and the sender object chooses the
        /// handler branch.
        /// </summary>
        private void add_port_request(ushort MB_function, ushort RegAdr, ushort value, object sender)
        {
            if (block_rw == true) return;
            string str = ":";
            // The address and speed writes go to address 00, the Modbus broadcast address, instead
            // of Dev_adr.
            if(sender == set_adr_speed_but)
                str += toHex2(0);
            else
                str += toHex2(Dev_adr);
            str += toHex2(MB_function);
            str += toHex4(RegAdr);
            str += toHex4(value);

            QStruct qs;
            qs.sender = sender;
            qs.askadr = RegAdr;
            qs.cmd = MB_function;
            qs.str = str;

            req_queue.Enqueue(qs);
        }

        /// <summary>
        /// Builds a frame with a register count followed by that many values, each as four hex
        /// digits, always addressed to Dev_adr. values must hold at least lenIn entries.
        /// </summary>
        private void add_port_request(ushort MB_function, ushort RegAdr, ushort lenIn, ushort[] values, object sender)
        {
            if (block_rw) return;
            string str = ":";
            str += toHex2(Dev_adr);
            str += toHex2(MB_function);
            str += toHex4(RegAdr);
            str += toHex4(lenIn);

            for(int i = 0; i < lenIn; i++)
                str += toHex4(values[i]);


            QStruct qs;
            qs.sender = sender;
            qs.askadr = RegAdr;
            qs.cmd = MB_function;
            qs.str = str;

            req_queue.Enqueue(qs);
        }


        /// <summary>
        /// Keeps Dev_adr in step with textBox13. An empty box is reset to 1, and a value above 255
        /// is reset to 255 and written back to the box. Example: "300" parses to 300 and is capped
        /// to 255.
        /// </summary>
        private void devadr_changed(object sender, TextChangedEventArgs e)
        {
            if (textBox13.Text.Length == 0)
            {
                Dev_adr = 1;
                textBox13.Text = "1";
            }
            else
            {
                // Only digits get past the preview filter; a number too long for UInt16 fails the
                // parse and is capped like any other value above 255.
                Dev_adr = UInt16.TryParse(textBox13.Text, out ushort adr) ? adr : (ushort)256;
                if (Dev_adr > 255)
                {
                    Dev_adr = 255;
                    textBox13.Text = "255";
                }
            }
        }

        /// <summary>
        /// Lets typed text through only when it is exactly one digit; anything else is marked
        /// handled, so the box does not insert it.
        /// </summary>
        private void textBox13_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var regex = new Regex("^[0-9]$");
            var match = regex.Match(e.Text);
            if (!match.Success) e.Handled = true;
        }

        /// <summary>
        /// Reopens the port under the newly chosen name, then saves the settings.
        /// </summary>
        private void DDC_port_combo(object sender, System.EventArgs e)
        {
            open_up_port();
            SaveSettings();
        }

        /// <summary>
        /// Reopens the port at the newly chosen speed, then saves it.
        /// </summary>
        private void DDC_speed_combo(object sender, System.EventArgs e)
        {
            open_up_port();
            SaveSettings();
        }


        /// <summary>
        /// Formats a fixed-point integer with sep decimals and a comma. div is 10 to the power sep,
        /// and str_sep holds sep zeros as the format of the fraction. Example: value 253 with sep 1
        /// gives div 10, "25" and "3", so "25,3". Values of 32000 and above give the Обрыв text,
        /// and sep of 0 or less gives the plain integer.
        /// </summary>
        private string int2str(int value, int sep)
        {
            string str_sep = "";
            if (value >= 32000) return "Обрыв";
            if (sep <= 0) return value.ToString();

            int div = 1;
            while (sep > 0)
            {
                div *= 10;
                sep--;
                str_sep += '0';
            }

            int int_part = value / div;
            int frac_part = Math.Abs(value % div);

            string str = int_part.ToString() + "," + frac_part.ToString(str_sep);

            return str;
        }

        /// <summary>
        /// Called for a timeout, LRC, worker or port error, or an exception reply, with err naming
        /// the kind.
        /// </summary>
        private void Ans_Error(object sender, byte err)
        {
            // err must be an sp_errors value, since it indexes sp_err_str.
            label28.Content = sp_err_str[err];
            // A failed device search only reports the loss of contact in the search text box.
            if(sender == find_dev_but)
                find_dev_tb.Text = "Нет связи с прибором.";
            // When an address and speed write fails, for example because no reply comes, the
            // window takes on the new settings. The speed combo takes the index chosen in
            // speed_set_combo, textBox13 takes the new address, and the settings are saved and the
            // port reopened, so the next queued request already goes out at the new speed. Both
            // combo boxes must list the speeds in the same order for this to select the same
            // speed.
            if (sender == set_adr_speed_but)
            {
                comboBox2.SelectedIndex = speed_set_combo.SelectedIndex;
                textBox13.Text = adr_set_textbox.Text;
                SaveSettings();
                open_up_port();
            }
            // Each failed sensor read or write shows its own message box and unlocks the buttons;
            // the remaining queued requests are still sent.
            if (sender == get_sens_data)
            {
                MessageBox.Show("Ошибка! Нет связи с прибором.");
                get_sens_data.IsEnabled = true;
                set_sens_data.IsEnabled = true;
                bar1.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Decodes a checked reply and updates the part of the window that belongs to the request's
        /// sender, using the stored register address and function code. For function 3 replies,
        /// chars 5 and 6 are the byte count, so len is the register count and data_arr holds each
        /// register. For other functions data_arr stays all zeros and len only sets its size.
        /// </summary>
        private void Ans_disp(object sender, string str, ushort ask_adr, ushort cmd)
        {
            // Example: ":010302001A..." has "02" at chars 5 and 6, which is two bytes, so len is
            // 1.
            int len = (Hex2Dec(str[5]) * 16 + Hex2Dec(str[6])) / 2;

            int[] data_arr = new int[len];

            if (cmd == 3)
            {
                for (int i = 0; i < len; i++)
                {
                    // Each register is four hex digits, high digit first, starting at char 7;
                    // register i starts at char 7 + 4i.
                    int reg_dat = Hex2Dec(str[7 + i * 4]) << 12;
                    reg_dat += Hex2Dec(str[8 + i * 4]) << 8;
                    reg_dat += Hex2Dec(str[9 + i * 4]) << 4;
                    reg_dat += Hex2Dec(str[10 + i * 4]);
                    // Reinterprets the value as signed 16-bit: "FFFF" is 65535 and becomes -1,
                    // while "00FD" stays 253.
                    if (reg_dat > 32767) reg_dat -= 65536;
                    data_arr[i] = reg_dat;
                }
            }

            // A reset-to-default write counts as done once its reply passes the LRC and exception
            // checks.
            if (sender == default_but)
            {
                if (cmd == 6)
                {
                    MessageBox.Show("Сброс по умолчанию произведен успешно.");
                }
            }
            else if (sender == get_sens_data && ((ask_adr & 0x03ff) == 0x01B0))
            {
                // A register address holds the channel in bits 10 and up and the register in the
                // low 10 bits, so this branch matches the type register 0x01B0 of any channel.
                // Example: 0x09B0 is 0x01B0 | 2 << 10, and the shift below gives channel 2.
                if (cmd == 3)
                {
                    ask_adr >>= 10;
                    if (ask_adr >= 0 && ask_adr < dev_chan_num)
                    {
                        // dats_data_stack holds one row per channel in channel order, so the
                        // channel number is the row's index.
                        StackPanel cur_st = dats_data_stack.Children[ask_adr] as StackPanel;
                        {
                            // Setting the type combo raises Cb_SelectionChanged, which shows the
                            // fields for that type; the item index is the raw register value.
                            if (cur_st != null)
                            {
                                ((cur_st.Children[1] as StackPanel).Children[0] as ComboBox).SelectedIndex = data_arr[0];
                            }
                        }
                    }

                    // Progress moves on with each channel's type read: with 4 channels, channel 2
                    // gives 25 * 2 = 50.
                    bar1.Value = ((100.0 / dev_chan_num) * (ask_adr));

                    // Finishing depends only on the last channel's type reply; that channel's
                    // 0x01C0 and 0x01B3 reads are queued after it and arrive later.
                    if (ask_adr == dev_chan_num - 1)
                    {
                        get_sens_data.IsEnabled = true;
                        set_sens_data.IsEnabled = true;
                        bar1.Value = 100;
                        bar1.Visibility = Visibility.Hidden;
                    }
                    }
                    else if (cmd == 6)
                    {
                        // Writes from set_sens_data_Click use the same sender, but only writes to
                        // type register 0x01B0 reach this branch, and replies to the other writes
                        // update nothing. The success box appears with the reply to the last
                        // channel's type write.
                        ask_adr >>= 10;
                        bar1.Value = ((100.0 / dev_chan_num) * (ask_adr));

                        if (ask_adr == dev_chan_num - 1)
                        {
                            MessageBox.Show("Данные записаны успешно.");
                            get_sens_data.IsEnabled = true;
                            set_sens_data.IsEnabled = true;
                            bar1.Value = 100;
                            bar1.Visibility = Visibility.Hidden;
                        }
                }
            }
            else if (sender == get_sens_data && ((ask_adr & 0x03ff) == 0x01B3))
            {
                // The parameter block is three registers from 0x01B3: the compensation mode, then
                // two values in tenths. They are shown with InvariantCulture so the decimal point
                // is '.', which is how set_sens_data_Click parses them. Example: 253 shows as
                // "25.3".
                if (cmd == 3)
                {
                    ask_adr >>= 10;
                    if (ask_adr >= 0 && ask_adr < dev_chan_num)
                    {
                        StackPanel cur_st = dats_data_stack.Children[ask_adr] as StackPanel;
                        {
                            if (cur_st != null)
                            {
                                AddparamsUserControl puc = (cur_st.Children[1] as StackPanel).Children[1] as AddparamsUserControl;

                                // Only modes 0 to 2 are shown; any other value leaves te7 as it
                                // was.
                                if (data_arr[0] >= 0 && data_arr[0] <= 2)
                                    puc.te7.SelectedIndex = data_arr[0];
                                puc.te8.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0}", data_arr[1] / 10.0);
                                puc.te9.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0}", data_arr[2] / 10.0);
                            }
                        }
                    }
                }
            }
            else if (sender == get_sens_data && (ask_adr & 0x03ff) == 0x01C0)
            {
                // The scaling block is seven registers from 0x01C0. Indexes 0 and 2 are in
                // hundredths and 1 and 3 are whole numbers; index 4 is not shown, and 5 and 6 are
                // in tenths. Example: 450 at index 0 shows as "4.50".
                if (cmd == 3)
                {
                    ask_adr >>= 10;
                    if (ask_adr >= 0 && ask_adr < dev_chan_num)
                    {
                        StackPanel cur_st = dats_data_stack.Children[ask_adr] as StackPanel;
                        {
                            if (cur_st != null)
                            {
                                AddparamsUserControl puc = (cur_st.Children[1] as StackPanel).Children[1] as AddparamsUserControl;
                                ComboBox cb = (cur_st.Children[1] as StackPanel).Children[0] as ComboBox;
                                // Index 22 is the 4–20 mA current input, whose range ends are
                                // fixed at 4 and 20 instead of being read. The type combo is
                                // already set at this point, because each channel's 0x01B0 read is
                                // queued before its 0x01C0 read.
                                if (cb.SelectedIndex == 22)
                                {
                                    puc.te1.Text = "4.0";
                                    puc.te3.Text = "20.0";
                                }
                                else
                                {
                                    puc.te1.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.00}", data_arr[0] / 100.0);
                                    puc.te3.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.00}", data_arr[2] / 100.0);
                                }
                                puc.te2.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0}", data_arr[1]);
                                puc.te4.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0}", data_arr[3]);
                                // te5 and te6 are 0x01C5 and 0x01C6, where Записать writes them.
                                puc.te5.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0}", data_arr[5] / 10.0);
                                puc.te6.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0}", data_arr[6] / 10.0);
                            }
                        }
                    }
                }
            }
            else if (sender == find_dev_but)
            {
                // The device search reads 15 registers from 0x0130, and any other count is
                // reported as an error. Register 0 is the channel count and registers 1 to 11 hold
                // the name.
                if (len == 15)
                {
                    string ss = "";
                    for (int i = 0; i < len; i++)
                        ss += int2str(data_arr[i], 1);
                    dev_chan_num = data_arr[0];

                    // Locks the sensor buttons and shows the progress bar for the reads queued
                    // below, which reuse get_sens_data as their sender.
                    get_sens_data.IsEnabled = false;
                    set_sens_data.IsEnabled = false;

                    bar1.Visibility = Visibility.Visible;
                    bar1.Value = 0;

                    // These requests are only sent on later timer ticks, after this method has
                    // returned, so the rows built below exist before any reply to them arrives.
                    // Each channel gets a type read (1 register), a scaling read (7) and a
                    // parameter read (3).
                    for (int i = 0; i < dev_chan_num; i++)
                    {
                        ushort type_adr = 0x01B0;
                        type_adr |= (ushort)(i << 10);
                        add_port_request(0x03, type_adr, 0x0001, get_sens_data);

                        ushort scale_adr = 0x01C0;
                        scale_adr |= (ushort)(i << 10);
                        add_port_request(0x03, scale_adr, 0x0007, get_sens_data);

                        ushort param_adr = 0x01B3;
                        param_adr |= (ushort)(i << 10);
                        add_port_request(0x03, param_adr, 0x0003, get_sens_data);
                    }

                    // Code page 1251 (Windows Cyrillic) decodes the name bytes.
                    System.Text.Encoding cp1251 = System.Text.Encoding.GetEncoding(1251);

                    // Registers 1 to 11 fill bytes 2 to 23, low byte first. Bytes 0, 1, 24 and 25
                    // stay zero and are removed below along with the other NULs. Example: register
                    // value 0x4241 gives the bytes 0x41 and 0x42, which decode as "AB".
                    byte[] ss1 = new byte[26];

                    for (int i = 1; i < 12; i++)
                    {
                        int tt = data_arr[i] & 255;
                        int dd = data_arr[i] >> 8;
                        ss1[i * 2] = (byte)tt;
                        ss1[i * 2 + 1] = (byte)dd;
                    }
                    str = cp1251.GetString(ss1);
                    // NULs and spaces are removed and everything from the first '_' on is cut, so
                    // "AB_12" shows as "AB".
                    str = str.Replace("\0", string.Empty);
                    str = str.Replace(" ", string.Empty);

                    if (str.Contains('_'))
                    {
                        str = str.Remove(str.IndexOf('_'));
                    }

                    find_dev_tb.Text = "Имя: " + str + "    Каналов: " + dev_chan_num.ToString();
                    // Both stacks are rebuilt from scratch on each search that finds channels, so
                    // old rows and any values entered in them are lost.
                    if (dev_chan_num > 0)
                    {
                        //create elements
                        chan_data_stack.Children.Clear();                   //delete all

                        // chan_data_stack gets a header row first, so channel i's live value row
                        // is child i + 1, and the poll branch below relies on that.
                        StackPanel cur_st_head = new StackPanel();   //one line in chan_data_stack
                        cur_st_head.Margin = new System.Windows.Thickness(8, 8, 8, 0);
                        cur_st_head.Orientation = System.Windows.Controls.Orientation.Horizontal; //elemnts in this line

                        TextBlock c0 = new TextBlock();
                        c0.Padding = new Thickness(4, 4, 4, 4);
                        c0.Width = 40;

                        c0.Text = "Канал";
                        c0.TextAlignment = System.Windows.TextAlignment.Center;

                        TextBlock c01 = new TextBlock();
                        c01.Padding = new Thickness(4, 4, 4, 4);
                        c01.Width = 70;

                        c01.Text = "T";
                        c01.TextAlignment = System.Windows.TextAlignment.Center;

                        c0.Margin = new Thickness(1, 1, 1, 1);
                        c01.Margin = new Thickness(1, 1, 1, 1);

                        cur_st_head.Children.Add(c0);         //adding first element ended

                        cur_st_head.Children.Add(c01);

                        chan_data_stack.Children.Add(cur_st_head);



                        // dats_data_stack has no header row: channel i is child i.
                        dats_data_stack.Children.Clear();                   //delete all

                        for (int i = 0; i < dev_chan_num; i++)
                        {
                            // Each live row holds a number box and then a value box; the poll
                            // branch writes into child 1.
                            StackPanel cur_st = new StackPanel();   //one line in chan_data_stack
                            cur_st.Margin = new System.Windows.Thickness(8, 0, 8, 0);
                            cur_st.Orientation = System.Windows.Controls.Orientation.Horizontal; //elemnts in this line

                            TextBox c1 = new TextBox();           //first element in line

                            c1.IsReadOnly = true;
                            c1.Margin = new Thickness(1, 1, 1, 1);
                            c1.Padding = new Thickness(4, 4, 4, 4);
                            c1.Width = 40;

                            c1.BorderBrush = System.Windows.Media.Brushes.Black;
                            c1.Text = (i + 1).ToString();
                            c1.TextAlignment = System.Windows.TextAlignment.Right;

                            TextBox c2 = new TextBox();
                            c2.IsReadOnly = true;
                            c2.Margin = new Thickness(1, 1, 1, 1);
                            c2.Padding = new Thickness(4, 4, 4, 4);
                            c2.Width = 120;
                            c2.TextAlignment = System.Windows.TextAlignment.Right;
                            c2.BorderBrush = System.Windows.Media.Brushes.Black;

                            cur_st.Children.Add(c1);         //adding first element ended
                            cur_st.Children.Add(c2);

                            chan_data_stack.Children.Add(cur_st);//adding line to parrent stack end

                            //2 line
                            ComboBox c12 = new ComboBox();
                            // The item position is the sensor type code, because reads set
                            // SelectedIndex from register 0x01B0 and writes send SelectedIndex
                            // back, so the items must keep this order.
                            // change_visibility_of_entries and set_sens_data_Click group them as
                            // 1–12 thermocouples, 13–17 resistance thermometers and 19–22 scaled
                            // voltage or current inputs.
                            c12.Items.Add("Вход выключен(не используется для измерений)");
                            c12.Items.Add("Термопара ТХА(К) хромель / алюмель");
                            c12.Items.Add("Термопара ТХК(L) хромель / копель");
                            c12.Items.Add("Термопара ТПП(S) платина - 10 % родий / платина");
                            c12.Items.Add("Термопара ТЖК(J) железо / константан");
                            c12.Items.Add("Термопара ТМКн(T) медь / константан");
                            c12.Items.Add("Термопара ТПП(R) платина - 13 % родий / платина");
                            c12.Items.Add("Термопара ТПР(B) платина - 30 % родий / платина - 6 % родий");
                            c12.Items.Add("Термопара ТНН(N) нихросил / нисил");
                            c12.Items.Add("Термопара ТВР(А-1) вольфрам - рений / вольфрам - рений");
                            c12.Items.Add("Термопара ТВР(А-2) вольфрам - рений / вольфрам - рений");
                            c12.Items.Add("Термопара ТВР(А-3) вольфрам - рений / вольфрам - рений");
                            c12.Items.Add("Термопара ХК(Е)");
                            c12.Items.Add("Термосопротивление платиновое Pt(α= 0,00385 °С - 1)");
                            c12.Items.Add("Термосопротивление медное М(α = 0, 00428 °С - 1)");
                            c12.Items.Add("Термосопр.платиновое П(α= 0,00391°С - 1) редко использ.");
                            c12.Items.Add("Термосопр.медное Cu(W100= 1,4260) редко используется");
                            c12.Items.Add("Термосопротивление никелевое ni(α = 0, 00617 °С - 1)");
                            c12.Items.Add("Измерение сопротивления.");
                            c12.Items.Add("Измерение напряжения с линейным масштабированием");
                            c12.Items.Add("Измерение напряжения с масштаб.по квадратному корню");
                            c12.Items.Add("Измерение напряжения с масштаб.по параболе");
                            c12.Items.Add("Вход для измерения тока(Масштаб для 4 – 20 мА)");
                            c12.Items.Add("Измерение напряжения");
                            c12.Items.Add("Пирометр PK-15");
                            c12.Items.Add("Пирометр PC-20");

                            // Hooked up before the combo is shown, so every type change, including
                            // one set from a read, updates the parameter fields.
                            c12.SelectionChanged += Cb_SelectionChanged;
                            c12.HorizontalAlignment = HorizontalAlignment.Stretch;

                            StackPanel cur_st12 = new StackPanel();   //one line in chan_data_stack
                            cur_st12.Margin = new System.Windows.Thickness(8, 0, 8, 0);
                            cur_st12.Orientation = System.Windows.Controls.Orientation.Horizontal; //elemnts in this line

                            TextBox c1_c12 = new TextBox();           //first element in line

                            c1_c12.IsReadOnly = true;
                            c1_c12.Margin = new Thickness(1, 1, 1, 1);
                            c1_c12.Padding = new Thickness(4, 4, 4, 4);
                            c1_c12.Width = 40;

                            c1_c12.BorderBrush = System.Windows.Media.Brushes.Black;
                            c1_c12.Text = (i + 1).ToString();
                            c1_c12.TextAlignment = System.Windows.TextAlignment.Right;

                            c12.Margin = new Thickness(1, 1, 1, 1);
                            c12.Padding = new Thickness(4, 4, 4, 4);
                            c2.BorderBrush = System.Windows.Media.Brushes.Black;
                            c12.Width = 380;

                            cur_st12.Children.Add(c1_c12);         //adding first element ended

                            // Each settings row holds a number box and vsp, and vsp holds the type
                            // combo and then the parameter control. Ans_disp, set_sens_data_Click
                            // and Cb_SelectionChanged all reach these controls by these indexes.
                            StackPanel vsp = new StackPanel();
                            vsp.Orientation = System.Windows.Controls.Orientation.Vertical;
                            vsp.HorizontalAlignment = HorizontalAlignment.Stretch;
                            vsp.Children.Add(c12);

                            cur_st12.Children.Add(vsp);

                            AddparamsUserControl puc = new AddparamsUserControl();
                            puc.Visibility = Visibility.Visible;
                            puc.Tag = 123;

                            vsp.Children.Add(puc);

                            dats_data_stack.Children.Add(cur_st12);
                        }
                    }
                }
                else
                {
                    find_dev_tb.Text = "Ошибка";
                }
            }
            else if (sender == Asking_toggle_but)
            {
                // A poll reads one register per channel from 0x0000; a reply with any other count
                // is ignored.
                if (len == dev_chan_num)
                {
                    if (ask_adr == 0)
                    {
                        for (int i = 0; i < dev_chan_num; i++)
                        {
                            // Child 0 is the header row, hence i + 1.
                            StackPanel cur_st = chan_data_stack.Children[i + 1] as StackPanel;
                            if (cur_st != null)
                            {
                                bool ctr = false;

                                StackPanel stt = dats_data_stack.Children[i] as StackPanel;

                                if (stt != null)
                                {
                                    ComboBox cb = ((stt.Children[1] as StackPanel).Children[0] as ComboBox);
                                    int cur_st_Index = cb.SelectedIndex;
                                    // Types 19 to 22, the scaled voltage and current inputs, are
                                    // shown as whole numbers; all other types are shown in tenths,
                                    // for example 253 as "25.3".
                                    if (cur_st_Index >= 19 && cur_st_Index <= 22)
                                        ctr = true;
                                }

                                str = "";

                                int tt = data_arr[i];
                                // Values of 32000 and above show the Обрыв text instead of a
                                // number.
                                if (tt >= 32000)
                                    str = "Обрыв";
                                else if (tt == 32000)
                                    str = "-----";
                                else
                                {
                                    if (ctr == true)
                                        str = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0}", tt);
                                    else
                                        str = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0}", (float)tt / 10);
                                }

                                ((cur_st.Children[1] as TextBox).Text) = str;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shows only the fields the chosen type uses, and hides the whole control for the other
        /// types: 0, 18, 23 and up, or no selection. The first four lines undo the type-22 labels
        /// and locks, so switching away from the 4–20 mA input re-enables te1 and te3. The field
        /// groups match the registers set_sens_data_Click writes for each type.
        /// </summary>
        private void change_visibility_of_entries(AddparamsUserControl puc, int _val)
        {
            puc.te1.IsEnabled = true;
            puc.te3.IsEnabled = true;
            puc.tb1.Text = "U1";
            puc.tb3.Text = "U2";
            if (_val >= 1 && _val <= 12) //thermocouple or r-t let
            {
                puc.Visibility = Visibility.Visible;
                puc.tb1.Visibility = Visibility.Hidden;
                puc.te1.Visibility = Visibility.Hidden;
                puc.tb2.Visibility = Visibility.Hidden;
                puc.te2.Visibility = Visibility.Hidden;
                puc.tb3.Visibility = Visibility.Hidden;
                puc.te3.Visibility = Visibility.Hidden;
                puc.tb4.Visibility = Visibility.Hidden;
                puc.te4.Visibility = Visibility.Hidden;
                puc.tb5.Visibility = Visibility.Hidden;
                puc.te5.Visibility = Visibility.Hidden;
                puc.tb6.Visibility = Visibility.Hidden;
                puc.te6.Visibility = Visibility.Hidden;

                puc.tb7.Visibility = Visibility.Visible;
                puc.te7.Visibility = Visibility.Visible;
                // te8 follows the compensation mode as it stands when the type changes. It is
                // shown for mode 1, the mode whose value set_sens_data_Click writes to 0x01B4.
                if (puc.te7.SelectedIndex == 1)
                {
                    puc.tb8.Visibility = Visibility.Visible;
                    puc.te8.Visibility = Visibility.Visible;
                }
                else
                {
                    puc.tb8.Visibility = Visibility.Hidden;
                    puc.te8.Visibility = Visibility.Hidden;
                }

                puc.tb9.Visibility = Visibility.Hidden;
                puc.te9.Visibility = Visibility.Hidden;
            }
            else if (_val >= 13 && _val <= 17) //thermosopr
            {
                puc.Visibility = Visibility.Visible;
                puc.tb1.Visibility = Visibility.Hidden;
                puc.te1.Visibility = Visibility.Hidden;
                puc.tb2.Visibility = Visibility.Hidden;
                puc.te2.Visibility = Visibility.Hidden;
                puc.tb3.Visibility = Visibility.Hidden;
                puc.te3.Visibility = Visibility.Hidden;
                puc.tb4.Visibility = Visibility.Hidden;
                puc.te4.Visibility = Visibility.Hidden;
                puc.tb5.Visibility = Visibility.Hidden;
                puc.te5.Visibility = Visibility.Hidden;
                puc.tb6.Visibility = Visibility.Hidden;
                puc.te6.Visibility = Visibility.Hidden;
                puc.tb7.Visibility = Visibility.Hidden;
                puc.te7.Visibility = Visibility.Hidden;
                puc.tb8.Visibility = Visibility.Hidden;
                puc.te8.Visibility = Visibility.Hidden;
                puc.tb9.Visibility = Visibility.Visible;
                puc.te9.Visibility = Visibility.Visible;
            }
            else if (_val >= 19 && _val <= 21) //U or I return value
            {
                puc.Visibility = Visibility.Visible;
                puc.tb1.Visibility = Visibility.Visible;
                puc.te1.Visibility = Visibility.Visible;
                puc.tb2.Visibility = Visibility.Visible;
                puc.te2.Visibility = Visibility.Visible;
                puc.tb3.Visibility = Visibility.Visible;
                puc.te3.Visibility = Visibility.Visible;
                puc.tb4.Visibility = Visibility.Visible;
                puc.te4.Visibility = Visibility.Visible;
                puc.tb5.Visibility = Visibility.Visible;
                puc.te5.Visibility = Visibility.Visible;
                puc.tb6.Visibility = Visibility.Hidden;
                puc.te6.Visibility = Visibility.Hidden;
                puc.tb7.Visibility = Visibility.Hidden;
                puc.te7.Visibility = Visibility.Hidden;
                puc.tb8.Visibility = Visibility.Hidden;
                puc.te8.Visibility = Visibility.Hidden;
                puc.tb9.Visibility = Visibility.Hidden;
                puc.te9.Visibility = Visibility.Hidden;
            }
            else if (_val == 22) //I4...20 return value
            {
                // For 4–20 mA the range ends are fixed at 4 and 20 and locked; only te2, te4 and
                // te6 are written for this type.
                puc.Visibility = Visibility.Visible;
                puc.tb1.Text = "J1";
                puc.tb3.Text = "J2";
                puc.tb1.Visibility = Visibility.Visible;
                puc.te1.Visibility = Visibility.Visible;
                puc.te1.IsEnabled = false;
                puc.te1.Text = "4";
                puc.tb2.Visibility = Visibility.Visible;
                puc.te2.Visibility = Visibility.Visible;
                puc.tb3.Visibility = Visibility.Visible;
                puc.te3.Visibility = Visibility.Visible;
                puc.te3.IsEnabled = false;
                puc.te3.Text = "20";
                puc.tb4.Visibility = Visibility.Visible;
                puc.te4.Visibility = Visibility.Visible;
                puc.tb5.Visibility = Visibility.Hidden;
                puc.te5.Visibility = Visibility.Hidden;
                puc.tb6.Visibility = Visibility.Visible;
                puc.te6.Visibility = Visibility.Visible;
                puc.tb7.Visibility = Visibility.Hidden;
                puc.te7.Visibility = Visibility.Hidden;
                puc.tb8.Visibility = Visibility.Hidden;
                puc.te8.Visibility = Visibility.Hidden;
                puc.tb9.Visibility = Visibility.Hidden;
                puc.te9.Visibility = Visibility.Hidden;
            }
            else
                puc.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Finds the parameter control that sits next to the changed combo through the combo's
        /// parent panel, as laid out when the rows are built, and updates its fields.
        /// </summary>
        private void Cb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            StackPanel vsp = cb.Parent as StackPanel;

            AddparamsUserControl puc = vsp.Children[1] as AddparamsUserControl;
            if(puc != null)
            {
                change_visibility_of_entries(puc, cb.SelectedIndex);
            }
        }

        #region Visual_Events
        /// <summary>
        /// Closes the port and saves the settings when the window closes.
        /// </summary>
        private void MW_closed(object sender, EventArgs e)
        {
            sp.Close();
            SaveSettings();
        }

        /// <summary>
        /// Тест listens for one frame without sending anything. Status 2 stops the timer from
        /// sending while it listens, and nothing starts if an exchange is already under way.
        /// </summary>
        private void test_click(object sender, RoutedEventArgs e)
        {
            if (port_ans_req != 0) return;
            port_ans_req = 2;
            message = "";
            backgroundWorker1.RunWorkerAsync();
        }


        /// <summary>
        /// Queues one poll per second while the toggle is on; each poll is sent only when the line
        /// is free, behind any other queued requests.
        /// </summary>
        private void poll_timer_Tick(object sender, EventArgs e)
        {
            add_port_request(0x03, 0x0000, (ushort)dev_chan_num, Asking_toggle_but);
        }

        /// <summary>
        /// Reads 15 registers from 0x0130, the channel count followed by the name; the find_dev_but
        /// branch of Ans_disp handles the reply.
        /// </summary>
        private void find_dev_but_Click(object sender, RoutedEventArgs e)
        {
            find_dev_tb.Text = "";
            add_port_request(0x03, 0x0130, 0x000f, find_dev_but);
        }
        /// <summary>
        /// Applies the same single-digit filter as textBox13.
        /// </summary>
        private void adr_set_textbox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var regex = new Regex("^[0-9]$");
            var match = regex.Match(e.Text);
            if (!match.Success) e.Handled = true;
        }

        /// <summary>
        /// Polling starts only after a search has found channels, and the first read is queued at
        /// once instead of a second later.
        /// </summary>
        private void Asking_toggle_but_Checked(object sender, RoutedEventArgs e)
        {
            if (dev_chan_num > 0)
            {
                add_port_request(0x03, 0x0000, (ushort)dev_chan_num, Asking_toggle_but);
                poll_timer.Start();
            }
        }

        /// <summary>
        /// Stops new polls; a poll that is already queued is still sent.
        /// </summary>
        private void Asking_toggle_but_Unchecked(object sender, RoutedEventArgs e)
        {
            poll_timer.Stop();
        }

        /// <summary>
        /// Both writes go to broadcast. Speed is queued before address, and the speed value is the
        /// combo index, not the baud rate. Nothing is sent while the new address box holds no number.
        /// </summary>
        private void set_adr_speed_but_Click(object sender, RoutedEventArgs e)
        {
            if (!Int32.TryParse(adr_set_textbox.Text, out int new_adr)) return;

            //new device speed
            add_port_request(0x06, 0x0207, (ushort)speed_set_combo.SelectedIndex, set_adr_speed_but);

            //new device adr
            add_port_request(0x06, 0x0204, (ushort)new_adr, set_adr_speed_but);
        }

        /// <summary>
        /// Reads all settings of every channel. The get_sens_data branches of Ans_disp handle the
        /// replies, refresh the rows and the progress bar, and unlock the buttons.
        /// </summary>
        private void get_sens_data_Click(object sender, RoutedEventArgs e)
        {
            if (dev_chan_num > 0)
            {
                get_sens_data.IsEnabled = false;
                set_sens_data.IsEnabled = false;

                bar1.Visibility = Visibility.Visible;
                bar1.Value = 0;

                for (int i = 0; i < dev_chan_num; i++)
                {
                    ushort type_adr = 0x01B0;
                    type_adr |= (ushort)(i << 10);
                    add_port_request(0x03, type_adr, 0x0001, get_sens_data);

                    ushort scale_adr = 0x01C0;
                    scale_adr |= (ushort)(i << 10);
                    add_port_request(0x03, scale_adr, 0x0007, get_sens_data);

                    ushort param_adr = 0x01B3;
                    param_adr |= (ushort)(i << 10);
                    add_port_request(0x03, param_adr, 0x0003, get_sens_data);
                }
            }
        }

        /// <summary>
        /// Writes each channel's type and then the registers that type uses, all with get_sens_data
        /// as sender. A type of -1 (no selection) is not written, and the type's range decides
        /// which other registers follow.
        /// </summary>
        private void set_sens_data_Click(object sender, RoutedEventArgs e)
        {
            if (dev_chan_num > 0)
            {
                get_sens_data.IsEnabled = false;
                set_sens_data.IsEnabled = false;

                bar1.Visibility = Visibility.Visible;
                bar1.Value = 0;
                for (int i = 0; i < dev_chan_num; i++)
                {
                    ushort type_adr = 0x01B0;
                    type_adr |= (ushort)(i << 10);

                    StackPanel cur_st = dats_data_stack.Children[i] as StackPanel;
                    if (cur_st != null)
                    {
                        int sens_type = ((cur_st.Children[1] as StackPanel).Children[0] as ComboBox).SelectedIndex;
                        if (sens_type >= 0)
                            add_port_request(0x06, type_adr, (ushort)sens_type, get_sens_data);

                        AddparamsUserControl puc = (cur_st.Children[1] as StackPanel).Children[1] as AddparamsUserControl;

                        // Thermocouples: the compensation mode goes to 0x01B3, and in mode 1 its
                        // value goes in tenths to 0x01B4; a te8 that does not parse writes
                        // nothing.
                        if (sens_type >= 1 && sens_type <= 12) //TC
                        {
                            ushort addr = 0x01B3;
                            addr |= (ushort)(i << 10);
                            int comp_mode = puc.te7.SelectedIndex;
                            add_port_request(0x06, addr, (ushort)comp_mode, get_sens_data);
                            if (comp_mode == 1)
                            {
                                float ft = 0;
                                // Parsed with en-US so that '.' is the decimal point, which
                                // matches how Ans_disp shows the values.
                                if (float.TryParse(puc.te8.Text, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out ft))
                                {
                                    ushort addr1 = 0x01B4;
                                    addr1 |= (ushort)(i << 10);
                                    // Tenths, rounded: 25.3 is written as 253, and a negative value
                                    // as its signed 16-bit form, as Ans_disp reads it back.
                                    add_port_request(0x06, addr1, (ushort)(short)Math.Round(ft * 10), get_sens_data);
                                }
                            }
                        }
                        else if (sens_type >= 13 && sens_type <= 17)
                        {
                            // Resistance thermometers: te9 goes in tenths to 0x01B5, and the write
                            // is skipped if te9 does not parse.
                            float ft = 0;
                            if (float.TryParse(puc.te9.Text, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out ft))
                            {
                                ushort addr3 = 0x01B5;
                                addr3 |= (ushort)(i << 10);
                                add_port_request(0x06, addr3, (ushort)(short)Math.Round(ft * 10), get_sens_data);
                            }
                        }
                        else if (sens_type >= 19 && sens_type <= 22) // U or I in = out
                        {
                            // Unlike the branches above, a field that does not parse is still
                            // written, as 0, because wr and wr1 start zeroed.
                            ushort[] wr = { 0, 0, 0, 0 };
                            ushort[] wr1 = { 0, 0 };
                            float ft = 0;
                            if (float.TryParse(puc.te1.Text, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out ft))
                            {
                                // The range ends are written in hundredths (4.5 → 450), the
                                // coefficients as whole numbers, and the te5 and te6 values in
                                // tenths, each rounded and signed like the tCJ value above.
                                wr[0] = (ushort)(short)Math.Round(ft * 100);
                            }

                            if (float.TryParse(puc.te2.Text, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out ft))
                                wr[1] = (ushort)(short)Math.Round(ft);

                            if (float.TryParse(puc.te3.Text, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out ft))
                            {
                                wr[2] = (ushort)(short)Math.Round(ft * 100);
                            }

                            if (float.TryParse(puc.te4.Text, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out ft))
                                wr[3] = (ushort)(short)Math.Round(ft);

                            if (float.TryParse(puc.te5.Text, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out ft))
                                wr1[0] = (ushort)(short)Math.Round(ft * 10);

                            if (float.TryParse(puc.te6.Text, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out ft))
                                wr1[1] = (ushort)(short)Math.Round(ft * 10);

                            // These are the scaling registers of channel i; 0x01C4 is not written
                            // from here.
                            ushort adr0 = 0x01C0;
                            adr0 |= (ushort)(i << 10);

                            ushort adr1 = 0x01C1;
                            adr1 |= (ushort)(i << 10);

                            ushort adr2 = 0x01C2;
                            adr2 |= (ushort)(i << 10);

                            ushort adr3 = 0x01C3;
                            adr3 |= (ushort)(i << 10);

                            ushort adr4 = 0x01C5;
                            adr4 |= (ushort)(i << 10);

                            ushort adr5 = 0x01C6;
                            adr5 |= (ushort)(i << 10);

                            // For 4–20 mA the locked range ends are not written; only the two
                            // coefficients and the te6 value are sent.
                            if (sens_type == 22)
                            {
                                add_port_request(0x06, adr1, wr[1], get_sens_data);
                                add_port_request(0x06, adr3, wr[3], get_sens_data);
                                add_port_request(0x06, adr5, wr1[1], get_sens_data);
                            }
                            else
                            {
                                add_port_request(0x06, adr0, wr[0], get_sens_data);
                                add_port_request(0x06, adr1, wr[1], get_sens_data);
                                add_port_request(0x06, adr2, wr[2], get_sens_data);
                                add_port_request(0x06, adr3, wr[3], get_sens_data);
                                add_port_request(0x06, adr4, wr1[0], get_sens_data);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes 1 to register 0x01B2 at Dev_adr; Ans_disp shows the success box once the reply
        /// passes the checks.
        /// </summary>
        private void default_but_Click(object sender, RoutedEventArgs e)
        {
            add_port_request(0x06, 0x01B2, 0x0001, default_but);
        }

        #endregion
    }
}
