using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace VendconnectTestApp
{

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds every packet sent or received this session; written out to the log file once, when
        /// the process exits.
        /// </summary>
        private ConversationLog _conversationLog = new ConversationLog();
        public Logging Log;
        public VendconnectTestServer testServer = null;
        private string _XMLSettingsFileName = "settings.xml";

        /// <summary>
        /// Set at the end of the constructor and used as the session start line in the dumped
        /// conversation log.
        /// </summary>
        private DateTime _sessionStartTime;

        // variables to ensure consistency in color
        private Brush _txOutputColor;
        private Brush _rxOutputColor;

        /// <summary>
        /// This user account is part of the test VC app
        /// </summary>
        public User testUser { get; set; }

        /// <summary>
        /// Reads the version from the "&lt;assembly&gt;.manifest" file next to the executable, so
        /// it throws if that file is absent.
        /// </summary>
        public static Version GetPublishedVersion()
        {
            XmlDocument xdoc = new XmlDocument();
            // A null resolver stops the manifest load from fetching any external DTD or entity.
            xdoc.XmlResolver = null;

            //Get Application Path
            Assembly asm = Assembly.GetExecutingAssembly();
            // CodeBase is a file URI; LocalPath turns it into a plain file path that the manifest
            // suffix can be appended to.
            string strAppDir = new Uri(asm.GetName().CodeBase).LocalPath;

            //load manifest
            xdoc.Load(strAppDir + ".manifest");

            //read version value
            string strVersion = string.Empty;
            if (xdoc.HasChildNodes)
            {
                // Assumes the second top-level node is the manifest root and its first child
                // carries the version attribute.
                strVersion = xdoc.ChildNodes[1].ChildNodes[0].Attributes.GetNamedItem("version").Value;
            }

            // If the manifest has no child nodes, the string stays empty and the Version
            // constructor throws.
            return new Version(strVersion);
        }

        private Settings _userSettings = null;
        public Settings UserSettings
        {
            get { return _userSettings; } 
            set { _userSettings = value; }
        }
        /// <summary>
        /// Settings must be read before InitializeComponent, because the bindings read UserSettings
        /// when DataContext is set below.
        /// </summary>
        public MainWindow()
        {
            // Settings and the conversation log are saved on process exit, not when the window
            // closes.
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;

            // Instanatiate user and server
            testUser = new User("TestUser", 50000);

            ReadSettings();
            Log = new Logging("./devLog.txt");

            InitializeComponent();

            WinMain.Title = string.Format("VendConnect test server (v{0})", GetPublishedVersion());
            // The server gets the same Settings instance that the window edits, so changes made
            // through bindings reach it.
            testServer = new VendconnectTestServer(UserSettings.ListeningPort, UserSettings, testUser, Log);
            _rxOutputColor = Brushes.DarkCyan;
            _txOutputColor = Brushes.DarkMagenta;

            // register delegates for GUI update
            testServer.networking.ErrorEvent += DisplayErrorEvent;
            testServer.networking.NetworkInformationEvent += DisplayInformationalEvent;
            testServer.networking.PacketRecievedEvent += DisplayPacket;
            // One handler serves both directions; DisplayPacket tells them apart by the packet's
            // runtime type.
            testServer.networking.PacketSentEvent += DisplayPacket;

            // register delegates for conversation logging
            testServer.networking.PacketRecievedEvent += LogIncomingPacket;
            testServer.networking.PacketSentEvent += LogOutgoingPacket;

            // DataContext is set last, so the XAML bindings to UserSettings resolve only after
            // settings are loaded.
            DataContext = this;

            _sessionStartTime = DateTime.Now;
        }


        /// <summary>
        /// Stops the running test server if not null
        /// </summary>
        private void OnProcessExit(object sender, EventArgs e)
        {
            if (testServer != null)
            {
                // Listening is stopped before the log is dumped, so no more packets join the log
                // while it is written.
                testServer.networking.StopListening();
            }

            // save current settings
            WriteSettings();

            // dump conversation log, when enabled in the log settings window
            if (_userSettings.EnableLogging)
                DumpCurrentSessionToFile();

            System.Console.WriteLine("VC application closed successfully");
        }

        /// <summary>
        /// Dumps the current contents of the VC conversation log to file (defined in settings.xml)
        /// </summary>
        private void DumpCurrentSessionToFile()
        {
            // Opened in append mode, so each session adds a block framed by start and end lines
            // instead of replacing the file.
            using (StreamWriter sw = new StreamWriter(_userSettings.logFileName, append:true)) {
                sw.WriteLine("*****VendConnect Test server session started at {0:F}*****", _sessionStartTime);
                foreach(ConversationEvent ce in _conversationLog)
                {
                    sw.WriteLine(ce.ToString());
                }
                sw.WriteLine("*****VendConnect Test server session finished at {0:F}*****", DateTime.Now);
            }
        }

        /// <summary>
        /// Used only when no settings file exists; any setting not listed here keeps its type
        /// default.
        /// </summary>
        private void defaultSettings()
        {
            _userSettings.VendPrice = 100;
            _userSettings.ListeningPort = 2000;
            _userSettings.ColorizeOutput = true;
            _userSettings.PrefixConversationOutput = true;
            _userSettings.AutoScroll = true;
        }

        /// <summary>
        /// Reads the app settings from the settings.xml file. If no file exists, default settings
        /// are used. A file should definitely exist because the settings are resaved during the 
        /// IO.Closing process
        /// </summary>
        /// <returns></returns>
        public bool ReadSettings()
        {
            // A fresh instance comes first, so defaultSettings has an object to fill when the file
            // is missing.
            UserSettings = new Settings();
            if (File.Exists(_XMLSettingsFileName)) {
                // read them in
                XmlSerializer serializer = new XmlSerializer(typeof(Settings));
                using (FileStream fileStream = new FileStream(_XMLSettingsFileName, FileMode.Open))
                using (XmlReader xmlReader = XmlReader.Create(fileStream))
                {
                    // A malformed file throws here and stops the window from being built.
                    UserSettings = (Settings)serializer.Deserialize(xmlReader);
                }

                // Returns true when settings were loaded from the file and false when defaults
                // were applied.
                return true;
                
            }
            else
            {
                // load in default settings
                defaultSettings();
                return false;
            }
        }

        /// <summary>
        /// Writes the current UserSettings to the settings.xml file
        /// </summary>
        /// <returns></returns>
        public bool WriteSettings()
        {
            // Serialize this object
            XmlSerializer serializer = new XmlSerializer(typeof(Settings));
            // Overwrites the whole settings file on every save.
            using (StreamWriter writer = new StreamWriter(_XMLSettingsFileName))
            {
                serializer.Serialize(writer, UserSettings);
            }

            return true;
        }

        /// <summary>
        /// Thread-save GUI update method for output text
        /// </summary>
        /// <param name="text"></param>
        public void UpdateTextBox(string text)
        {

            // Calls from a network thread are marshalled synchronously onto the UI thread before
            // any document change.
            if (false == this.Dispatcher.CheckAccess())
            {
                DoTextUpdate updateTextBox = UpdateTextBox;
                this.Dispatcher.Invoke(updateTextBox, new object[] { text });
            }

            else
            {
                // Plain text is always written in black and never bold.
                UpdateTextBoxColor(text, Brushes.Black, false);
                
            }

        }

        /// <summary>
        /// GUI update method for output text in the given color and weight
        /// </summary>
        /// <param name="text"></param>
        private void UpdateTextBoxColor(string text, Brush color, bool bold)
        {
            // Text is appended to the last paragraph when there is one, so runs join into one
            // block until a table is added.
            Paragraph lastBlock;
            if (this.OutputTextBox.Blocks.LastBlock != null &&
                this.OutputTextBox.Blocks.LastBlock.GetType() == typeof(Paragraph) )
            {
                lastBlock = (Paragraph)this.OutputTextBox.Blocks.LastBlock;
            }
            else
            {
                lastBlock = new Paragraph();
                this.OutputTextBox.Blocks.Add(lastBlock);
            }

            // add timestamp if allowed
            if (_userSettings.PrefixWithTimestamp) 
            {
                // The timestamp stays black whatever color the text uses.
                lastBlock.Inlines.Add(new Run(GetCurrentTimestamp()) {Foreground = Brushes.Black} );
            }

            // check color setting
            if (!_userSettings.ColorizeOutput)
            {
                // With colorizing off, every caller's color is replaced by black.
                color = Brushes.Black;
            }

            if (bold)
            {
                lastBlock.Inlines.Add(new Bold(new Run(text)) { Foreground = color });
            }
            else
            {
                lastBlock.Inlines.Add(new Run(text) { Foreground = color });
            }


            if (_userSettings.AutoScroll)
            {
                MainOutputBox.ScrollToEnd();
            }
        }

        /// <summary>
        /// Returns the current time in 12h format with AM/PM denoted
        /// </summary>
        /// <returns></returns>
        private string GetCurrentTimestamp()
        {
            // Example output: "3:07:45 PM". Uses the current culture's AM/PM designators.
            String dtString = DateTime.Now.ToString("h:mm:ss tt");
            return "[" + dtString + "]";
        }

        /// <summary>
        /// Wrapper to write to the output in a table format (verbose mode) 
        /// </summary>
        /// <param name="col1">Title of command e.g. Start Session</param>
        /// <param name="col2">Raw packet data e.g. 001<SOH>CCOMM<STX>5.01<ETX>01<EOT></param>
        /// <param name="col3">Command description e.g. Vend Denied. No credit available.</param>
        /// <param name="color">Foreground color of the raw packet data of each row</param>
        private void UpdateTableOutput(string col1, string col2, string col3, Brush color)
        {
            // Rows go into the trailing table; after any paragraph is output, a new table with new
            // columns is started.
            Table lastBlock; // the table we're adding to
            GridLengthConverter gridLengthConverter = new GridLengthConverter();
            if (this.OutputTextBox.Blocks.LastBlock != null &&
                this.OutputTextBox.Blocks.LastBlock.GetType() == typeof(Table)) {
                lastBlock = (Table)this.OutputTextBox.Blocks.LastBlock;
            } 
            else
            {
                lastBlock = new Table();
                // The column set is fixed when a table is made, so switching the timestamp option
                // only changes new tables.
                if (_userSettings.PrefixWithTimestamp)
                {
                    lastBlock.Columns.Add( new TableColumn() { Name = "timestamp", Width = (GridLength)gridLengthConverter.ConvertFromString("*") } );
                }
                lastBlock.Columns.Add( new TableColumn { Name = "command", Width = (GridLength)gridLengthConverter.ConvertFromString("*") } );
                lastBlock.Columns.Add( new TableColumn { Name = "msg", Width = (GridLength)gridLengthConverter.ConvertFromString("3*") } );
                lastBlock.Columns.Add( new TableColumn { Name = "details", Width = (GridLength)gridLengthConverter.ConvertFromString("2*") });
                this.OutputTextBox.Blocks.Add(lastBlock);
            }

            // Check colours
            if (!_userSettings.ColorizeOutput)
            {
                color = Brushes.Black;
            }

            // Add row
            lastBlock.RowGroups.Add(new TableRowGroup());
            TableRow row = new TableRow();
            if (_userSettings.PrefixWithTimestamp)
            {
                row.Cells.Add(new TableCell(new Paragraph(new Run(GetCurrentTimestamp()))));
            }
            row.Cells.Add(new TableCell(new Paragraph(new Run(col1))));
            row.Cells.Add(new TableCell(new Paragraph(new Run(col2)) { Foreground = color }));
            row.Cells.Add(new TableCell(new Paragraph(new Run(col3))));
            // Group 0 always exists here because a row group was added just above.
            lastBlock.RowGroups[0].Rows.Add(row);

            // do autoscroll
            if (_userSettings.AutoScroll)
            {
                MainOutputBox.ScrollToEnd();
            }
        }

        /// <summary>
        /// Displays an incoming or an outgoing packet. Formats the display based on the 
        /// _userSettings, such as verbose mode, etc.
        /// </summary>
        /// <param name="packetRaw"></param>
        public void DisplayPacket(Packet packetRaw)
        {
           
            // Packet events come from the networking layer, so off-thread calls are re-invoked on
            // the UI thread.
            if (false == this.Dispatcher.CheckAccess())
            {
                DoPacketUpdate packetUpdate = DisplayPacket;
                this.Dispatcher.Invoke(packetUpdate, new object[] { packetRaw });
            }

            else
            {

                String prefix = null;   // determines output text direction, also used in VerboseOutput on packet telegrams
                Brush outputColor = null;
                string displayCommand = null;
                string packetInfoStr = null;    // descriptive element of the packet
                // display basic output
                if (packetRaw.GetType() == typeof(PacketFromReader))
                {
                    var packet = packetRaw as PacketFromReader;
                    prefix = "Rx: ";
                    outputColor = _rxOutputColor;
                    displayCommand = VendConnenctUtil.CommandToString(packet._command);
                    packetInfoStr = packet.PacketInfoToString();
                } else
                {
                    var packet = packetRaw as PacketToReader;
                    prefix = "Tx: ";
                    outputColor = _txOutputColor;
                    displayCommand = VendConnenctUtil.CommandToString(packet._command);
                    packetInfoStr = packet.PacketInfoToString();
                }

                // remove the command terminator from the output text and display packet
                String packetTrimmed = packetRaw.RawData.TrimEnd(Packet.Terminator.ToCharArray());

                // update the raw packet data text box of the packet's direction
                (packetRaw is PacketFromReader ? RxRawOutput : TxRawOutput).Text = packetTrimmed;

                    if (packetTrimmed.Equals(Packet.Terminator)) {
                    Console.WriteLine("Got an empty packet");
                    }
                // Verbose mode sends output to the table view; otherwise a colored line goes into
                // the paragraph view.
                if (_userSettings.VerboseOutput)
                {
                    UpdateTableOutput(displayCommand, packetTrimmed, packetInfoStr, outputColor);
                }
                else
                {
                    DisplayPacketBasic(prefix, packetTrimmed, outputColor);
                }

                
            }
        }

        public void DisplayPacketBasic(string directionPrefix, string packetTrimmed, Brush outputColor)
        {
            Console.WriteLine("PacketTrimmed: {0}", packetTrimmed);

            // update output box
            string outputText = "";
            if (_userSettings.PrefixConversationOutput)
            {
                outputText += directionPrefix + packetTrimmed;
            }
            else
            {
                outputText += packetTrimmed;
            }

            // The packet text is bold; the newline goes through UpdateTextBox so it lands in the
            // same paragraph.
            UpdateTextBoxColor(outputText, outputColor, true);
            UpdateTextBox(Environment.NewLine);
        }

        /// <summary>
        /// Informational text is black; in verbose mode it shows as an "Info" row.
        /// </summary>
        public void DisplayInformationalEvent(string text)
        {
            if (false == this.Dispatcher.CheckAccess())
            {
                DoTextUpdate updateTextBox = DisplayInformationalEvent;
                this.Dispatcher.Invoke(updateTextBox, new object[] { text });
            }

            else
            {
                if (_userSettings.VerboseOutput) 
                {
                    UpdateTableOutput("Info", text, "", Brushes.Black);
                } else
                {
                    UpdateTextBoxColor(text + Environment.NewLine, Brushes.Black, false);
                }
            }

        }
        /// <summary>
        /// Error text is dark red; in verbose mode it shows as an "Error" row.
        /// </summary>
        public void DisplayErrorEvent(string text)
        {
            if (false == this.Dispatcher.CheckAccess())
            {
                DoTextUpdate updateTextBox = DisplayErrorEvent;
                this.Dispatcher.Invoke(updateTextBox, new object[] { text });
            }

            else
            {
                if (_userSettings.VerboseOutput)
                {
                    UpdateTableOutput("Error", text, "", Brushes.DarkRed);
                } else
                {
                    UpdateTextBoxColor(text + Environment.NewLine, Brushes.DarkRed, false);
                }
            }
        }

        /// <summary>
        /// Logs the passed incoming packet into the conversation log
        /// </summary>
        /// <param name="packet"></param>
        public void LogIncomingPacket(PacketFromReader packet)
        {
            // Uses the packet's ToString, not its raw data, for the logged text.
            ConversationEvent logEvent = new ConversationEvent(packet.ToString(), LogEventType.RxPacket, DateTime.Now);
            _conversationLog.AddNewEvent(logEvent);
        }

        /// <summary>
        /// Logs the passed outgoing packet into the conversation log
        /// </summary>
        /// <param name="packet"></param>
        public void LogOutgoingPacket(PacketToReader packet)
        {
            ConversationEvent logEvent = new ConversationEvent(packet.ToString(), LogEventType.TxPacket, DateTime.Now);
            _conversationLog.AddNewEvent(logEvent);
        }

        private void StopListeningButton_Click(object sender, RoutedEventArgs e)
        {
            testServer.Stop();
        }

        private void StartPauseListeningButton_Click(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("Start listening clicked");
            // A second Start is skipped while the server is listening.
            if (testServer.ListeningActive)
            {
                Console.WriteLine("Server already running");
            }
            else
            {
                testServer.Start();
            }
        }



        private void ViewBootRecordsButton_Click(object sender, RoutedEventArgs e)
        {
            // The window gets the server's boot record collection itself.
            BootRecordsWindow bootRecordsWindow = new BootRecordsWindow(testServer.bootRecords);
            bootRecordsWindow.Show();
        }

        private void LogSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            LogSettings logsettings = new LogSettings(UserSettings);
            logsettings.Show();
        }

        private void ClearScreenButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears only the screen; the conversation log still holds every packet for the exit
            // dump.
            MainOutputBox.Document.Blocks.Clear();
        }
    }
}
