/*
 * Writes timestamped messages to a daily log file and echoes them to the console. One shared
 * instance keeps an indent depth, and each message is shifted right by one tab for every Indent
 * call that Outdent has not yet undone.
 */
using System;
using System.IO;

namespace XeroSync
{
    public class Log
    {
        private static Log instance;
        private int IndentCount { get; set; }

        public static Log Instance 
        {
            get
            {
                if (instance == null)
                {
                    instance = new Log();
                    instance.IndentCount = 0;
                }
                return instance;
            }

        }

        public void Indent() { this.IndentCount++; }

        public void Outdent() { this.IndentCount--; }

        public void Write(string message)
        {
            this.Write(message, false);
        }

        public void Write(string message, bool isError)
        {
            // The file name is LogFilename with {0} replaced by a dash and today's date in ddMMyyy
            // form, so each day gets its own file, which is opened for appending.
            string filename = string.Format(Settings.LogFilename, string.Format(@"-{0}", DateTime.Now.ToString("ddMMyyy")));
            TextWriter timeLog = new StreamWriter(filename, true);

            // Prefix each line with date and time information
            timeLog.Write(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + "  ");

            // Tabs go only on the message text, after the timestamp, and the console copy is
            // indented the same way.
            for (int indentIndex = 0; indentIndex < this.IndentCount; indentIndex++)
                message = "\t" + message;

            if (isError)
                timeLog.WriteLine("Exception raised");

            timeLog.WriteLine(message);
            timeLog.Close();
            timeLog.Dispose();

            Console.WriteLine(message);
       }
    }
}
