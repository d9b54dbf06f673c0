/*
 * Two WPF windows drive a serial instrument through System.IO.Ports.SerialPort. Terminal works in
 * two roles chosen by constructor: a port picker that opens the chosen port, and a console that a
 * 150 ms timer fills from the port. In that console, keystrokes, typed text and pastes go to the
 * port instead of into the text box, and incoming text can also be copied to a log file. The
 * picker hides while the console it opened is up, then closes the port and itself when that
 * console closes. WakeFromSleep is a dialog that runs a retry loop on a background task and
 * reports the result through DialogResult, using a shared cancel flag to stop the loop early.
 */
using System;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using System.Linq;
using System.Timers;
using System.ComponentModel;


namespace AlvaLix
{
    /// <summary>
    /// The baud-only constructor builds the port picker; the SerialPort constructor builds the
    /// console around a port that must already be open.
    /// </summary>
    public class Terminal : Window
    {
        private TextBox TermText;
        private SerialPort port;
        private Grid layout;
        /// <summary>
        /// Log writer, assigned only when logging starts; the timer thread writes to it only while
        /// logging is true.
        /// </summary>
        private System.IO.StreamWriter fid;
        private bool logging;
        private MenuItem logMenuItem;
        private MenuItem wordWrapMenuItem;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why incoming text
        /// reaches the TextBox through the dispatcher.
        /// </summary>
        private System.Timers.Timer WriteOutSerialBuffer;
        private ScrollViewer TerminalScrollViewer;
        /// <summary>
        /// Trim thresholds: once the box holds at least 100000 characters, only the last 75000 are
        /// kept before new text is appended.
        /// </summary>
        private int MaxNumCharacters = 100000;
        private int MinNumCharacters = 75000;
        private ComboBox Coms;
        private Label info;
        private Label status;
        private Grid layout_coms;
        private Button Open;
        /// <summary>
        /// Port opened by the picker; the picker closes and disposes it when the console it opened
        /// closes.
        /// </summary>
        private SerialPort manualPort;
        /// <summary>
        /// Used only by the picker when it opens a port; the console takes the port as given.
        /// </summary>
        private int BaudRate = 9600;
        private string AdditionalTitle = "";

        public Terminal(int baud = 9600)
        {
            BaudRate = baud;
            this.Height = 175;
            this.MinHeight = 175;
            this.Width = 460;
            this.MinWidth = 460;
            this.Title = "Open Terminal";
            this.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFF3F3F3");
            // Index of the fourth grid row, where the buttons go.
            int rowSize = 3;
            layout_coms = new Grid();
            layout_coms.RowDefinitions.Add(new RowDefinition());
            layout_coms.RowDefinitions.Add(new RowDefinition());
            layout_coms.RowDefinitions.Add(new RowDefinition());
            layout_coms.RowDefinitions.Add(new RowDefinition());
            info = new Label();
            info.Content = "Open a Terminal Window";
            info.FontSize = 18;
            info.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            info.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            layout_coms.Children.Add(info);
            Grid.SetRow(info, 0);
            Grid info_select = new Grid();
            info_select.ColumnDefinitions.Add(new ColumnDefinition());
            info_select.ColumnDefinitions.Add(new ColumnDefinition());
            // The info field is reused, so from here on it refers to the prompt label rather than
            // the heading.
            info = new Label();
            info.Content = "Select from a list of available ports:";
            info.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            info.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            info_select.Children.Add(info);
            Grid.SetColumn(info, 0);
            Coms = new ComboBox();
            Coms.Height = 20;
            Coms.Width = 150;
            Coms.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            Coms.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            // Ports are listed once, at construction; a port added later needs a new window.
            string[] ports = SerialPort.GetPortNames();
            for (int i = 0; i < ports.Count(); i++)
            {
                Coms.Items.Add(ports[i]);
            }
            // Preselecting the first port lets Open work without a choice; an empty list leaves
            // SelectedItem null, which Open_Clicked reports.
            if (Coms.Items.Count > 0)
                Coms.SelectedIndex = 0;
            info_select.Children.Add(Coms);
            Grid.SetColumn(Coms, 1);
            layout_coms.Children.Add(info_select);
            Grid.SetRow(info_select, 1);
            
            Grid status_layout = new Grid();
            status_layout.ColumnDefinitions.Add(new ColumnDefinition());
            status = new Label();
            status.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            status.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            status_layout.Children.Add(status);
            layout_coms.Children.Add(status_layout);
            Grid.SetRow(status_layout, 2);

            Grid buttons_layout = new Grid();
            buttons_layout.ColumnDefinitions.Add(new ColumnDefinition());
            buttons_layout.ColumnDefinitions.Add(new ColumnDefinition());
            Open = new Button();
            Open.Click += new RoutedEventHandler(Open_Clicked);
            Open.Height = 22;
            Open.Width = 75;
            Button Cancel = new Button();
            Cancel.Click += new RoutedEventHandler(Cancel_Clicked);
            Cancel.Height = 22;
            Cancel.Width = 75;
            Open.Content = "Open";
            Cancel.Content = "Cancel";
            buttons_layout.Children.Add(Open);
            Grid.SetColumn(Open, 0);
            buttons_layout.Children.Add(Cancel);
            Grid.SetColumn(Cancel, 1);
            layout_coms.Children.Add(buttons_layout);
            Grid.SetRow(buttons_layout, rowSize);            

            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            Content = layout_coms;
            Open.Focus();            
        }

