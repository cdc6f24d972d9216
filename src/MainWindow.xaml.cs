/*
 * A WPF window that lists serial ports matching a fixed VID/PID pair, opens a WF522X_ConfigDriver
 * on the chosen port and reads four blocks of device settings into its controls. Save reads the
 * same controls back, writes the module, RTD and communication blocks, and then writes the save
 * flag. The single driver instance and its IsConnected state decide whether the Save and Refresh
 * buttons are enabled and whether the port box can be changed. On connect, the baud and ADC
 * selectors must be filled before ReadDeviceInformation runs, because SetCOMData and SetModuleData
 * look up items in those selectors' lists.
 */
using System;
using com_management;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Animation;

namespace WF522x_ConfigTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Bound as PortComboBox.ItemsSource in the constructor; RefreshPorts empties and refills
        /// this same collection, so the binding is never reassigned.
        /// </summary>
        private readonly ObservableCollection<ComPortInfo> _ports = new();
        private readonly ComPortWatcher _portWatcher = new();
        private EventHandler? _portsChangedHandler;

        /// <summary>
        /// Both strings are passed unchanged to ComPortManager.ListPorts, which decides which ports
        /// appear in the box.
        /// </summary>
        private const string TargetVid = "0x2341";
        private const string TargetPid = "0x0266";

        /// <summary>
        /// Created once here and never reassigned, so every handler works on this one driver and
        /// its connection state.
        /// </summary>
        private WF522X_ConfigDriver? _wf522x = new WF522X_ConfigDriver(1);

        public MainWindow()
        {
            InitializeComponent();
            PortComboBox.ItemsSource = _ports;
            // Port listing waits until the window has loaded, and any exception is swallowed, so
            // the window still opens with an empty port list if enumeration or the watcher fails.
            this.Loaded += (s, e) =>
            {
                try { RefreshPorts(); } catch (Exception ex) { /* non-fatal */ }
                try
                {
                    _portsChangedHandler = (_, __) =>
                    {
                        // Dispatcher.Invoke runs the refresh on the window's thread, which the
                        // bound collection and PortComboBox need if PortsChanged is raised from
                        // another thread.
                        Dispatcher.Invoke(() => { try { RefreshPorts(); } catch (Exception ex) { /* non-fatal */ } });
                    };
                    _portWatcher.PortsChanged += _portsChangedHandler;
                    // The handler is attached before Start, so a change reported as soon as the
                    // watcher starts still triggers a refresh.
                    _portWatcher.Start();
                }
                catch (Exception ex) { }
            };
        }

        /// <summary>
        /// Rebuilds the port list and keeps the user's choice where possible. For example, if COM3
        /// was selected and the new list is COM4, COM3, then COM3 is reselected. If nothing was
        /// selected and ports exist, the first port is picked. If the previous port has
        /// disappeared, the selection is cleared rather than moved to another port.
        /// </summary>
        private void RefreshPorts()
        {
            // Remember currently selected port name (if any)
            var previouslySelected = (PortComboBox.SelectedItem as ComPortInfo)?.PortName;

            // The selected port name was read before this Clear, because clearing the bound
            // collection also drops the combo box selection.
            _ports.Clear();

            // Build new list from your manager
            var items = ComPortManager.ListPorts(TargetVid, TargetPid);
            foreach (var it in items)
                _ports.Add(it);

            // Prefer to restore previous selection if that port still exists
            bool restored = false;
            if (previouslySelected != null)
            {
                foreach (var it in _ports)
                {
                    // The comparison ignores case, so a stored "com3" still matches a new item
                    // named "COM3".
                    if (string.Equals(it.PortName, previouslySelected, StringComparison.OrdinalIgnoreCase))
                    {
                        PortComboBox.SelectedItem = it;
                        restored = true;
                        break;
                    }
                }
            }
            // If nothing was selected before => pick first
            else if (items.Count > 0)
            {
                // items.First() is the same object just added to _ports, so the selected item is
                // one the bound collection holds; the early return skips the clearing step below.
                PortComboBox.SelectedItem = items.First();
                return;
            }

            // If previous was gone, ensure nothing stays selected
            if (!restored)
            {
                // Reached when the previous port is no longer listed, or when nothing was selected
                // and no ports were found.
                ClearPortSelection();
            }
        }


        private void ClearPortSelection()
        {
            // Robust clear (some Selector setups need both calls)
            PortComboBox.SelectedItem = null;
            PortComboBox.SelectedIndex = -1;
        }







        /// <summary>
        /// Save and Refresh start disabled, and ConnectButton_Click enables them only after every
        /// block has been read.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            saveButton.IsEnabled = false;
            refreshButton.IsEnabled = false;
        }

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // The null-conditional call means closing never throws when no driver exists.
            _wf522x?.Disconnect();
        }

        /// <summary>
        /// DataGrid request as a result of changes
        /// of the selected cells, we put this to True to avoid to scroll down/right to
        /// are showing in the view.
        /// </summary>
        private void DataGrid_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // Marking the request handled stops the grid from scrolling when a cell is selected.
            e.Handled = true;
        }


        /// <summary>
        /// Queries WMI for Plug and Play devices whose name contains "(COM". It keeps those whose
        /// PNPDeviceID contains both VID_ and PID_ followed by the given values, compared without
        /// regard to case. The box is filled with plain port-name strings rather than ComPortInfo
        /// objects, and the first entry is selected.
        /// </summary>
        public void PopulateComPorts(string targetVid, string targetPid)
        {
            PortComboBox.Items.Clear();

            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"))
            {
                foreach (ManagementObject port in searcher.Get())
                {
                    string name = port["Name"]?.ToString() ?? "";
                    string pnpId = port["PNPDeviceID"]?.ToString() ?? "";

                    if (pnpId.Contains($"VID_{targetVid}", StringComparison.OrdinalIgnoreCase) &&
                        pnpId.Contains($"PID_{targetPid}", StringComparison.OrdinalIgnoreCase))
                    {
                        // Extracts the port name from the device name. For example, "USB Serial
                        // Device (COM7)" matches "(COM7)", and the Trim gives "COM7". Names
                        // without a number in parentheses are skipped.
                        Match match = Regex.Match(name, @"\(COM\d+\)");
                        if (match.Success)
                        {
                            string comPort = match.Value.Trim('(', ')');
                            PortComboBox.Items.Add(comPort);
                        }
                    }
                }
            }

            // Select first port if available
            if (PortComboBox.Items.Count > 0)
                PortComboBox.SelectedIndex = 0;
        }

        private void PortComboBox_DropDownOpened(object? sender, EventArgs e)
        {
        }

        /// <summary>
        /// Maps the hardware product number to a one-element list of bus types using exact,
        /// case-sensitive comparison. Any other value, including null, yields Unknown.
        /// </summary>
        public static List<BusType> GetSupportedBusTypes(string hwProdNbr)
        {
            if (hwProdNbr == "AC0291")
                return new List<BusType> { BusType.EtherCAT };
            else if (hwProdNbr == "AC0277")
                return new List<BusType> { BusType.USBMBus };
            else
                return new List<BusType> { BusType.Unknown };
        }



        /// <summary>
        /// Called after display option for number of modules.
        /// </summary>
        private void NbrModulesComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Offers module counts 1 through 16 as int values, so index 0 shows 1. SetModuleData
            // selects from these by value.
            NbrModulesComboBox.ItemsSource = Enumerable.Range(1, 16).ToList();
            NbrModulesComboBox.SelectedIndex = 0; // Set default to 1
        }



        /// <summary>
        /// Connect to the WF522x device and trigger values population in all fildes in the view.
        /// </summary>
        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // The button toggles: a connected driver is disconnected, otherwise a connect and full
            // read is attempted.
            if (_wf522x.IsConnected == true)
            {
                try
                {
                    _wf522x.Disconnect();
                }
                catch(Exception ex)
                {
                    // For now ignore Disconnet failure.
                }
                // The controls are reset even when Disconnect threw, so the window always returns
                // to its disconnected layout.
                saveButton.IsEnabled = false;
                refreshButton.IsEnabled = false;
                PortComboBox.IsEnabled = true;
                ConnectButton.Content = "Connect";
            }
            else
            {
                // Only a ComPortInfo item counts as a selection.
                if (PortComboBox.SelectedItem is not ComPortInfo selected)
                {
                    MessageBox.Show("No COM port selected.", "MainWindow");
                    return;
                }

                try
                {
                    // These fixed serial settings (115200 baud, no parity, 8 data bits, 1 stop
                    // bit) open the link to the device. They are separate from the BaudSelector
                    // value, which is a device setting that Save writes.
                    _wf522x.Connect(selected.PortName, 115200, Parity.None, 8, StopBits.One);
                }
                catch (Exception ioe)
                {
                    // Already connected, or the port could not be opened (in use by another
                    // program, or unplugged): the window stays disconnected.
                    return;
                }
                // The two selectors are filled first because SetCOMData and SetModuleData cast
                // their ItemsSource to lists. Filling them here also resets both to their defaults
                // on every connect.
                PopulateBaudSelector();
                PopulateADCModeSelector();
                ReadDeviceInformation();

                // A block that could not be read has disconnected the driver, and the window
                // stays disconnected.
                if (!_wf522x.IsConnected)
                    return;

                // Editing controls are enabled only after all four blocks were read without the
                // driver disconnecting.
                saveButton.IsEnabled = true;
                refreshButton.IsEnabled = true;
                PortComboBox.IsEnabled = false;
                ConnectButton.Content = "Disconnect";
            }
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Refresh is refused unless a connection is open.
            if (_wf522x.IsConnected == false)
            {
                MessageBox.Show("Device Not Connected!");
                return;
            }

            // Re-reading replaces any unsaved edits in the controls with the device's current
            // values.
            ReadDeviceInformation();

            // A block that could not be read has disconnected the driver, so the window drops
            // back to its disconnected state.
            if (!_wf522x.IsConnected)
            {
                saveButton.IsEnabled = false;
                refreshButton.IsEnabled = false;
                PortComboBox.IsEnabled = true;
                ConnectButton.Content = "Connect";
            }
        }

        /// <summary>
        /// Runs in three phases. All values are collected from the controls first, so a failure
        /// there sends nothing. The module, RTD and communication blocks are then written in that
        /// order; if one write fails, the earlier ones have already been sent. Last comes the save
        /// flag.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            COMSettings comSettings;
            RTDData rtdData;
            ModuleSettings modSettings;

            try
            {
                comSettings = CollectComSettings();
                rtdData = CollectRTDData();
                modSettings = CollectModuleSettings();
            }
            catch(Exception ex)
            {
                MessageBox.Show("Could not collect data.");
                return;
            }
            try
            {
                _wf522x.WriteModuleData(modSettings);
                _wf522x.WriteRTDData(rtdData);
                _wf522x.WriteComData(comSettings);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not write data!");
                return;
            }

            try
            {
                _wf522x.WriteSaveFlag();
                MessageBox.Show("Configuration saved successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not save configuration!");
                try
                {
                    // ConnectButton_Click decides by IsConnected: if the driver still reports
                    // connected, it disconnects and resets the controls; otherwise it tries a
                    // fresh connect and read.
                    ConnectButton_Click(ConnectButton, new RoutedEventArgs());
                }
                catch (Exception e2)
                {
                    return;
                }
                return;
            }

            // WriteSaveFlag has already disconnected the driver; only the controls are reset here.
            saveButton.IsEnabled = false;
            refreshButton.IsEnabled = false;
            PortComboBox.IsEnabled = true;
            ConnectButton.Content = "Connect";
        }




        /// <summary>
        /// Shows the reading with two decimals, so 12.345 appears as "12.35 V". Any exception,
        /// including one from an unconnected driver, shows "--- V" instead.
        /// </summary>
        private void measVoltage_Click(object sender, RoutedEventArgs e)
        {
            double measVoltage = 0;
            try
            {
                measVoltage = _wf522x.ReadVoltMeas();
                measVolt.Content = $"{measVoltage:F2} V";
            }
            catch (Exception ex)
            {
                measVolt.Content = "--- V";
            }

        }

        private void BusSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // If the selection is null, the pattern fails and the visibility stays as it was.
            if(BusSelector.SelectedItem is BusType selectedBus)
            {
                // EtherCAT hides all six setting grids. USBMBus hides the five network grids but
                // keeps the baud grid. Any other bus, including Unknown, shows all of them.
                // Visibility.Hidden keeps each grid's layout space.
                bool isEtherCAT = selectedBus == BusType.EtherCAT;
                bool isModbus = selectedBus == BusType.USBMBus;
                SSIDGrid.Visibility = (isEtherCAT || isModbus) ? Visibility.Hidden : Visibility.Visible;
                PWDGrid.Visibility = (isEtherCAT || isModbus) ? Visibility.Hidden : Visibility.Visible;
                IPGrid.Visibility = (isEtherCAT || isModbus) ? Visibility.Hidden : Visibility.Visible;
                PortGrid.Visibility = (isEtherCAT || isModbus) ? Visibility.Hidden : Visibility.Visible;
                DHCPGrid.Visibility = (isEtherCAT || isModbus) ? Visibility.Hidden : Visibility.Visible;
                BaudGrid.Visibility = isEtherCAT ? Visibility.Hidden : Visibility.Visible;
            }
        }

        
        private void PopulateBaudSelector()
        {
            // SetCOMData selects from these entries by Value. A device baud not among these five
            // leaves no selection, and CollectComSettings then sends 0.
            var baudList = new List<BaudRateItem>
            {
                new BaudRateItem { DisplayName = "9600",   Value = 9600 },
                new BaudRateItem { DisplayName = "19200",  Value = 19200 },
                new BaudRateItem { DisplayName = "38400",  Value = 38400 },
                new BaudRateItem { DisplayName = "57600",  Value = 57600 },
                new BaudRateItem { DisplayName = "115200", Value = 115200 }
            };

            BaudSelector.ItemsSource = baudList;
            BaudSelector.DisplayMemberPath = "DisplayName";
            BaudSelector.SelectedIndex = 0; // 9600 baud as default visual setting.
        }


        private void PopulateADCModeSelector()
        {
            // The values are listed 3, 2, 1, not in numeric order. A device ADC mode outside these
            // three leaves no selection, and CollectModuleSettings then sends 0.
            var adcModeList = new List<ADCModeItem>
            {
                new ADCModeItem { DisplayName = "Filtered",     Value = 3 },
                new ADCModeItem { DisplayName = "Normal",       Value = 2 },
                new ADCModeItem { DisplayName = "Fast",         Value = 1 }
            };

            ADCModeSelector.ItemsSource = adcModeList;
            ADCModeSelector.DisplayMemberPath = "DisplayName";
            ADCModeSelector.SelectedIndex = 0; // Filtered as default visual setting.
        }


        /// <summary>
        /// Reads the production, communication, RTD and module blocks in that order. Any block that
        /// throws disconnects the driver and stops the remaining reads. Callers detect this through
        /// IsConnected. For the first three blocks, each read's first argument equals the previous
        /// read's first argument plus its second (5000 + 35 = 5035, 5035 + 42 = 5077).
        /// </summary>
        private void ReadDeviceInformation()
        {
            // ***************************************** Product data *****************************************
            ProductionData prodData= new ProductionData();
            try
            {
                prodData = _wf522x.ReadProdData(5000, 35);
                SetProdDataInfo(prodData);

                // Get bus select box to generic. This depends on firmware.
                BusSelector.ItemsSource = GetSupportedBusTypes(prodData.HWProdNbr);
            }
            catch (Exception ex)
            {
                _wf522x.Disconnect();
                return;
            }


            // ***************************************** Communication data *****************************************
            try
            {
                // A later block that fails disconnects as well, so Save never writes back values
                // that were not read from the device.
                COMSettings comData = _wf522x.ReadComData(5035, 42);
                // The product number read in the first block decides which bus types are offered.
                SetCOMData(comData, prodData.HWProdNbr);
            }
            catch (Exception ex)
            {
                _wf522x.Disconnect();
                return;
            }


            // ***************************************** RTD data *****************************************
            try
            {
                RTDData rtdData = _wf522x.ReadRTDData(5077, 27);
                SetRTDData(rtdData);
            }
            catch (Exception ex)
            {
                _wf522x.Disconnect();
                return;
            }


            // ***************************************** Module settings data *****************************************
            try
            {
                ModuleSettings modSettings = _wf522x.ReadModuleData(5105, 2);
                SetModuleData(modSettings);
            }
            catch (Exception ex)
            {
                // No return is needed here because this is the last block; the disconnect alone
                // signals the failure.
                _wf522x.Disconnect();
            }
        }

        private void SetProdDataInfo(ProductionData prodData)
        {
            ProdID.Content          = prodData.ProdID;
            HWProdNbr.Content       = prodData.HWProdNbr;
            HWVersion.Content       = prodData.HWVersion;
            FwProdNbr.Content       = prodData.FwProdNbr;
            FwVersion.Content       = prodData.FWVersion;
            SerialNbr.Content       = prodData.SerialNbr;
            ProDate.Content         = prodData.ProdDate;
            EthMAC.Content          = prodData.EthMAC;
        }



        private void SetCOMData(COMSettings comSettings, string HWProdNbr)
        {
            List<BusType> busType = GetSupportedBusTypes(HWProdNbr);
            BusSelector.ItemsSource = busType;

            // The stored number is cast directly to BusType, and the stored bus is selected only
            // when it is in the supported list.
            BusType bus = (BusType)comSettings.Bus;


            if (busType.Contains(bus))
            {
                BusSelector.SelectedItem = bus;
            }
            else
            {
                // Bus type not supported, set to Unknown or any default
                BusSelector.SelectedItem = BusType.Unknown;
            }
            // FirstOrDefault returns null when no entry has the device's baud value, which leaves
            // the box without a selection.
            BaudSelector.SelectedItem  = ((List<BaudRateItem>)BaudSelector.ItemsSource).FirstOrDefault(i => i.Value == comSettings.Baud);
            // Any nonzero DHCP value checks the box, and CollectComSettings writes it back as 1.
            DHCPEnable.IsChecked    = (comSettings.DHCP != 0) ? true : false;
            TCPPort.Text            = comSettings.Port.ToString();
            TCPIP.Text              = comSettings.IP;
            WiFiSSID.Text           = comSettings.SSID;
            WiFiPWD.Password        = comSettings.WifiPwd;
        }

        private void SetRTDData(RTDData rtdData) 
        {
            // The grid gets a single row built from index 0 of each device array. CollectRTDData
            // copies that row into all three slots, so a device Beta of {3950, 3435, 3380} is
            // saved as {3950, 3950, 3950}.
            var rtdItems = new List<RTDEntry>
            {
                new RTDEntry
                {
                    Name = "RTD",
                    Beta = rtdData.Beta[0],
                    R25 = rtdData.R25[0],
                    SelectedMode = rtdData.rtdMode[0],
                    AvailableModes = new List<string> { "NTC", "RAW" } // available option for now
                }
            };

            RTDGrid.ItemsSource = rtdItems;
        }

        private void SetModuleData(ModuleSettings modSettings)
        {
            // Converting to Int32 makes the boxed value compare equal to the int items from
            // Enumerable.Range; a boxed value of another integer type would not match any item.
            NbrModulesComboBox.SelectedItem = Convert.ToInt32(modSettings.UsedModules);
            ADCModeSelector.SelectedItem = ((List<ADCModeItem>)ADCModeSelector.ItemsSource).FirstOrDefault(i => i.Value == modSettings.ADCMode);
        }


        /// <summary>
        /// A missing baud selection gives 0. A null bus selection becomes 0, and otherwise the
        /// BusType value is converted to its number. A port text that does not parse as an unsigned
        /// integer, such as "-1" or "abc", gives 0. DHCP is sent as 1 or 0.
        /// </summary>
        private COMSettings CollectComSettings()
        {
            uint Baud = 0;
            if (BaudSelector.SelectedItem is BaudRateItem selectedItem)
                Baud = (uint)selectedItem.Value;
            COMSettings comSettings = new COMSettings
            {
                Bus     = Convert.ToUInt32(BusSelector.SelectedValue ?? 0),
                DHCP    = (uint)((DHCPEnable.IsChecked ?? false) ? 1 : 0),
                Port    = uint.TryParse(TCPPort.Text, out uint port) ? port : 0,
                Baud    = Baud,
                IP      = TCPIP.Text,
                SSID    = WiFiSSID.Text,
                WifiPwd = WiFiPWD.Password,
            };

            return comSettings;
        }

        private RTDData CollectRTDData()
        {
            var rtdItems = RTDGrid.ItemsSource as IEnumerable<RTDEntry>;

            // Throwing here makes SaveButton_Click show "Could not collect data." and write
            // nothing.
            if (rtdItems == null) throw new InvalidOperationException("RTDGrid does not have a valid data source");

            // An empty row list gives 0 for Beta, R25 and mode.
            var betaValue = rtdItems.Select(e => e.Beta).FirstOrDefault();
            var r25Value = rtdItems.Select(e => e.R25).FirstOrDefault();
            var modeValue = rtdItems.Select(e => (ushort)e.SelectedMode).FirstOrDefault();

            // The device block takes three entries per field, and all three are filled with the
            // one grid row's values.
            double[] beta = Enumerable.Repeat(betaValue, 3).ToArray();
            double[] r25 = Enumerable.Repeat(r25Value, 3).ToArray();
            ushort[] rtdModes = Enumerable.Repeat(modeValue, 3).ToArray();

            RTDData rtd = new RTDData(beta, r25, rtdModes);

            return rtd;
        }

        /// <summary>
        /// With no module count selected, 1 is used; with no ADC mode selected, 0 is used.
        /// </summary>
        private ModuleSettings CollectModuleSettings()
        {
            ADCModeItem? adcMode = ADCModeSelector.SelectedItem as ADCModeItem;
            ModuleSettings modSettings = new ModuleSettings
            {
                UsedModules = Convert.ToUInt16(NbrModulesComboBox.SelectedItem ?? 1),
                ADCMode = adcMode != null ? (ushort)adcMode.Value : (ushort)0,
            };

            return modSettings;
        }


    }
    
    /// <summary>
    /// Row type for RTDGrid. CollectRTDData reads Beta, R25 and SelectedMode back from these same
    /// objects in the grid's ItemsSource.
    /// </summary>
    public class RTDEntry
    {
        public string Name { get; set; }
        public double Beta { get; set; }
        public double R25 { get; set; }
        public int SelectedMode { get; set; }
        public List<string> AvailableModes { get; set; }
    }

    /// <summary>
    /// The baud selector shows DisplayName, while Value is what gets compared with and written to
    /// the device's Baud field.
    /// </summary>
    public class BaudRateItem
    {
        public string DisplayName { get; set; }
        public int Value { get; set; }

        public override string ToString() => DisplayName; // Show display name only in combobox text
    }

    /// <summary>
    /// The ADC mode selector shows DisplayName, while Value is what gets compared with and written
    /// to ModuleSettings.ADCMode.
    /// </summary>
    public class ADCModeItem
    {
        public string DisplayName { get; set; }
        public int Value { get; set; }

        public override string ToString() => DisplayName; // Show display name only in combobox text
    }

}
