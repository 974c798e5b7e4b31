using System;
using System.IO;
using System.Windows;
using DCTUtils.EventReporting;
using DCTUtils.SessionLogger;

namespace SUT
{
    /// <summary>
    /// Wraps SessionLogger so that no failure propagates to callers; each exception becomes a
    /// warning event.
    /// </summary>
    public static class SUTSession
    { 
        public static string ApplicationName { get; set; }

        /// <summary>
        /// Start a new session. Landing page calls this method at application startup.
        /// </summary>
        public static void StartNewSession()
        {
            try
            {
                // Start a new session
                SessionLogger.StartNewSession(App.GetApplicationDataLocation());
                // A missing options file is skipped. The time prefix uses dashes instead of
                // colons, because colons are not valid in Windows file names.
                if (File.Exists(App.OptionsFilepath))
                    SessionLogger.AddFileToSession(App.OptionsFilepath, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + " " + Path.GetFileName(App.OptionsFilepath));
            }
            catch (Exception ex)
            {
                EventStorage.AddEvent(new DCTEvent(DCTUtils.EventDefinitionManager.GetDefinitionText("SESSIONLOGGER1") + DCTUtils.EventDefinitionManager.FormatException(ex.Message), DCTEvent.EventType.Warning));
            }
        }
        
        /// <summary>
        /// Save the current session. MainWindow's OnClosed event must call this method when the application is being shutdown.
        /// </summary>
        public static void SaveCurrentSession()
        {
            // The first exception is logged as a warning, and every later step, including the
            // final save, is skipped.
            try
            {
                // Add files to session
                SessionLogger.AddFileToSession(App.OptionsFilepath, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + " " + Path.GetFileName(App.OptionsFilepath));

                // Add event report to session
                string tempEventReportFilepath = Path.GetTempFileName();
                // The report is written to a temporary file first, because it has to exist as a
                // file before it can be added to the session.
                EventStorage.WriteLogFile(true, true, true, true, true, tempEventReportFilepath, ApplicationName);
                SessionLogger.AddFileToSession(tempEventReportFilepath, Path.Combine(SessionLogger.CurrentSessionFolderPath, "event_report.txt"));
                // The temporary file is deleted only after it has been added to the session.
                File.Delete(tempEventReportFilepath);

                // Save current session
                SessionLogger.SaveCurrentSession();
            }
            catch (Exception ex)
            {
                EventStorage.AddEvent(new DCTEvent(DCTUtils.EventDefinitionManager.GetDefinitionText("SESSIONLOGGER2") + DCTUtils.EventDefinitionManager.FormatException(ex.Message), DCTEvent.EventType.Warning));
            }
        }

        /// <summary>
        /// Add file into session.
        /// </summary>
        /// <param name="sourceFilePath">Path of the file to be copied</param>
        public static void AddFileToSession(string sourceFilePath)
        {
            try
            {
                // Both overloads report failure with the same SESSIONLOGGER3 warning text.
                SessionLogger.AddFileToSession(sourceFilePath);
            }
            catch (Exception ex)
            {
                EventStorage.AddEvent(new DCTEvent(DCTUtils.EventDefinitionManager.GetDefinitionText("SESSIONLOGGER3") + DCTUtils.EventDefinitionManager.FormatException(ex.Message), DCTEvent.EventType.Warning));
            }
        }

        /// <summary>
        /// Add file into session.
        /// </summary>
        /// <param name="sourceFilePath">Path of the file to be copied</param>
        /// <param name="destinationFilename">Name of the file in the session folder</param>
        public static void AddFileToSession(string sourceFilePath, string destinationFilename)
        {
            try
            {
                SessionLogger.AddFileToSession(sourceFilePath, destinationFilename);
            }
            catch (Exception ex)
            {
                EventStorage.AddEvent(new DCTEvent(DCTUtils.EventDefinitionManager.GetDefinitionText("SESSIONLOGGER3") + DCTUtils.EventDefinitionManager.FormatException(ex.Message), DCTEvent.EventType.Warning));
            }
        }
    }
}
