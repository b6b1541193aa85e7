/*
 * Finds connected Calberen devices and runs a firmware update on the one the user selects, using
 * the entries of a loaded .cbx firmware pack. Serial devices are recognised by their bus
 * description and HID devices by their product string. Pressing Update opens the link and starts
 * an info collector. Its callback picks the next matching pack entry, and StartFileUpdate hands it
 * to an updater chosen by destination. Each updater's finish callback either starts the next entry
 * or closes the link and polls once a second until the device is listed again, then resumes the
 * pack. All protocol traffic goes through one MIN instance: incoming bytes from serial events or
 * the HID read loop go to MIN.min_poll, and outgoing bytes are collected and sent as one frame.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Media;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Mighty.HID;
using System.Management;

namespace DalmeTo
{
    /// <summary>
    /// The static gui, ActiveDevice, com_port, HidDevice and firmware_update_ongoing are the state
    /// shared between the UI thread, the serial event thread, the HID read loop and the updaters'
    /// callbacks.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// Passed by ref to every MIN.min_poll call, so serial events and the HID read loop all
        /// feed one receive context.
        /// </summary>
        MIN.min_context MinContext;
        public static IntelHexParser ih;
        public static FirmwareUpdater FU;
        public static DanteFirmwareUpdateHelper DU;
        /// <summary>
        /// Set in update_button_Click from the combo box index. The transmit handler, the reconnect
        /// check and every updater read it to choose between the COM and HID paths.
        /// </summary>
        public static CalberenDevice ActiveDevice;
        /// <summary>
        /// Built when an HID update starts and reused by the reconnect tick to reopen the same
        /// device.
        /// </summary>
        public static HIDInfo ActiveHidDevice;
        /// <summary>
        /// Set true only after the link opens. It keeps the HID read loop running, and
        /// FirmwareUpdateFinished reports a result only while it is true and then clears it.
        /// </summary>
        public static bool firmware_update_ongoing = false;
        /// <summary>
        /// Rebuilt on every device listing; combo box entries are added in this list's order.
        /// </summary>
        public static List<CalberenDevice> CalberenDevices = new List<CalberenDevice>();
        public static string FirmwareFilePath = "";
        public static uint McuUpdateProgress = 0;
        public static uint DanteUpdateProgress = 0;
        /// <summary>
        /// Counts one-second reconnect ticks without the device. It is reset when an update starts
        /// and before each reconnection wait.
        /// </summary>
        uint UsbReconnectTimeout = 0;
        public static HIDDev HidDevice = new HIDDev();
        /// <summary>
        /// Its PortName is replaced with the selected device's path before opening; 921600 baud, 8
        /// data bits, no parity, one stop bit.
        /// </summary>
        public static SerialPort com_port = new SerialPort("COM14", 921600, Parity.None, 8, StopBits.One);
        /// <summary>
        /// Created in the constructor with this form's byte and frame-finished handlers, then
        /// passed to the info collector and every updater.
        /// </summary>
        MIN min;
        /// <summary>
        /// Static reference to the one form, set first in the constructor.
        /// </summary>
        public static Form1 gui;
        /// <summary>
        /// Incremented once for each run that ends as passed.
        /// </summary>
        int iteration;
        int passed_count;
        int failed_count;
        StreamWriter logWriter;
        /// <summary>
        /// When true, update_button_Click opens logWriter on log.txt, the TX and RX handlers write
        /// one line per frame, and FirmwareUpdateFinished closes it.
        /// </summary>
        bool logToFile;

        /// <summary>
        /// Last image index and color drawn by setProgressImage, kept so repeated reports with the
        /// same values skip reassigning the image.
        /// </summary>
        private static int CurrentProgressImageIdx = 0;
        private static int CurrentProgressColor = 0;

        /// <summary>
        /// True while the form is at its short height with the console hidden.
        /// </summary>
        private static bool HideConsoleFlag = true;

        /// <summary>
        /// Collects bytes handed over one at a time by MIN until MinTxFinishedHandler sends them as
        /// one frame.
        /// </summary>
        public List<byte> MinTxFrame = new List<byte>();

        /// <summary>
        /// Replaced on each Update press; GetNextFirmwareFile advances its CurrentFileIndex, so the
        /// pack also records how far the update has got.
        /// </summary>
        private Firmware_Pack firmware_Pack = new Firmware_Pack();

        private List<ExternalControlInterface.ExternalControlFrame> ExternalControlResponses = new List<ExternalControlInterface.ExternalControlFrame>();

        private IContainer components;
        private Label console_label;
        private Button refresh_button;
        private Button open_file_button;
        private Button update_button;
        private ComboBox DeviceListComboBox;
        private Label status_label;
        private TextBox FilenametextBox;
        private ProgressBar progressBar1;
        private TextBox Console_textBox;
        private SerialPort serialPort1;
        private OpenFileDialog openFileDialog1;
        private BackgroundWorker backgroundWorker1;
        private System.Windows.Forms.Timer UsbTimeoutTimer;
        private System.Windows.Forms.Timer GetMcuVersionTimeoutTimer;
        private System.Windows.Forms.Timer timer1;

        /// <summary>
        /// Delegate types used by the helpers below to call themselves again on the UI thread
        /// through Invoke.
        /// </summary>
        private delegate void SetColorCallback(Color color);
        private delegate void SetProgressCallback(int progress);
        private delegate void SetTextCallback(string text);
        private delegate void SetTextColorCallback(string text, Color color);
        private delegate void UpdateFinishedCallback(bool passed, bool reconnectionRequired);

        /// <summary>
        /// gui is set first. The controls must exist before GetConnectedDevicesList fills the combo
        /// box and hands serialPort1 to each device.
        /// </summary>
        public Form1()
        {
            gui = this;

            InitializeComponent();

            GetConnectedDevicesList();

            min = new MIN(this.MinTxByteHandler, this.MinTxFinishedHandler, 5);

            // Every application frame MIN decodes is passed to the logger, which writes only when
            // logToFile is set.
            min.MinApplicationFrameReceived += LogReceivedMinApplicationFrame;
        }

        /// <summary>
        /// Each text helper follows one pattern: called off the UI thread, it re-invokes itself
        /// through Invoke, which blocks the caller until the UI thread has set the value.
        /// </summary>
        private void FileName_TextBox_SetText(string text)
        {
            if (this.FilenametextBox.InvokeRequired)
            {
                SetTextCallback SetTextCallback = new SetTextCallback(FileName_TextBox_SetText);
                this.Invoke(SetTextCallback, new object[] { text });
            }
            else
            {
                this.FilenametextBox.Text = text;
            }
        }

        private void Console_TextBox_AppendText(string text)
        {
            if (this.Console_textBox.InvokeRequired)
            {
                SetTextCallback SetTextCallback = new SetTextCallback(Console_TextBox_AppendText);
                this.Invoke(SetTextCallback, new object[] { text });
            }
            else
            {
                // Each message goes on its own line in the console box.
                this.Console_textBox.AppendText(text + "\r\n");
            }
        }

        private void Console_Label_SetText(string text)
        {
            if (this.console_label.InvokeRequired)
            {
                SetTextCallback SetTextCallback = new SetTextCallback(Console_Label_SetText);
                this.Invoke(SetTextCallback, new object[] { text });
            }
            else
            {
                this.console_label.Text = text;
            }
        }

        private void Console_Label_SetTextColor(Color color)
        {
            if (this.console_label.InvokeRequired)
            {
                SetColorCallback SetColorCallback = new SetColorCallback(Console_Label_SetTextColor);
                this.Invoke(SetColorCallback, new object[] { color });
            }
            else
            {
                this.console_label.ForeColor = color;
            }
        }

        private void Console_TextBox_SetText(string text)
        {
            if (this.Console_textBox.InvokeRequired)
            {
                SetTextCallback SetTextCallback = new SetTextCallback(Console_TextBox_SetText);
                this.Invoke(SetTextCallback, new object[] { text });
            }
            else
            {
                this.Console_textBox.Text = text;
            }
        }

        /// <summary>
        /// Starts in the working directory and lists only .cbx files. Cancelling leaves the path
        /// unchanged. update_button_Click reads the path back from the text box, not from
        /// FirmwareFilePath.
        /// </summary>
        private void open_file_button_Click(object sender, EventArgs e)
        {
            openFileDialog1.InitialDirectory = Directory.GetCurrentDirectory();
            openFileDialog1.Filter = "CBX Files (*.cbx)|*.cbx";

            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                FirmwareFilePath = openFileDialog1.FileName;
                FilenametextBox.Text = FirmwareFilePath;
            }
            Console_textBox.Focus();
        }

        /// <summary>
        /// Clears and rebuilds both the device list and the combo box. Serial ports count only when
        /// their bus description equals one of four exact strings, and HID devices only when the
        /// product is "Calberen Hub" or "Calberen Hub DSP".
        /// </summary>
        private void GetConnectedDevicesList()
        {
            this.DeviceListComboBox.Items.Clear();
            CalberenDevices = new List<CalberenDevice>();

            // Serial devices are listed before HID devices, so they take the lower combo indices.
            List<Win32DeviceMgmt.DeviceInfo> deviceInfoList = Win32DeviceMgmt.GetAllCOMPorts();

            for (int i = 0; i < deviceInfoList.Count; i++)
            {
                if (deviceInfoList[i].bus_description == "Calberen Cube" || 
                    deviceInfoList[i].bus_description == "Calberen Clip" || 
                    deviceInfoList[i].bus_description == "Calberen Cube CBPLTX003" || 
                    deviceInfoList[i].bus_description == "Calberen Clip CBPLCL002")
                {
                    CalberenDevices.Add(new CalberenDevice(deviceInfoList[i].bus_description, "Calberen", CalberenDevice.COMM_IF_TYPE.COM, "", deviceInfoList[i].name, deviceInfoList[i].VID, deviceInfoList[i].PID, serialPort1, HidDevice));
                }
            }

            HIDInfo[] hidDevices = HIDBrowse.Browse();

            foreach (HIDInfo hidDevice in hidDevices)
            {
                try
                {
                    // Any exception while building this debug line is swallowed, so a device with
                    // unreadable properties does not stop the listing.
                    Console.WriteLine("VID = " + hidDevice.Vid.ToString("X4") + " PID = " + hidDevice.Pid.ToString("X4") + " Product: " + hidDevice.Product + " Serial: " + hidDevice.SerialNumber);
                }
                catch (Exception)
                {

                }
                if (hidDevice.Product == "Calberen Hub" || hidDevice.Product == "Calberen Hub DSP")
                {
                    CalberenDevices.Add(new CalberenDevice(hidDevice.Product, hidDevice.Manufacturer, CalberenDevice.COMM_IF_TYPE.HID, hidDevice.SerialNumber, hidDevice.Path, hidDevice.Vid, hidDevice.Pid, serialPort1, HidDevice));
                }
            }

            // Entries are added in the same order as CalberenDevices, so a combo box index is also
            // an index into that list.
            foreach (CalberenDevice device in CalberenDevices)
            {
                if (device.InterfaceType == CalberenDevice.COMM_IF_TYPE.HID)
                {
                    // HID entries show the serial number and COM entries the port path.
                    // ActiveDeviceConnected and the reselection below match against exactly these
                    // labels.
                    DeviceListComboBox.Items.Add(device.ProductName + " (" + device.SerialNumber + ")");
                }
                else if (device.InterfaceType == CalberenDevice.COMM_IF_TYPE.COM)
                {
                    DeviceListComboBox.Items.Add(device.ProductName + " (" + device.Path + ")");
                }
            }
            // Reselects the previously active device if its label is still listed, otherwise the
            // first entry. If several labels match, the last one wins.
            if (DeviceListComboBox.Items.Count > 0)
            {
                int index = 0;
                for (int i = 0; i < DeviceListComboBox.Items.Count; i++)
                {
                    if (ActiveDevice != null)
                    {
                        if (ActiveDevice.ProductName + " (" + ActiveDevice.SerialNumber + ")" == (string)DeviceListComboBox.Items[i] || ActiveDevice.ProductName + " (" + ActiveDevice.Path + ")" == (string)DeviceListComboBox.Items[i])
                        {
                            index = i;
                        }
                    }
                }
                DeviceListComboBox.SelectedIndex = index;
            }
        }

        /// <summary>
        /// Scans from pack.CurrentFileIndex for an entry whose Generation and Product_Type equal
        /// the device's and whose Mcu_Type equals the device's or is 0, which matches any MCU. The
        /// index moves past every entry examined, including the one returned, so the next call
        /// resumes after it. Example: index 0, entries [mismatch, match, match]: the first moves
        /// the index to 1, the second moves it to 2 and is returned, and the next call starts at
        /// the third. Returns null once the index reaches Files.Count.
        /// </summary>
        public Firmware_File GetNextFirmwareFile(CalberenDevice device, Firmware_Pack pack)
        {
            for (int i = pack.CurrentFileIndex; i < pack.Files.Count; i++)
            {
                if (pack.Files[i].Header.Generation == (uint)device.Generation && pack.Files[i].Header.Product_Type == (uint)device.ProductType)
                {
                    if (pack.Files[i].Header.Mcu_Type == (uint)device.McuType || pack.Files[i].Header.Mcu_Type == 0)
                    {
                        pack.CurrentFileIndex++;
                        return pack.Files[i];
                    }
                }
                pack.CurrentFileIndex++;
            }
            return null;
        }

        /// <summary>
        /// A null file means the pack has no more matching entries: the run ends as passed and the
        /// link is closed. Otherwise the destination picks an updater, and each updater gets
        /// FileUpdateFinished as its callback, which continues the chain.
        /// </summary>
        public void StartFileUpdate(CalberenDevice device, Firmware_File file)
        {
            if (file != null)
            {
                // The header name is a fixed-size byte field, decoded as UTF-8 with the trailing
                // NUL padding trimmed.
                DisplayText("File " + Encoding.UTF8.GetString(file.Header.Name, 0, file.Header.Name.Length).TrimEnd('\0'), Color.Black);
                // 5 / 6 gives image index 0, so the status image drops back to grey for the new
                // file.
                setProgressImage(5, 2);
                switch ((DESTINATION)file.Header.Destination)
                {
                    case DESTINATION.MCU:
                        {
                            McuFwUpdater mcuUpdater = new McuFwUpdater(ActiveDevice, min, file, DisplayText, setProgressImage, FileUpdateFinished);
                            mcuUpdater.StartUpdate();
                            break;
                        }
                    case DESTINATION.RTX:
                        {
                            RtxFwUpdater rtxUpdater = new RtxFwUpdater(ActiveDevice, min, file, DisplayText, setProgressImage, FileUpdateFinished);
                            rtxUpdater.StartUpdate();
                            break;
                        }
                    case DESTINATION.DANTE:
                        {
                            // DANTE files with any protocol other than 2 or 3 start no updater and
                            // are passed over, so the chain goes on with the next file.
                            if (file.Header.Protocol == 2 || file.Header.Protocol == 3)
                            {
                                DanteFwUpdater danteUpdater = new DanteFwUpdater(ActiveDevice, min, file, DisplayText, setProgressImage, FileUpdateFinished);
                                danteUpdater.StartUpdate();
                            }
                            else
                            {
                                FileUpdateFinished(true, false);
                            }
                            break;
                        }
                    // All eight flash file slots are handled by the same external-flash updater.
                    case DESTINATION.FLASH_FILE_0:
                    case DESTINATION.FLASH_FILE_1:
                    case DESTINATION.FLASH_FILE_2:
                    case DESTINATION.FLASH_FILE_3:
                    case DESTINATION.FLASH_FILE_4:
                    case DESTINATION.FLASH_FILE_5:
                    case DESTINATION.FLASH_FILE_6:
                    case DESTINATION.FLASH_FILE_7:
                        {
                            ExtFlashFileUpdater flashUpdater = new ExtFlashFileUpdater(ActiveDevice, min, file, DisplayText, setProgressImage, FileUpdateFinished);
                            flashUpdater.StartUpdate();
                            break;
                        }
                    // An unknown destination likewise starts nothing and is passed over.
                    default:
                        FileUpdateFinished(true, false);
                        break;
                }
                return;
            }

            // The run is reported as passed before the link is closed, because
            // firmware_update_ongoing still guards that report.
            DisplayText("No more files in firmware pack", Color.Black);
            FirmwareUpdateFinished(true);
            if (ActiveDevice.InterfaceType == CalberenDevice.COMM_IF_TYPE.COM)
            {
                try
                {
                    com_port.DataReceived -= new SerialDataReceivedEventHandler(port_OnReceiveData);
                    com_port.Close();
                }
                catch (Exception)
                {
                    DisplayText("Exception while closing COM port", Color.Black);
                }
            }
            else if (ActiveDevice.InterfaceType == CalberenDevice.COMM_IF_TYPE.HID)
            {
                try
                {
                    HidDevice.Close();
                }
                catch (Exception)
                {
                    DisplayText("Exception while closing HID port", Color.Black);
                }
            }
        }

        /// <summary>
        /// Chains the pack: a pass with no reconnection goes straight on to the next entry. A pass
        /// that needs reconnection closes the link and starts the one-second reconnect poll. A
        /// failure closes the link and ends the run.
        /// </summary>
        private void FileUpdateFinished(bool passed, bool reconnectionRequired)
        {
            if (passed == true)
            {
                setProgressImage(100, 2);
                if (reconnectionRequired)
                {
                    if (ActiveDevice.InterfaceType == CalberenDevice.COMM_IF_TYPE.COM)
                    {
                        try
                        {
                            // The receive handler is removed before closing, so the reopen in
                            // UsbTimeoutTimer_Tick can attach it again without a duplicate.
                            com_port.DataReceived -= new SerialDataReceivedEventHandler(port_OnReceiveData);
                            com_port.Close();
                        }
                        catch (Exception)
                        {
                            DisplayText("Exception while closing COM port", Color.Black);
                        }
                    }
                    else if (ActiveDevice.InterfaceType == CalberenDevice.COMM_IF_TYPE.HID)
                    {
                        try
                        {
                            HidDevice.Close();
                        }
                        catch (Exception)
                        {
                            DisplayText("Exception while closing HID port", Color.Black);
                        }
                    }
                    // With the list empty, ActiveDeviceConnected stays false until a device-change
                    // event lists devices again. The poll therefore waits for the device to come
                    // back instead of matching its old entry.
                    DeviceListComboboxClear();
                    // Gives each reconnection its own ten-tick allowance.
                    UsbReconnectTimeout = 0;
                    UsbTimeoutTimerStart(true);

                }
                else
                {
                    StartFileUpdate(ActiveDevice, GetNextFirmwareFile(ActiveDevice, firmware_Pack));
                }
            }
            else
            {
                if (ActiveDevice.InterfaceType == CalberenDevice.COMM_IF_TYPE.COM)
                {
                    try
                    {
                        com_port.DataReceived -= new SerialDataReceivedEventHandler(port_OnReceiveData);
                        com_port.Close();
                    }
                    catch (Exception)
                    {
                        DisplayText("Exception while closing COM port", Color.Black);
                    }
                }
                else if (ActiveDevice.InterfaceType == CalberenDevice.COMM_IF_TYPE.HID)
                {
                    try
                    {
                        HidDevice.Close();
                    }
                    catch (Exception)
                    {
                        DisplayText("Exception while closing HID port", Color.Black);
                    }
                }
                FirmwareUpdateFinished(false);
            }
        }

        /// <summary>
        /// Only a successful collection starts the first pack entry; a failure ends the run without
        /// closing the link.
        /// </summary>
        private void DeviceInfoCollectionFinished(bool success, bool reconnectionRequired)
        {
            if (success == true)
            {
                DisplayText("Device info collection finished", Color.Black);
                StartFileUpdate(ActiveDevice, GetNextFirmwareFile(ActiveDevice, firmware_Pack));
            }
            else
            {
                DisplayText("Device info collection failed", Color.Red);
                FirmwareUpdateFinished(false);
            }
        }

        /// <summary>
        /// Runs on the serial port's event thread and passes whatever bytes are waiting to the MIN
        /// parser. If nothing is waiting, a zero-length read is passed with count 0.
        /// </summary>
        private void port_OnReceiveData(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort serialPort = (SerialPort)sender;
            byte[] data = new byte[serialPort.BytesToRead];
            int count = serialPort.Read(data, 0, data.Length);
            MIN.min_poll(ref MinContext, data, Convert.ToUInt32(count));
        }

        /// <summary>
        /// BeginInvoke queues each change on the UI thread without waiting, so this can be called
        /// from any thread without blocking it.
        /// </summary>
        private void DisableControls()
        {
            update_button.BeginInvoke(new Action(() => { update_button.Enabled = false; }));
            open_file_button.BeginInvoke(new Action(() => { open_file_button.Enabled = false; }));
            refresh_button.BeginInvoke(new Action(() => { refresh_button.Enabled = false; }));
            DeviceListComboBox.BeginInvoke(new Action(() => { DeviceListComboBox.Enabled = false; }));
            FilenametextBox.BeginInvoke(new Action(() => { FilenametextBox.Enabled = false; }));
        }
        private void EnableControls()
        {
            update_button.BeginInvoke(new Action(() => { update_button.Enabled = true; }));
            open_file_button.BeginInvoke(new Action(() => { open_file_button.Enabled = true; }));
            refresh_button.BeginInvoke(new Action(() => { refresh_button.Enabled = true; }));
            DeviceListComboBox.BeginInvoke(new Action(() => { DeviceListComboBox.Enabled = true; }));
            FilenametextBox.BeginInvoke(new Action(() => { FilenametextBox.Enabled = true; }));
        }

        /// <summary>
        /// Maps progress to one of seventeen images: index = progress / 6, so 50 gives 8 (blue8)
        /// and 100 gives 16. At 16, color 0 gives red, 1 green and any other value blue. An index
        /// above 16 draws nothing but is still cached.
        /// </summary>
        private void setProgressImage(int progress, int color)
        {
            // Updaters report from their own threads, so the image is changed on the UI thread.
            if (this.status_label.InvokeRequired)
            {
                // Invoke blocks the reporting thread until the image has been set.
                this.Invoke(new Action(() => setProgressImage(progress, color)));
                return;
            }
            int imageIdx = progress / 6;
            if ((imageIdx != CurrentProgressImageIdx) || (color != CurrentProgressColor))
            {
                CurrentProgressImageIdx = imageIdx;
                CurrentProgressColor = color;
                switch (imageIdx)
                {
                    case 0:
                        status_label.Image = Properties.Resources.grey16;
                        break;
                    case 1:
                        status_label.Image = Properties.Resources.blue1;
                        break;
                    case 2:
                        status_label.Image = Properties.Resources.blue2;
                        break;
                    case 3:
                        status_label.Image = Properties.Resources.blue3;
                        break;
                    case 4:
                        status_label.Image = Properties.Resources.blue4;
                        break;
                    case 5:
                        status_label.Image = Properties.Resources.blue5;
                        break;
                    case 6:
                        status_label.Image = Properties.Resources.blue6;
                        break;
                    case 7:
                        status_label.Image = Properties.Resources.blue7;
                        break;
                    case 8:
                        status_label.Image = Properties.Resources.blue8;
                        break;
                    case 9:
                        status_label.Image = Properties.Resources.blue9;
                        break;
                    case 10:
                        status_label.Image = Properties.Resources.blue10;
                        break;
                    case 11:
                        status_label.Image = Properties.Resources.blue11;
                        break;
                    case 12:
                        status_label.Image = Properties.Resources.blue12;
                        break;
                    case 13:
                        status_label.Image = Properties.Resources.blue13;
                        break;
                    case 14:
                        status_label.Image = Properties.Resources.blue14;
                        break;
                    case 15:
                        status_label.Image = Properties.Resources.blue15;
                        break;
                    case 16:
                        {
                            if (color == 0)
                            {
                                status_label.Image = Properties.Resources.red16;
                            }
                            else if (color == 1)
                            {
                                status_label.Image = Properties.Resources.green16;
                            }
                            else
                            {
                                status_label.Image = Properties.Resources.blue16;
                            }
                            break;
                        }
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Every status message is appended to the console log and also shown in the single-line
        /// label in the given color.
        /// </summary>
        private void DisplayText(string message, Color color)
        {
            Console_TextBox_AppendText(message);
            Console_Label_SetTextColor(color);
            Console_Label_SetText(message);
        }

        /// <summary>
        /// WMI raises this on its own thread, so the listing is queued on the UI thread.
        /// </summary>
        void DeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
            InvokeUI(new Action(() =>
            {
                GetConnectedDevicesList();
            }));
        }

        void SubscribeToUSBEvents()
        {
            // EventType 2 is device arrival and 3 is removal. GROUP WITHIN 1 merges the events of
            // one second into a single notification, so one plug-in gives one re-listing.
            var watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 or EventType = 3 GROUP WITHIN 1"));
            watcher.EventArrived += new EventArrivedEventHandler(DeviceInsertedEvent);
            watcher.Start();
        }

        private void InvokeUI(Action a)
        {
            this.BeginInvoke(new MethodInvoker(a));
        }

        /// <summary>
        /// Runs every 1000 ms while a reconnection is awaited. Once the device is listed again, the
        /// timer is stopped and the link reopened. Then the HID read loop is restarted if needed,
        /// and the pack resumes at the next matching entry.
        /// </summary>
        private void UsbTimeoutTimer_Tick(object sender, EventArgs e)
        {
            if (ActiveDeviceConnected())
            {
                UsbTimeoutTimerStart(false);

                if (ActiveDevice.InterfaceType == CalberenDevice.COMM_IF_TYPE.COM)
                {
                    try 
                    {
                        com_port.Open();
                        com_port.DataReceived += new SerialDataReceivedEventHandler(port_OnReceiveData);
                        com_port.DiscardOutBuffer();
                        com_port.DiscardInBuffer();
                    }
                    catch (Exception)
                    {
                        // An open failure restarts the poll and returns before the counter branch,
                        // so open failures do not count toward the ten-tick limit.
                        UsbTimeoutTimerStart(true);
                        return;
                    }
                }
                else if (ActiveDevice.InterfaceType == CalberenDevice.COMM_IF_TYPE.HID)
                {
                    if (!HidDevice.Open(ActiveHidDevice))
                    {
                        UsbTimeoutTimerStart(true);
                        return;
                    }
                }

                // The read loop ends when the update flag drops or the closed HID link fails a read,
                // and is started again here for the reopened link unless it still runs.
                if (!backgroundWorker1.IsBusy)
                {
                    backgroundWorker1.RunWorkerAsync();
                }

                // This runs on the UI thread, so the form does not respond during the sleep.
                Thread.Sleep(1500);  //just give the background thread time to run through and start listening then switch to fw file and initiate update

                StartFileUpdate(ActiveDevice, GetNextFirmwareFile(ActiveDevice, firmware_Pack));

            }
            else
            {
                // The counter is reset for each reconnection, so each one gets its own ten
                // seconds.
                UsbReconnectTimeout++;
                // Example: on the tenth tick without the device the counter reaches 10, the poll
                // stops and the run fails.
                if (UsbReconnectTimeout > 9)
                {
                    UsbTimeoutTimerStart(false);
                    FirmwareUpdateFinished(false);
                }
            }
        }

        /// <summary>
        /// A device counts as connected when either of its label forms, by serial number or by
        /// path, is present in the combo box.
        /// </summary>
        private bool ActiveDeviceConnected()
        {
            bool DeviceConnected = false;
            for (int i = 0; i < DeviceListComboBox.Items.Count; i++)
            {
                if (ActiveDevice != null)
                {
                    if ((ActiveDevice.ProductName + " (" + ActiveDevice.SerialNumber + ")" == (string)DeviceListComboBox.Items[i] || ActiveDevice.ProductName + " (" + ActiveDevice.Path + ")" == (string)DeviceListComboBox.Items[i]))
                    {
                        DeviceConnected = true;
                    }
                }
            }
            return DeviceConnected;
        }

        /// <summary>
        /// Double-clicking the form switches between 145 and 315 pixels high, hiding or showing the
        /// console box.
        /// </summary>
        private void Form1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (HideConsoleFlag)
            {
                this.Height = 315;
                HideConsoleFlag = false;
            }
            else
            {
                this.Height = 145;
                HideConsoleFlag = true;
            }
        }

        /// <summary>
        /// The watcher is started here so that its BeginInvoke calls find the form's window handle
        /// already created.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            this.ActiveControl = Console_textBox;
            SubscribeToUSBEvents();
        }

        /// <summary>
        /// Invoke waits until the list is empty, so the reconnect poll started right after cannot
        /// still see the old entry.
        /// </summary>
        public void DeviceListComboboxClear()
        {
            this.Invoke(new MethodInvoker(() =>
            {
                this.DeviceListComboBox.Items.Clear();
            }));
        }

        /// <summary>
        /// Re-listing keeps the active device selected if it is still present.
        /// </summary>
        private void refresh_button_Click(object sender, EventArgs e)
        {
            GetConnectedDevicesList();
            Console_textBox.Focus();
        }

        /// <summary>
        /// Reads 64-byte HID reports for as long as an update runs. Reports whose first byte is 1
        /// carry a length in byte 1 and the payload from byte 2. Example: [1, 5, b0..b4, ...]
        /// passes five bytes to MIN. Reports with any other first byte are ignored.
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            byte[] data = new byte[64];
            while (firmware_update_ongoing == true)
            {
                if (ActiveDevice.InterfaceType == CalberenDevice.COMM_IF_TYPE.HID)
                {
                    HidDevice.Read(data);
                    if (data[0] == 1)
                    {
                        int count = data[1];
                        byte[] buffer = new byte[count];

                        Array.Copy(data, 2, buffer, 0, data[1]);

                        MIN.min_poll(ref MinContext, buffer, Convert.ToUInt32(count));
                    }
                }
            }
        }

        /// <summary>
        /// Handler of the designer port serialPort1, with the same read-and-parse steps as
        /// port_OnReceiveData.
        /// </summary>
        private void serialPort1_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort serialPort = (SerialPort)sender;
            byte[] data = new byte[serialPort.BytesToRead];
            int count = serialPort.Read(data, 0, data.Length);
            MIN.min_poll(ref MinContext, data, Convert.ToUInt32(count));
        }

        /// <summary>
        /// Marshalled with Invoke because updater callbacks call it from other threads. A WinForms
        /// timer only ticks on the UI thread.
        /// </summary>
        public void UsbTimeoutTimerStart(bool enable)
        {
            this.Invoke(new MethodInvoker(() =>
            {
                if (enable)
                {
                    this.UsbTimeoutTimer.Start();
                }
                else
                {
                    this.UsbTimeoutTimer.Stop();
                }
                this.UsbTimeoutTimer.Enabled = enable;
            }));
        }

        /// <summary>
        /// Steps run in a fixed order: load the pack, take the device at the selected combo index,
        /// and open its link. The update flag is set only after the open succeeds, and then the
        /// info collector starts the chain. Any open failure returns early with a red status image
        /// and the controls still enabled.
        /// </summary>
        private void update_button_Click(object sender, EventArgs e)
        {
            if (logToFile)
            {
                logWriter = new StreamWriter("log.txt", false);
                logWriter.WriteLine(FilenametextBox.Text);
            }
            UsbReconnectTimeout = 0;
            Console_textBox.Clear();
            MinTxFrame.Clear();
            // The path comes from the text box, so timer1_Tick can start a run by filling in a
            // name.
            FirmwareFilePath = FilenametextBox.Text;

            if (File.Exists(FirmwareFilePath))
            {
                // The pack reports its loading messages to the console box.
                firmware_Pack = new Firmware_Pack(FirmwareFilePath, Console_TextBox_AppendText);
                if (DeviceListComboBox.Items.Count > 0)
                {
                    // Relies on the combo box and CalberenDevices sharing one order.
                    ActiveDevice = CalberenDevices[DeviceListComboBox.SelectedIndex];
                    if (ActiveDevice.InterfaceType == CalberenDevice.COMM_IF_TYPE.COM)
                    {
                        com_port.PortName = ActiveDevice.Path;
                        try
                        {
                            com_port.Open();
                            com_port.DiscardOutBuffer();
                            com_port.DiscardInBuffer();
                        }
                        catch (Exception)
                        {
                            DisplayText("Failed to connect to " + ActiveDevice.ProductName + " (" + ActiveDevice.Path + ")", Color.Red);
                            setProgressImage(100, 0);
                            return;
                        }
                        // The flag is set before the handler is attached, so frames arriving at
                        // once find the run already marked as ongoing.
                        firmware_update_ongoing = true;
                        com_port.DataReceived += new SerialDataReceivedEventHandler(port_OnReceiveData);
                    }
                    else if (ActiveDevice.InterfaceType == CalberenDevice.COMM_IF_TYPE.HID)
                    {
                        ActiveHidDevice = new HIDInfo(ActiveDevice.ProductName, ActiveDevice.SerialNumber,ActiveDevice.Manufacturer, ActiveDevice.Path, ActiveDevice.Vid, ActiveDevice.Pid);
                        
                        if (!HidDevice.Open(ActiveHidDevice))
                        {
                            DisplayText("Failed to connect to " + ActiveDevice.ProductName + " (" + ActiveDevice.SerialNumber + ")", Color.Red);
                            setProgressImage(100, 0);
                            return;
                        }
                        firmware_update_ongoing = true;
                        // The read loop starts before info collection, so replies to the first
                        // request are already being read.
                        backgroundWorker1.RunWorkerAsync();
                    }
                    DisableControls();
                    // Disables the controls for the run and hands control to
                    // DeviceInfoCollectionFinished when collection ends.
                    new CalberenDeviceInfoCollector(ActiveDevice, min, DisplayText, setProgressImage, DeviceInfoCollectionFinished).CollectInfo();
                }
                else
                {
                    DisplayText("No Calberen devices detected", Color.Red);
                }
            }
            else
            {
                DisplayText("Firmware file not found", Color.Red);
            }
        }

        /// <summary>
        /// Closes the log when logging is on. The result is reported and the flag cleared only for
        /// the first call of a run, so a second call in the same run only re-enables the controls.
        /// Passed shows the green image and failed shows the red one.
        /// </summary>
        private void FirmwareUpdateFinished(bool passed)
        {
            if (logToFile)
            {
                logWriter.Close();
            }
            if (firmware_update_ongoing == true)
            {
                firmware_update_ongoing = false;
                this.EnableControls();
                int result = passed ? 1 : 0;
                setProgressImage(100, result);
                if (passed == true)
                {
                    DisplayText("Device firmware is up to date ", Color.Black);
                    iteration++;
                }
                else
                {
                    DisplayText("Programming failed ", Color.Black);
                }
            }
            EnableControls();  //may have empty / wrong firmware files for device, this allows the programmer to change firmware
        }

        /// <summary>
        /// MIN calls this once per outgoing byte. The port argument is not used, and all bytes go
        /// to one buffer.
        /// </summary>
        public void MinTxByteHandler(byte port, byte byte_to_send)
        {
            MinTxFrame.Add(byte_to_send);
        }

        /// <summary>
        /// Copies the frame and clears the buffer before sending, so bytes queued later start a new
        /// frame. When logging, byte 3 is named as the task, byte 5 as the subtask mask and byte 6
        /// as the subtask. The payload is written in hex from byte 7 with the last five bytes left
        /// out; a 20-byte frame logs bytes 7 to 14.
        /// </summary>
        public void MinTxFinishedHandler(byte port)
        {
            byte[] frame = MinTxFrame.ToArray();
            MinTxFrame.Clear();

            if (logToFile)
            {
                string TaskName = Enum.GetName(typeof(MinFrameBuilder.taskIDs), frame[3]);
                string SubTaskIdName = "";
                if (frame[3] == (byte)MinFrameBuilder.taskIDs.TASK_FLASH) { SubTaskIdName = Enum.GetName(typeof(MinFrameBuilder.FlashSubtaskIDs), frame[6]); }
                if (frame[3] == (byte)MinFrameBuilder.taskIDs.TASK_MISC) { SubTaskIdName = Enum.GetName(typeof(MinFrameBuilder.MISCSubtaskIDs), frame[6]); }
                if (frame[3] == (byte)MinFrameBuilder.taskIDs.TASK_NOR) { SubTaskIdName = Enum.GetName(typeof(MinFrameBuilder.NORSubtaskIDs), frame[6]); }
                if (frame[3] == (byte)MinFrameBuilder.taskIDs.TASK_RTX) { SubTaskIdName = Enum.GetName(typeof(MinFrameBuilder.RTXSubtaskIDs), frame[6]); }
                if (frame[3] == (byte)MinFrameBuilder.taskIDs.TASK_UI) { SubTaskIdName = Enum.GetName(typeof(MinFrameBuilder.UISubtaskIDs), frame[6]); }
                string SubTaskIndexMask = Enum.GetName(typeof(MinFrameBuilder.SubtaskIDMasks), frame[5]);
                logWriter.WriteLine(DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss ") + "TX: " + SubTaskIdName + " " + SubTaskIndexMask + " " + BitConverter.ToString(frame, 7, frame.Length - 12));
            }

            // Any exception when starting the write ends the run through FileUpdateFinished, which
            // closes the port and reports failure.
            if (ActiveDevice.InterfaceType == CalberenDevice.COMM_IF_TYPE.COM)
            {
                try
                {
                    // The write is started without waiting; only exceptions thrown while starting
                    // it end the run, and close the port.
                    com_port.BaseStream.WriteAsync(frame, 0, frame.Length);
                }
                catch (Exception)
                {
                    FileUpdateFinished(false, false);
                }
            }
            else if (ActiveDevice.InterfaceType == CalberenDevice.COMM_IF_TYPE.HID)
            {
                // Splits the frame into 64-byte reports, each holding report ID 1, a length byte
                // and up to 62 frame bytes. Example: 150 bytes become reports of 62, 62 and 26,
                // and the unused tail of the last report stays zero.
                int remaining_bytes = frame.Length;
                int offset = 0;
                while (remaining_bytes > 0)
                {
                    byte[] data = new byte[64];
                    if (remaining_bytes >= 62)
                    { //prefix frame with report id and length

                        data[0] = 1;
                        data[1] = 62;
                        Array.Copy(frame, offset, data, 2, 62);
                        offset += 62;
                        remaining_bytes -= 62;
                    }
                    else
                    {
                        data[0] = 1;
                        data[1] = (byte)remaining_bytes;
                        Array.Copy(frame, offset, data, 2, remaining_bytes);
                        offset += remaining_bytes;
                        remaining_bytes -= remaining_bytes;
                    }
                    try
                    {
                        HidDevice.Write(data);
                    }
                    catch (Exception)
                    {
                        // A failed write marks the run as failed.
                        FirmwareUpdateFinished(false);
                    }
                }
            }
        }

        /// <summary>
        /// Marshalled with Invoke so it can be called from any thread.
        /// </summary>
        void Timer1Start(bool enable)
        {
            this.Invoke(new MethodInvoker(() =>
            {
                this.timer1.Enabled = enable;
            }));
        }

        /// <summary>
        /// Once enabled, ticks after 30 s, stops itself, puts one of eight pack names in the text
        /// box and presses Update. Next(8) returns 0 to 7, so each name can be chosen. The names
        /// are relative, so File.Exists resolves them against the working directory.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            Timer1Start(false);
            Random rnd = new Random();
            int rnd_index = rnd.Next(8);
            string[] my_file_array = new string[] { "QUAD_CLIP_MCU_2.0_RTX_0173_EXT_FLASH_0173.cbx",
                                                        "QUAD_CLIP_MCU_2.0_RTX_0173_EXT_FLASH_0174.cbx",
                                                        "QUAD_CLIP_MCU_2.0_RTX_0174_EXT_FLASH_0173.cbx",
                                                        "QUAD_CLIP_MCU_2.0_RTX_0174_EXT_FLASH_0174.cbx",
                                                        "QUAD_CLIP_MCU_2.1_RTX_0173_EXT_FLASH_0173.cbx",
                                                        "QUAD_CLIP_MCU_2.1_RTX_0173_EXT_FLASH_0174.cbx",
                                                        "QUAD_CLIP_MCU_2.1_RTX_0174_EXT_FLASH_0173.cbx",
                                                        "QUAD_CLIP_MCU_2.1_RTX_0174_EXT_FLASH_0174.cbx" };
            FileName_TextBox_SetText(my_file_array[rnd_index]);
            update_button_Click(sender, e);
        }

        /// <summary>
        /// Logs each received application frame by its task and subtask names, with the payload in
        /// hex from its third byte.
        /// </summary>
        private void LogReceivedMinApplicationFrame(object sender, MinApplicationFrameReceivedEventArgs e)
        {
            if (logToFile)
            {
                string TaskName = Enum.GetName(typeof(MinFrameBuilder.taskIDs), e.TaskId);
                string SubTaskIdName = "";
                if (e.TaskId == (byte)MinFrameBuilder.taskIDs.TASK_FLASH) { SubTaskIdName = Enum.GetName(typeof(MinFrameBuilder.FlashSubtaskIDs), e.SubTaskId);}
                if (e.TaskId == (byte)MinFrameBuilder.taskIDs.TASK_MISC) { SubTaskIdName = Enum.GetName(typeof(MinFrameBuilder.MISCSubtaskIDs), e.SubTaskId); }
                if (e.TaskId == (byte)MinFrameBuilder.taskIDs.TASK_NOR) { SubTaskIdName = Enum.GetName(typeof(MinFrameBuilder.NORSubtaskIDs), e.SubTaskId); }
                if (e.TaskId == (byte)MinFrameBuilder.taskIDs.TASK_RTX) { SubTaskIdName = Enum.GetName(typeof(MinFrameBuilder.RTXSubtaskIDs), e.SubTaskId); }
                if (e.TaskId == (byte)MinFrameBuilder.taskIDs.TASK_UI) { SubTaskIdName = Enum.GetName(typeof(MinFrameBuilder.UISubtaskIDs), e.SubTaskId); }
                string SubTaskIndexMask = Enum.GetName(typeof(MinFrameBuilder.SubtaskIDMasks), e.SubTaskIdMask);
                logWriter.WriteLine(DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss ") + "RX: " + SubTaskIdName + " " + SubTaskIndexMask + " " + BitConverter.ToString(e.Payload, 2, e.Payload.Length - 2));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and wires the controls. UsbTimeoutTimer at 1000 ms drives the reconnect poll and
        /// timer1 at 30000 ms drives automatic runs. Progress is shown by status_label's image
        /// while progressBar1 stays hidden. The client height of 100 keeps the console box hidden
        /// until the form is double-clicked.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.console_label = new Label();
            this.refresh_button = new Button();
            this.open_file_button = new Button();
            this.update_button = new Button();
            this.DeviceListComboBox = new ComboBox();
            this.FilenametextBox = new TextBox();
            this.progressBar1 = new ProgressBar();
            this.Console_textBox = new TextBox();
            this.serialPort1 = new SerialPort(this.components);
            this.openFileDialog1 = new OpenFileDialog();
            this.backgroundWorker1 = new BackgroundWorker();
            this.UsbTimeoutTimer = new System.Windows.Forms.Timer(this.components);
            this.GetMcuVersionTimeoutTimer = new System.Windows.Forms.Timer(this.components);
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.status_label = new Label();
            this.SuspendLayout();
            // 
            // console_label
            // 
            this.console_label.BorderStyle = BorderStyle.FixedSingle;
            this.console_label.FlatStyle = FlatStyle.Flat;
            this.console_label.Location = new Point(13, 68);
            this.console_label.Name = "console_label";
            this.console_label.Size = new Size(397, 23);
            this.console_label.TabIndex = 23;
            this.console_label.Text = "Select device to update and corresponding firmware file";
            this.console_label.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // refresh_button
            // 
            this.refresh_button.BackColor = SystemColors.ControlLightLight;
            this.refresh_button.FlatStyle = FlatStyle.Flat;
            this.refresh_button.Location = new Point(502, 11);
            this.refresh_button.Name = "refresh_button";
            this.refresh_button.Size = new Size(75, 23);
            this.refresh_button.TabIndex = 22;
            this.refresh_button.Text = "Refresh";
            this.refresh_button.UseVisualStyleBackColor = false;
            this.refresh_button.Click += new EventHandler(this.refresh_button_Click);
            // 
            // open_file_button
            // 
            this.open_file_button.BackColor = SystemColors.ControlLightLight;
            this.open_file_button.FlatStyle = FlatStyle.Flat;
            this.open_file_button.Location = new Point(502, 40);
            this.open_file_button.Name = "open_file_button";
            this.open_file_button.Size = new Size(75, 23);
            this.open_file_button.TabIndex = 21;
            this.open_file_button.Text = "Select File";
            this.open_file_button.UseVisualStyleBackColor = false;
            this.open_file_button.Click += new EventHandler(this.open_file_button_Click);
            // 
            // update_button
            // 
            this.update_button.BackColor = SystemColors.ControlLightLight;
            this.update_button.FlatStyle = FlatStyle.Flat;
            this.update_button.Location = new Point(502, 68);
            this.update_button.Name = "update_button";
            this.update_button.Size = new Size(75, 23);
            this.update_button.TabIndex = 20;
            this.update_button.Text = "Update";
            this.update_button.UseVisualStyleBackColor = false;
            this.update_button.Click += new EventHandler(this.update_button_Click);
            // 
            // DeviceListComboBox
            // 
            this.DeviceListComboBox.BackColor = SystemColors.GradientInactiveCaption;
            this.DeviceListComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.DeviceListComboBox.FormattingEnabled = true;
            this.DeviceListComboBox.Location = new Point(12, 12);
            this.DeviceListComboBox.Name = "DeviceListComboBox";
            this.DeviceListComboBox.Size = new Size(398, 21);
            this.DeviceListComboBox.TabIndex = 19;
            // 
            // FilenametextBox
            // 
            this.FilenametextBox.BackColor = SystemColors.Window;
            this.FilenametextBox.Location = new Point(12, 39);
            this.FilenametextBox.Multiline = true;
            this.FilenametextBox.Name = "FilenametextBox";
            this.FilenametextBox.ReadOnly = true;
            this.FilenametextBox.Size = new Size(398, 23);
            this.FilenametextBox.TabIndex = 17;
            this.FilenametextBox.WordWrap = false;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new Point(12, 68);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(398, 23);
            this.progressBar1.TabIndex = 16;
            this.progressBar1.Visible = false;
            // 
            // Console_textBox
            // 
            this.Console_textBox.BackColor = SystemColors.ControlLightLight;
            this.Console_textBox.Location = new Point(12, 106);
            this.Console_textBox.Multiline = true;
            this.Console_textBox.Name = "Console_textBox";
            this.Console_textBox.ReadOnly = true;
            this.Console_textBox.ScrollBars = ScrollBars.Both;
            this.Console_textBox.Size = new Size(565, 152);
            this.Console_textBox.TabIndex = 24;
            this.Console_textBox.WordWrap = false;
            // 
            // serialPort1
            // 
            this.serialPort1.BaudRate = 921600;
            this.serialPort1.DataReceived += new SerialDataReceivedEventHandler(this.serialPort1_DataReceived);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.DoWork += new DoWorkEventHandler(this.backgroundWorker1_DoWork);
            // 
            // UsbTimeoutTimer
            // 
            this.UsbTimeoutTimer.Interval = 1000;
            this.UsbTimeoutTimer.Tick += new EventHandler(this.UsbTimeoutTimer_Tick);
            // 
            // GetMcuVersionTimeoutTimer
            // 
            this.GetMcuVersionTimeoutTimer.Interval = 3000;
            // 
            // timer1
            // 
            this.timer1.Interval = 30000;
            this.timer1.Tick += new EventHandler(this.timer1_Tick);
            // 
            // status_label
            // 
            this.status_label.BackColor = SystemColors.ControlLightLight;
            this.status_label.Image = Properties.Resources.grey16;
            this.status_label.Location = new Point(416, 11);
            this.status_label.Name = "status_label";
            this.status_label.Size = new Size(80, 80);
            this.status_label.TabIndex = 18;
            this.status_label.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.Window;
            this.ClientSize = new Size(588, 100);
            this.Controls.Add(this.Console_textBox);
            this.Controls.Add(this.console_label);
            this.Controls.Add(this.refresh_button);
            this.Controls.Add(this.open_file_button);
            this.Controls.Add(this.update_button);
            this.Controls.Add(this.DeviceListComboBox);
            this.Controls.Add(this.status_label);
            this.Controls.Add(this.FilenametextBox);
            this.Controls.Add(this.progressBar1);
            this.Name = "Form1";
            this.Text = "Calberen Programmer V3";
            this.Load += new EventHandler(this.Form1_Load);
            this.MouseDoubleClick += new MouseEventHandler(this.Form1_MouseDoubleClick);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