        /// <summary>
        /// Any additionalTitle is wrapped in parentheses and added to the window title, and is kept
        /// there when logging changes the title.
        /// </summary>
        public Terminal(SerialPort INport, String openingCmd = "", string additionalTitle ="")
        {
            AdditionalTitle = additionalTitle;
            if (!string.IsNullOrEmpty(AdditionalTitle))
                AdditionalTitle="(" + AdditionalTitle + ")";
           
            port = INport;

            this.Height = 500;
            this.Width = 800;
            Title = "LISST Terminal - " + port.PortName + " " + AdditionalTitle;

            layout = new Grid();
            layout.RowDefinitions.Add(new RowDefinition());
            layout.RowDefinitions.Add(new RowDefinition());

            //Scroll
            TermText = new TextBox();
            TermText.FontFamily = new FontFamily("Courier New");
            TermText.FontSize = 16;
            // The TextBox's own scroll bars are off so that the outer ScrollViewer does all the
            // scrolling, which lets AppendTerminalText compare its offset with ScrollableHeight.
            TermText.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled;
            TermText.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled;
            TermText.TextWrapping = TextWrapping.NoWrap;
            // With undo off, the TextBox keeps no undo history for the stream of appended text.
            TermText.IsUndoEnabled = false;
            TermText.BorderThickness = new Thickness(0);
            // Swallowing bring-into-view stops caret moves from scrolling the viewer, so scrolling
            // is left to AppendTerminalText and the key handler.
            TermText.RequestBringIntoView += new RequestBringIntoViewEventHandler(OnRequestBringIntoView);
            // These handlers send input to the port rather than into the box, so most of what
            // appears is what arrives back from the port.
            TermText.PreviewKeyDown += new KeyEventHandler(TermText_PreviewKeyDown);
            TermText.PreviewTextInput += new TextCompositionEventHandler(TermText_PreviewTextInput);
            DataObject.AddPastingHandler(TermText, OnPaste);

            TerminalScrollViewer = new ScrollViewer();
            TerminalScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            TerminalScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            TerminalScrollViewer.Content = TermText;
            layout.Children.Add(TerminalScrollViewer);
            Grid.SetRow(TerminalScrollViewer, 1);
            // The menu row sizes to its content and the terminal row takes the remaining height.
            layout.RowDefinitions[0].Height = GridLength.Auto;


            Menu Toolbar = new Menu();
            layout.Children.Add(Toolbar);
            Grid.SetRow(Toolbar, 0);
            Toolbar.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            Toolbar.VerticalAlignment = System.Windows.VerticalAlignment.Top;

            MenuItem File = new MenuItem();
            File.Header = "File";
            Toolbar.Items.Add(File);

            MenuItem Save = new MenuItem();
            File.Items.Add(Save);
            Save.Header = "Save Buffer...";
            // InputGestureText only shows the shortcut; the actual Ctrl+S, Ctrl+L, Ctrl+Up and
            // Ctrl+Down handling is in TermText_PreviewKeyDown and works only while the text box
            // has focus.
            Save.InputGestureText = "Ctrl+S";
            Save.Click += new RoutedEventHandler(Save_Click);

            logMenuItem = new MenuItem();
            File.Items.Add(logMenuItem);
            logMenuItem.Header = "Log Buffer...";
            logMenuItem.InputGestureText = "Ctrl+L";
            logMenuItem.Click += new RoutedEventHandler(Log_Click);

            MenuItem closeMenuItem = new MenuItem();
            File.Items.Add(closeMenuItem);
            closeMenuItem.Header = "Close";
            closeMenuItem.Click += new RoutedEventHandler(Close_Click);

            MenuItem Format = new MenuItem();
            Format.Header = "Format";
            Toolbar.Items.Add(Format);

            MenuItem Clear = new MenuItem();
            Format.Items.Add(Clear);
            Clear.Header = "Clear Buffer";
            Clear.Click += new RoutedEventHandler(Clear_Click);

            MenuItem Increase = new MenuItem();
            Format.Items.Add(Increase);
            Increase.Header = "Increase Font Size";
            Increase.InputGestureText = "Ctrl+Up";
            Increase.Click += new RoutedEventHandler(Increase_Click);

            MenuItem Decrease = new MenuItem();
            Format.Items.Add(Decrease);
            Decrease.Header = "Decrease Font Size";
            Decrease.InputGestureText = "Ctrl+Down";
            Decrease.Click += new RoutedEventHandler(Decrease_Click);

            wordWrapMenuItem = new MenuItem();
            Format.Items.Add(wordWrapMenuItem);
            wordWrapMenuItem.Header = "Word Wrap";
            wordWrapMenuItem.IsCheckable = true;
            wordWrapMenuItem.IsChecked = false;
            // With wrapping on, horizontal scrolling is disabled so lines break at the viewport
            // width; unchecking restores both.
            wordWrapMenuItem.Checked += delegate (object sender, RoutedEventArgs e)
            {
                TermText.TextWrapping = TextWrapping.Wrap;
                TerminalScrollViewer.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled;

            };
            wordWrapMenuItem.Unchecked += delegate (object sender, RoutedEventArgs e)
            {
                TermText.TextWrapping = TextWrapping.NoWrap;
                TerminalScrollViewer.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;

            };

            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            Content = layout;
            TermText.Focus();

            // The Closing handler stops polling and closes any open log.
            this.Closing += new CancelEventHandler(windowClosing);

            // Any serial error while sending the opening command closes the window.
            try
            {
                port.DiscardInBuffer();
                // The opening command goes out one character at a time with 200 ms between them,
                // then a carriage return; for "abc" the constructor blocks about 600 ms. Input is
                // discarded before and after, so replies to it are not shown.
                for (int i = 0; i < openingCmd.Length; i++)
                {
                    port.Write(openingCmd[i].ToString());
                    Thread.Sleep(200);
                }
                port.Write("\r");
                port.DiscardInBuffer();
            }
            catch
            {
                this.Close();
            }
                        
            // Polling starts only after the opening traffic has been discarded.
            WriteOutSerialBuffer = new System.Timers.Timer();
            WriteOutSerialBuffer.Elapsed += new ElapsedEventHandler(OnWriteOutSerialBuffer);
            WriteOutSerialBuffer.Interval = 150;
            WriteOutSerialBuffer.Enabled = true;
            WriteOutSerialBuffer.Start();
        }

