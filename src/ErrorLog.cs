using System.IO;

namespace FileManager
{
    /// <summary>
    /// Appends lines to a log file that several processes may share.
    /// </summary>
    public class ErrorLog
    {
        private readonly string logFileName;

        public ErrorLog(string logFileName)
        {
            this.logFileName = logFileName;
        }

        public void WriteToLog(string message)
        {
            // Opened and closed at each call so that other processes can write between lines.
            using (StreamWriter writer = File.AppendText(logFileName))
            {
                writer.WriteLine(message);
            }
        }
    }
}
