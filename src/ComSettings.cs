/*
 * Builds, in code, a modal dialog where the user either turns on automatic instrument-port search
 * or picks one serial port, and can also pick one of five offload baud rates. The constructor lays
 * out a grid and pre-selects the caller's previous choices. When the baud row is shown, the button
 * row moves down one. OK closes the dialog only once the port choice is valid. The caller then
 * reads the result back through getComSelection and getBaudSelection, which return a flag, a port
 * name and a list index rather than a rate.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace AlvaLix
{
    public class ComSettings : Window
    {
        ComboBox Coms;
        ComboBox Baud;
        /// <summary>
        /// Reused for every label the constructor builds. After construction it refers to the
        /// port-list label, which the auto-search handlers fade or restore.
        /// </summary>
        Label info;
        CheckBox AutoSearch;
        Grid layout;

        /// <summary>
        /// PreviousBaud is an index into the five listed rates. Any value outside 0 to 4, including
        /// the default -1, leaves the baud row out entirely. PreviousCom is matched exactly against
        /// the current port names.
        /// </summary>
        public ComSettings(bool b_auto, string PreviousCom, int PreviousBaud = -1)
        {
            Height = 175;
            MinHeight = 175;
            Width = 460;
            MinWidth = 460;
            Title = "Communication Settings";
            Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFF3F3F3");

            // Grid row that will hold the OK and Cancel buttons: row 2 normally, or row 3 when the
            // baud row takes row 2.
            int ref_num = 2;

            //set grid layout
            layout = new Grid();
            layout.RowDefinitions.Add(new RowDefinition());
            layout.RowDefinitions.Add(new RowDefinition());
            layout.RowDefinitions.Add(new RowDefinition());
            info = new Label();
            info.Content = "Communication Settings";
            info.FontSize = 18;
            info.HorizontalAlignment = HorizontalAlignment.Center;
            info.VerticalAlignment = VerticalAlignment.Center;
            layout.Children.Add(info);
            Grid.SetRow(info, 0);

            // For example, PreviousBaud 4 adds a fourth row, grows the window to 200 pixels,
            // selects the 115200 entry and moves the buttons to row 3.
            if ((PreviousBaud >= 0) && (PreviousBaud < 5))
            {
                Height = 200;
                layout.RowDefinitions.Add(new RowDefinition());
                Grid baud = new Grid();
                baud.ColumnDefinitions.Add(new ColumnDefinition());
                baud.ColumnDefinitions.Add(new ColumnDefinition());
                info = new Label();
                info.Content = "Offload Baud Rate:";
                info.HorizontalAlignment = HorizontalAlignment.Right;
                info.VerticalAlignment = VerticalAlignment.Center;
                baud.Children.Add(info);
                Grid.SetColumn(info, 0);
                Baud = new ComboBox();
                Baud.Height = 20;
                Baud.Width = 150;
                Baud.VerticalAlignment = VerticalAlignment.Center;
                Baud.HorizontalAlignment = HorizontalAlignment.Center;
                Baud.Items.Add("9600");
                Baud.Items.Add("19200");
                Baud.Items.Add("38400");
                Baud.Items.Add("57600");
                Baud.Items.Add("115200");
                if (PreviousBaud < 5) { Baud.SelectedIndex = PreviousBaud; }
                baud.Children.Add(Baud);
                Grid.SetColumn(Baud, 1);
                layout.Children.Add(baud);
                Grid.SetRow(baud, 2);

                ref_num = 3;
            }

            //create communications grid
            Grid comsLayout = new Grid();
            comsLayout.ColumnDefinitions.Add(new ColumnDefinition());
            comsLayout.ColumnDefinitions.Add(new ColumnDefinition());
            AutoSearch = new CheckBox();
            AutoSearch.Content = "Automatically locate instrument port";
            AutoSearch.VerticalAlignment = VerticalAlignment.Top;
            AutoSearch.HorizontalAlignment = HorizontalAlignment.Right;
            AutoSearch.Unchecked += new RoutedEventHandler(AutoSearch_Unchecked);
            AutoSearch.Checked += new RoutedEventHandler(AutoSearch_Checked);
            comsLayout.Children.Add(AutoSearch);
            Grid.SetColumn(AutoSearch, 0);
            info = new Label();
            info.Content = "OR, select from a list of available ports:";
            info.HorizontalAlignment = HorizontalAlignment.Right;
            info.VerticalAlignment = VerticalAlignment.Bottom;
            comsLayout.Children.Add(info);
            Grid.SetColumn(info, 0);
            Coms = new ComboBox();
            Coms.Height = 20;
            Coms.Width = 150;
            Coms.VerticalAlignment = VerticalAlignment.Bottom;
            Coms.HorizontalAlignment = HorizontalAlignment.Center;
            // The port list is taken once here, so ports attached later do not appear while this
            // dialog is open. If PreviousCom is not among them, nothing is selected.
            string[] all_ports = SerialPort.GetPortNames();
            for (int i = 0; i < all_ports.Count(); i++)
            {
                Coms.Items.Add(all_ports[i]);
                if (all_ports[i] == PreviousCom) { Coms.SelectedIndex = i; }
            }
            comsLayout.Children.Add(Coms);
            Grid.SetColumn(Coms, 1);
            layout.Children.Add(comsLayout);
            Grid.SetRow(comsLayout, 1);

            //create confirm/cancel buttons
            Grid cnclOK = new Grid();
            cnclOK.ColumnDefinitions.Add(new ColumnDefinition());
            cnclOK.ColumnDefinitions.Add(new ColumnDefinition());
            Button OK = new Button();
            OK.Click += new RoutedEventHandler(OK_Clicked);
            OK.Height = 22;
            OK.Width = 75;
            Button cancel = new Button();
            cancel.Click += new RoutedEventHandler(Cancel_Clicked);
            cancel.Height = 22;
            cancel.Width = 75;
            OK.Content = "OK";
            cancel.Content = "Cancel";
            cnclOK.Children.Add(OK);
            Grid.SetColumn(OK, 0);
            cnclOK.Children.Add(cancel);
            Grid.SetColumn(cancel, 1);
            layout.Children.Add(cnclOK);
            Grid.SetRow(cnclOK, ref_num);

            //pull previous settings for user
            if (b_auto)
            {
                AutoSearch.IsChecked = true;
                info.Opacity = .50;
                Coms.IsEnabled = false;
            }
            else
            {
                AutoSearch.IsChecked = false;
                info.Opacity = 1;
                Coms.IsEnabled = true;
            }

            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Content = layout;
            OK.Focus();
        }

        /// <summary>
        /// With auto-search off, a port must be chosen; otherwise a warning appears and the dialog
        /// stays open. Setting DialogResult closes a window opened with ShowDialog.
        /// </summary>
        private void OK_Clicked(object sender, EventArgs e)
        {
            if ((AutoSearch.IsChecked == false) && (Coms.SelectedItem == null))
            {
                MessageBox.Show("You must select a port before continuing. If none are listed, please consult the troubleshooting section of the users manual.", "Select Port", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            else
            {
                DialogResult = true;
            }
        }

        private void Cancel_Clicked(object sender, EventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// The fade in these two handlers depends on info having been left pointing at the
        /// port-list label by the constructor.
        /// </summary>
        private void AutoSearch_Unchecked(object sender, EventArgs e)
        {
            Coms.IsEnabled = true;
            info.Opacity = 1;
        }

        private void AutoSearch_Checked(object sender, EventArgs e)
        {
            Coms.IsEnabled = false;
            info.Opacity = .50;
        }

        /// <summary>
        /// m_auto receives the checkbox state, which the constructor always sets to true or false.
        /// m_com is overwritten only when a port is selected, so otherwise the caller's previous
        /// value survives.
        /// </summary>
        public void getComSelection(ref bool m_auto, ref string m_com)
        {
            m_auto = AutoSearch.IsChecked.Value;
            if (Coms.SelectedItem != null)
            {
                m_com = Coms.SelectedItem.ToString();
            }
        }

        /// <summary>
        /// Returns the selected index, 0 to 4 in the order 9600 through 115200. Returns -1 when the
        /// baud row was not built or nothing is selected.
        /// </summary>
        public int getBaudSelection()
        {
            int m_baud = -1;
            if (Baud != null && Baud.SelectedItem != null)
            {
                m_baud = Baud.SelectedIndex;
            }
            return m_baud;
        }
    }
}