        /// <summary>
        /// Bytes that arrive while paused stay in the port's input buffer.
        /// </summary>
        public void PauseListeningToSerialPort()
        {
            WriteOutSerialBuffer.Stop();
        }

        /// <summary>
        /// Those buffered bytes are discarded before polling restarts, so nothing received during a
        /// pause is shown or logged.
        /// </summary>
        public void ResumeListeningToSerialPort()
        {
            port.DiscardInBuffer();
            WriteOutSerialBuffer.Start();            
        }
        
        /// <summary>
        /// Detaches the layout so it can be hosted elsewhere; the window is left empty, while the
        /// timer keeps feeding the same TextBox.
        /// </summary>
        public UserControl GetTerminalAsUserControl()
        {
            Content = null;
            return new UserControl() { Content = layout };
        }

        /// <summary>
        /// Marking the request handled blocks the automatic scroll to the caret.
        /// </summary>
        private void OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            e.Handled = true;
        }

        private void Cancel_Clicked(object sender, System.EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Opens the selected port at BaudRate with 8 data bits, no parity, one stop bit and 100 ms
        /// timeouts, then shows a console on it and hides the picker. Any failure closes the port
        /// and shows a warning.
        /// </summary>
        private void Open_Clicked(object sender, System.EventArgs e)
        {
            if (Coms.SelectedItem != null)
            {
                String ComName = Coms.SelectedItem.ToString();



                try
                {
                    manualPort = new SerialPort(ComName, BaudRate, Parity.None, 8, StopBits.One);
                    manualPort.ReadTimeout = 100;
                    manualPort.WriteTimeout = 100;
                    manualPort.Open();
                    // Gives the newly opened port 500 ms before the console starts using it.
                    Thread.Sleep(500);

                    // No opening command is passed, so the console only clears input and sends a
                    // carriage return.
                    Terminal term = new Terminal(manualPort);
                    term.Closing += new CancelEventHandler(ManualTerminalWindowClosing);
                    // The picker is hidden, not closed, so that it can close manualPort when the
                    // console closes.
                    this.Hide();
                    term.Show();
                }
                catch
                {
                    manualPort.Close();
                    manualPort.Dispose();
                    System.Windows.MessageBox.Show(ComName + " could not be opened. It may be in use by another program.", "Could Not Open COM Port", System.Windows.MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                
            }
            else
                System.Windows.MessageBox.Show("You must select a port from the list of availible ports.", "Port Not Selected", System.Windows.MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Runs when the console opened by Open_Clicked closes: the port is released first, then
        /// the hidden picker closes too.
        /// </summary>
        private void ManualTerminalWindowClosing(object sender, System.EventArgs e)
        {
            manualPort.Close();
            manualPort.Dispose();
            this.Close();
        }

        /// <summary>
        /// Pasted Unicode text is written to the port in one piece and the paste is cancelled, so
        /// nothing is inserted locally.
        /// </summary>
        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            // Data without Unicode text is left to the TextBox's default paste handling.
            if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true))
                return; 

            var CopiedString = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string;
            port.Write(CopiedString);
            e.CancelCommand();
        }
       
        /// <summary>
        /// Called from the timer thread. Dispatcher.Invoke is synchronous, so the timer thread
        /// waits until the append has run on the UI thread at Background priority.
        /// </summary>
        private void AppendTerminalText(string newText)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(
            DispatcherPriority.Background,
            new Action(() =>
            {
                // Trimming runs before the append. For example, at 100200 characters with 50 new
                // ones, the last 75000 are kept and the box ends at 75050.
                if (TermText.Text.Length >= MaxNumCharacters)
                {
                    int newTextSize = newText.Length;
                    if (newTextSize >= MaxNumCharacters)
                        TermText.Text = newText.Substring(newTextSize - MaxNumCharacters);
                    else
                        TermText.Text = TermText.Text.Substring(TermText.Text.Length - MinNumCharacters);
                }

                // The view follows new output only if it was already at the bottom, so a user who
                // has scrolled up keeps their place.
                bool atBottom = false;
                if (TerminalScrollViewer.VerticalOffset == TerminalScrollViewer.ScrollableHeight)
                    atBottom = true;

                TermText.AppendText(newText);
                // The caret is moved to the end so the box stays positioned at the latest text.
                TermText.CaretIndex = TermText.Text.Length;                
                if(atBottom)
                    TerminalScrollViewer.ScrollToBottom();

            }));
        }
        
        /// <summary>
        /// Every 150 ms, reads whatever characters are buffered and sends them to the log and to
        /// the display.
        /// </summary>
        private void OnWriteOutSerialBuffer(Object source, ElapsedEventArgs e)
        {
            if (port.BytesToRead > 0)
            {
                // ReadExisting returns everything buffered, decoded with the port's encoding;
                // chunk boundaries depend on timing.
                String str = port.ReadExisting();
                if (logging)
                    fid.Write(str);
                // A chunk containing a backspace or DEL character is still logged but is dropped
                // from the display as a whole; for example "ab\bc" goes to the log and is never
                // shown.
                if (!str.Contains('\b') && !str.Contains((char)127))
                   AppendTerminalText(str);  
            }
        }
        
        /// <summary>
        /// Every key press first jumps the view to the bottom-left so the latest output is visible;
        /// some keys are then sent to the port or mapped to menu actions.
        /// </summary>
        private void TermText_PreviewKeyDown(object sender, EventArgs e)
        {
            System.Windows.Input.KeyEventArgs k = (System.Windows.Input.KeyEventArgs)e;
            
            TerminalScrollViewer.ScrollToBottom();
            TerminalScrollViewer.ScrollToLeftEnd();

            // Backspace sends "\b" but is not marked handled, so the TextBox also deletes a
            // character locally.
            if (k.Key == System.Windows.Input.Key.Back)
            {
                port.Write("\b");
            }

            // Return sends only a carriage return and is marked handled, so no newline is inserted
            // locally.
            if ((k.Key == System.Windows.Input.Key.Return) || (k.Key == System.Windows.Input.Key.Return))            
            {
                port.Write("\r"); 
                k.Handled = true;
            }

            // Ctrl+C sends the single byte 0x03 instead of copying the selection.
            if (k.Key == System.Windows.Input.Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                port.Write(new byte[] { 0x03 }, 0, 1);
                k.Handled = true;
            }


            if (k.Key == System.Windows.Input.Key.Up && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                Increase_Click(null, EventArgs.Empty);
                k.Handled = true;
            }

            if (k.Key == System.Windows.Input.Key.Down && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                Decrease_Click(null, EventArgs.Empty);
                k.Handled = true;
            }

            if (k.Key == System.Windows.Input.Key.S && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                Save_Click(null, EventArgs.Empty);
                k.Handled = true;
            }

            if (k.Key == System.Windows.Input.Key.L && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                Log_Click(null, EventArgs.Empty);
                k.Handled = true;
            }

            // Space is sent here and marked handled so the TextBox does not process it further.
            if (k.Key == System.Windows.Input.Key.Space)
            {
                port.Write(" ");
                k.Handled = true;
            }           
        }

        /// <summary>
        /// Typed text is marked handled only when the write succeeds; if the write throws, the text
        /// falls through to the TextBox and appears locally.
        /// </summary>
        private void TermText_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            try
            {
                port.Write(e.Text);
                e.Handled = true;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Only polling and the log are shut down here; the port is closed by whoever opened it, as
        /// ManualTerminalWindowClosing does for the picker.
        /// </summary>
        private void windowClosing(object sender, System.EventArgs e)
        {
            WriteOutSerialBuffer.Stop();

            if(fid!=null)
                fid.Close();
        }
       
        /// <summary>
        /// Writes the text currently in the box, overwriting the chosen file; characters already
        /// trimmed away are not included.
        /// </summary>
        private void Save_Click(object sender, EventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
            saveFileDialog.DefaultExt = "txt";
            saveFileDialog.AddExtension = true;
            saveFileDialog.OverwritePrompt = true;
            if (saveFileDialog.ShowDialog() == true)
            {
                System.IO.StreamWriter fidSave = new System.IO.StreamWriter(saveFileDialog.FileName, false);
                fidSave.Write(TermText.Text);
                fidSave.Close();
            }
        }

        /// <summary>
        /// Close raises Closing, so windowClosing runs a second time; stopping the timer again has
        /// no further effect.
        /// </summary>
        private void Close_Click(object sender, EventArgs e)
        {
            windowClosing(null, null);
            this.Close();
        }

        /// <summary>
        /// There is no upper limit; each step adds 2, so 16 becomes 18.
        /// </summary>
        private void Increase_Click(object sender, EventArgs e)
        {
            TermText.FontSize = TermText.FontSize + 2;
        }

        /// <summary>
        /// The size only shrinks while it is above 2, so 16 steps down to 2 and then stops.
        /// </summary>
        private void Decrease_Click(object sender, EventArgs e)
        {
            if (TermText.FontSize > 2)
                TermText.FontSize = TermText.FontSize - 2;
        }

        /// <summary>
        /// Clears only the display; the log file and the port are untouched.
        /// </summary>
        private void Clear_Click(object sender, EventArgs e)
        {
            TermText.Text = "";
        }

        /// <summary>
        /// Toggles logging to a file: starting needs a file choice, and stopping restores the menu
        /// text and the title.
        /// </summary>
        private void Log_Click(object sender, EventArgs e)
        {
            // Stopping clears the flag before closing the writer.
            if (logging)
            {
                logMenuItem.Header = "Log Buffer...";
                Title = "LISST Terminal - " + port.PortName + " " + AdditionalTitle;
                logging = false;
                fid.Close();
            }
            else
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
                saveFileDialog.DefaultExt = "txt";
                saveFileDialog.AddExtension = true;
                saveFileDialog.OverwritePrompt = true;
                if (saveFileDialog.ShowDialog() == true)
                {
                    // The file is overwritten rather than appended to.
                    fid = new System.IO.StreamWriter(saveFileDialog.FileName, false);

                    // Answering Yes copies the current buffer into the log first, so the log
                    // starts with what was already on screen.
                    if (System.Windows.MessageBox.Show("Would you like to add what is currently in the buffer to the log file?", "Include Buffer?", System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        fid.Write(TermText.Text);

                    Title = "LISST Terminal - " + port.PortName + " " + AdditionalTitle + "  (Logging to file: " + saveFileDialog.FileName + ")";
                    logMenuItem.Header = "Stop Logging";
                    // The flag is set only after fid exists, so the timer thread never writes to a
                    // missing writer; cancelling the dialog leaves logging off.
                    logging = true;
                }                
            }
        }
    }

    /// <summary>
    /// Dialog whose DialogResult reports whether the wake loop succeeded; since DialogResult is
    /// assigned, the window has to be shown with ShowDialog.
    /// </summary>
    public class WakeFromSleep : Window
    {
        private ComboBox Coms;
        volatile private Label info;
        volatile private Label status;
        private Grid layout;
        /// <summary>
        /// Prompt strings passed to SolsaRix.checkForPrompt after each burst.
        /// </summary>
        private String[] prompt;
        private Button OK;
        private Button Cancel;
        /// <summary>
        /// Set by Cancel or by a title-bar close; the worker reads it before each attempt and
        /// before it sets DialogResult.
        /// </summary>
        private bool cancel;
        /// <summary>
        /// Stays true until the code itself closes the dialog, so Window_Closing can treat any
        /// other close as a cancel.
        /// </summary>
        private bool closedViaToolbar = true;
        /// <summary>
        /// Caller-owned port; the dialog uses it but never closes it.
        /// </summary>
        private SerialPort ProvidedPort;

        public WakeFromSleep(String[] promptIn)
        {
            prompt = promptIn;

            LoadWindow();
        }

        /// <summary>
        /// With a port supplied, waking starts at once from the constructor, and only Cancel stays
        /// visible, stretched across both columns.
        /// </summary>
        public WakeFromSleep(String[] promptIn, SerialPort portIn)
        {
            prompt = promptIn;
            ProvidedPort = portIn;

            LoadWindow();

            //Hide those and just wake up the instigator
            OK.Visibility = System.Windows.Visibility.Hidden;
            // Cancel moves to the first column and spans both, filling the row that OK used to
            // share.
            Grid.SetColumn(Cancel, 0);
            Grid.SetColumnSpan(Cancel, 2);
            // Starts waking on the supplied port; the result is delivered later through
            // DialogResult.
            Wake_Clicked(null, null);
        }

        /// <summary>
        /// Builds the same four-row layout as the Terminal picker, with Wake and Cancel buttons.
        /// </summary>
        private void LoadWindow()
        {
            this.Height = 175;
            this.MinHeight = 175;
            this.Width = 460;
            this.MinWidth = 460;
            this.Title = "Wake LISST From Sleep";
            this.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFF3F3F3");
            int rowSize = 3;

            this.Closing += new CancelEventHandler(Window_Closing);


            layout = new Grid();
            layout.RowDefinitions.Add(new RowDefinition());
            layout.RowDefinitions.Add(new RowDefinition());
            layout.RowDefinitions.Add(new RowDefinition());
            layout.RowDefinitions.Add(new RowDefinition());

            info = new Label();
            info.Content = "Wake LISST From Sleep";
            info.FontSize = 18;
            info.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            info.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            layout.Children.Add(info);
            Grid.SetRow(info, 0);

            Grid info_select = new Grid();
            info_select.ColumnDefinitions.Add(new ColumnDefinition());
            info_select.ColumnDefinitions.Add(new ColumnDefinition());
            info = new Label();
            info.Content = "Select from a list of available ports:";
            info.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            info.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            info_select.Children.Add(info);
            Grid.SetColumn(info, 0);
            Coms = new ComboBox();
            Coms.Height = 20;
            Coms.Width = 150;
            Coms.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            Coms.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            string[] ports = SerialPort.GetPortNames();
            for (int i = 0; i < ports.Count(); i++)
            {
                Coms.Items.Add(ports[i]);
            }
            if (Coms.Items.Count > 0)
                Coms.SelectedIndex = 0;
            info_select.Children.Add(Coms);
            Grid.SetColumn(Coms, 1);
            layout.Children.Add(info_select);
            Grid.SetRow(info_select, 1);


            Grid status_layout = new Grid();
            status_layout.ColumnDefinitions.Add(new ColumnDefinition());
            status = new Label();
            status.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            status.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            status_layout.Children.Add(status);
            layout.Children.Add(status_layout);
            Grid.SetRow(status_layout, 2);

            Grid buttons_layout = new Grid();
            buttons_layout.ColumnDefinitions.Add(new ColumnDefinition());
            buttons_layout.ColumnDefinitions.Add(new ColumnDefinition());
            OK = new Button();
            OK.Click += new RoutedEventHandler(Wake_Clicked);
            OK.Height = 22;
            OK.Width = 75;
            Cancel = new Button();
            Cancel.Click += new RoutedEventHandler(Cancel_Clicked);
            Cancel.Height = 22;
            Cancel.Width = 75;
            OK.Content = "Wake";
            Cancel.Content = "Cancel";
            buttons_layout.Children.Add(OK);
            Grid.SetColumn(OK, 0);
            buttons_layout.Children.Add(Cancel);
            Grid.SetColumn(Cancel, 1);
            layout.Children.Add(buttons_layout);
            Grid.SetRow(buttons_layout, rowSize);

            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            Content = layout;
            OK.Focus();
        }

        /// <summary>
        /// Picks the port and then runs the wake loop on a background task, so the UI stays
        /// responsive and Cancel still works.
        /// </summary>
        private void Wake_Clicked(object sender, System.EventArgs e)
        {
            bool successIndicator = false;  //Let is just be something other than true for a default just in case

            // Placeholder, replaced in every path that reaches the wake loop.
            SerialPort usedPort = new SerialPort();
            // A supplied port is used as it is; setting SelectedItem only shows its name in the
            // list.
            if (ProvidedPort != null)
            {             
                Coms.SelectedItem = ProvidedPort.PortName;
                usedPort = ProvidedPort;
            }
            else
            {
                // Opens the chosen port itself at a fixed 9600 baud, 8 data bits, no parity, one
                // stop bit, then waits 500 ms.
                if (Coms.SelectedItem != null)
                {
                    try
                    {
                        String ComName = Coms.SelectedItem.ToString();
                        usedPort = new SerialPort(ComName, 9600, Parity.None, 8, StopBits.One);
                        usedPort.Open();
                        Thread.Sleep(500);

                    }
                    catch
                    {
                        // If the port cannot be opened, the dialog closes with false without
                        // attempting a wake.
                        closedViaToolbar = false;
                        this.DialogResult = false;
                        return;
                    }
                }
                else
                {
                    // With no port selected, the dialog stays open and explains why.
                    status.Content = "You must select a COM port first.";
                    return;
                }
            }

            // OK and the port list stay disabled for the rest of the dialog's life.
            status.Content = "Attempting to wake LISST";
            OK.IsEnabled = false;
            Coms.IsEnabled = false;
            // Exceptions inside the task are swallowed, leaving successIndicator false; a port the
            // dialog opened itself is closed and disposed after the loop.
            Task.Factory.StartNew(() =>
            {                
                try
                {
                    successIndicator = WakeOnCom(usedPort);
                    if (ProvidedPort == null)
                    {
                        usedPort.Close();
                        usedPort.Dispose();
                    }
                }
                catch
                {
                }

                // DialogResult is set on the UI thread, and only if not cancelled, because Cancel
                // or a title-bar close has already ended the dialog.
                this.Dispatcher.Invoke(() =>
                {
                    if (!cancel)
                    {
                        closedViaToolbar = false;
                        this.DialogResult = successIndicator;
                    }
                });
            });
        }

        /// <summary>
        /// Returns true as soon as SolsaRix.checkForPrompt returns true for the prompt strings;
        /// otherwise it retries up to 30 times.
        /// </summary>
        private bool WakeOnCom(SerialPort port)
        {
            
            // ReadTimeout is set to 100 ms for the loop and restored afterwards.
            int defaultTimeOut = port.ReadTimeout;
            port.ReadTimeout = 100;

            Boolean success = false;
            // Each attempt takes at least a second, so the loop runs for 30 seconds or more if it
            // never succeeds. Cancel takes effect at the start of the next attempt.
            for (int i = 30; i > 0; i--)
            {
                if (cancel)
                    break;
                // Three 0x03 bytes, the same byte the terminal sends for Ctrl+C, go out 500 ms
                // apart.
                port.Write(new byte[] { 0x03 }, 0, 1);
                Thread.Sleep(500);
                port.Write(new byte[] { 0x03 }, 0, 1);
                Thread.Sleep(500);
                port.Write(new byte[] { 0x03 }, 0, 1);
                // A one-element array passed as checkForPrompt's third argument.
                String[] sleep = new String[] { "empty" };
                if (SolsaRix.checkForPrompt(port, prompt, sleep))
                {
                    success = true;
                    break;
                }
                // After a failed attempt the status shows a countdown of the remaining attempts,
                // from 30 down to 1.
                this.Dispatcher.Invoke(() =>
                {
                    status.Content = "Attempting to wake LISST - " + i.ToString() + "...";
                });
            }

            // Runs after a normal exit or a break; the caller's timeout is restored for a supplied
            // port.
            port.ReadTimeout = defaultTimeOut;

            return success;
        }

        /// <summary>
        /// Sets cancel before closing the dialog, so the worker stops at its next attempt and skips
        /// its own DialogResult.
        /// </summary>
        private void Cancel_Clicked(object sender, System.EventArgs e)
        {
            closedViaToolbar = false;
            cancel = true;
            this.DialogResult = false;
        }

        /// <summary>
        /// After ShowDialog returns false, lets the caller tell a user cancel from a failed or
        /// impossible wake.
        /// </summary>
        public bool getCancelStatus()
        {
            return cancel;
        }

        /// <summary>
        /// A title-bar close counts as a cancel, which stops the worker's loop and its DialogResult
        /// update.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (closedViaToolbar)
                cancel = true;
        }
    }
}
