using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Microsoft.Win32;

using Fenlerio.Firmware.IO;

namespace Fenlerio.Firmware
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        //
        // Private data members
        //
        ImageWriter         m_Writer;
        FirmwareImage       m_Image     = new FirmwareImage();
        DeviceID            m_Device    = null;
        bool                m_IsRunning = false;

        public MainWindow()
        {
            InitializeComponent();

            m_Writer = new ImageWriter(this);
            m_Writer.Update += Writer_Update;
            m_Writer.Error  += Writer_Error;

            _FindInstruments();

            // ImageFileName is null with no argument, and empty when the argument is not a file.
            string file = ((App)Application.Current).ImageFileName;
            if (null != file)
            {
                if (0 == file.Length)               m_Status.Text = "The file named on the command line does not exist.";
                else                                _OpenImage(file);
            }
        }

        #region Instrument

        private void _FindInstruments()
        {
            m_Instruments.SelectedIndex = -1;
            m_Instruments.ItemsSource   = Instrument.Find();
            if (!m_Instruments.Items.IsEmpty)       m_Instruments.SelectedIndex = 0;
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            _FindInstruments();
        }

        private void Instruments_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string resource = m_Instruments.SelectedItem as string;

            m_Device        = null;
            m_Model.Text    = string.Empty;
            m_Serial.Text   = string.Empty;
            m_Version.Text  = string.Empty;
            m_Status.Text   = string.Empty;

            if (null != resource)
            {
                // The writer opens its own session, so this one is closed again right away. An
                // instrument that can't be opened keeps no DeviceID and can't be updated.
                try
                {
                    using (Instrument inst = new Instrument(resource))
                    {
                        UInt16 vid, pid;

                        m_Model.Text    = inst.Model;
                        m_Serial.Text   = inst.Serial;
                        m_Version.Text  = inst.Version;

                        if (inst.GetDeviceId(out vid, out pid))     m_Device = new DeviceID(vid, pid);
                        else                                        m_Status.Text = "Unable to read the USB vendor and product IDs of the instrument.";
                    }
                }
                catch (Exception x)
                {
                    m_Status.Text = x.Message;
                }
            }

            _UpdateControls();
        }

        #endregion
        #region Firmware package

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();

            dlg.Filter      = FirmwareImage.ARCHIVE_FILTER + "All files|*.*";
            dlg.DefaultExt  = FirmwareImage.ARCHIVE_FILE_EXTENSION;

            if (true == dlg.ShowDialog(this))       _OpenImage(dlg.FileName);
        }

        private void _OpenImage(string file)
        {
            // A package that Open refuses leaves the image closed, so nothing of it is kept.
            m_Status.Text = string.Empty;
            if (!m_Image.Open(file))                m_Status.Text = string.Format("{0} is not a valid firmware package.", file);

            m_ImageFile.Text        = m_Image.IsOpen ? m_Image.FileName : string.Empty;
            m_ImageDescription.Text = m_Image.SupportedDeviceDescription;
            m_ImageVersion.Text     = m_Image.FirmwareVersion;

            _UpdateControls();
        }

        #endregion
        #region Update

        private void _UpdateControls()
        {
            bool chosen     = (null != m_Device) && m_Image.IsOpen;
            bool supported  = chosen && m_Image.SupportedDevices.Any(d => (d.idVendor == m_Device.idVendor) && (d.idProduct == m_Device.idProduct));

            if (chosen && !supported)               m_Status.Text = "The firmware package does not support this instrument.";

            m_Instruments.IsEnabled = !m_IsRunning;
            m_Refresh.IsEnabled     = !m_IsRunning;
            m_Browse.IsEnabled      = !m_IsRunning;
            m_Update.IsEnabled      = !m_IsRunning && supported;
            m_Abort.IsEnabled       = m_IsRunning;
        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            m_Status.Text       = string.Empty;
            m_Progress.Value    = 0;
            m_IsRunning         = true;
            _UpdateControls();

            m_Writer.Start((string)m_Instruments.SelectedItem, m_Image);
        }

        private void Abort_Click(object sender, RoutedEventArgs e)
        {
            m_Writer.Abort();
        }

        private void Writer_Update(object sender, DataEventArgs e)
        {
            m_Stage.Text = e.UpdateState.ToString();
            if (DataEventArgs.UpdateStates.Send == e.UpdateState)       m_Progress.Value = e.Progress;

            switch (e.UpdateState)
            {
                case DataEventArgs.UpdateStates.Done:
                case DataEventArgs.UpdateStates.Error:
                case DataEventArgs.UpdateStates.Aborted:
                    _EndRun();
                    break;
            }
        }

        /// <summary>
        /// An error ends the run too: when the writer can't open the instrument at its start, it
        /// reports the error and goes back to idle without an Error state.
        /// </summary>
        private void Writer_Error(object sender, ErrorEventArgs e)
        {
            string text = e.Message;

            if (null != e.Exception)                text = (null == text) ? e.Exception.Message : text + ": " + e.Exception.Message;
            m_Status.Text = text;

            _EndRun();
        }

        private void _EndRun()
        {
            m_IsRunning = false;
            _UpdateControls();
        }

        #endregion

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The writer's worker is a foreground thread and would keep the process alive.
            m_Writer.Dispose();
            m_Image.Close();
        }
    }
}
