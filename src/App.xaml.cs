using System;
using System.Collections.Generic;
using System.Windows;

using Fenlerio.Firmware.IO;

namespace Fenlerio.Firmware
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // With no arguments ImageFileName stays null, while a first argument that is not an
            // existing file sets it to an empty string, so callers must check for both.
            if (0 != e.Args.Length)
            {
                // is the arg maybe a valid file?
                if (System.IO.File.Exists(e.Args[0]))
                    ImageFileName = e.Args[0];
                else
                    ImageFileName = string.Empty;
            }

            // The library is loaded before any window exists, so a failed load shows the error and
            // exits with code 1 without ever opening the main window.
            if (false == Instrument.VisaLoad())
            {
                // unable to load the visa32.dll library...exit
                MessageBox.Show("Unable to load the VISA library.  Please ensure that NI-VISA is installed.", "VISA Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
            else
            {
                // The main window is only set here, after VISA loaded, and closing it ends the
                // program.
                StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
                ShutdownMode = ShutdownMode.OnMainWindowClose;
            }
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // Unloading errors are swallowed so that temporary files are still deleted on exit.
            try
            {
                if (Instrument.IsVisaLoaded)
                    Instrument.VisaUnload();
            }
            catch { }
            FlushFiles();
        }

        /// <summary>
        /// Temporary files can be added to this list for deletion when the 
        /// program exits.
        /// </summary>
        /// <param name="path"></param>
        public void AddCleanupFile(string path)
        {
            // The list is created on first use, so FlushFiles has nothing to do when no file was
            // ever added.
            if (null == m_TempFiles)
                m_TempFiles = new List<string>();
            m_TempFiles.Add(path);
        }

        /// <summary>
        /// Cleans up any files that may have been temporarily created.
        /// </summary>
        public void FlushFiles()
        {
            // delete the list of known temp files
            if (null == m_TempFiles)
                return;
            // A failure on one file is ignored and the loop goes on, so a locked or undeletable
            // file does not stop the others from being removed.
            foreach (string s in m_TempFiles)
            {
                try
                {
                    if (System.IO.File.Exists(s))
                        System.IO.File.Delete(s);
                }
                catch { }
                // keep trying in case other files are left in this folder
            }
            // Clearing makes a repeated call harmless; files that failed to delete are dropped
            // from the list and not retried.
            m_TempFiles.Clear();
        }

        /// <summary>
        /// Gets the file name if one is passed on the command line.
        /// </summary>
        public string ImageFileName { get; private set; }
        private List<string> m_TempFiles = null;
    }
}
