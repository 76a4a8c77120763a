/*
 * Appends lines to a log file whose path is kept for the object's lifetime, each line tagged with
 * a timestamp, the machine name and the user name. Each Log call opens, writes and closes the
 * file, so nothing stays open between calls.
 */
using System;
using System.Text;
using System.IO;


namespace CytaLix
{
	class VALNENEXLogFileWriter
	{

		private string FLogFile;

		public VALNENEXLogFileWriter(string logFile)
		{
			FLogFile = logFile;
		}

		public void Log(string text)
		{
			StreamWriter log;
			// Logfile oeffnen
			StringBuilder LogText = new StringBuilder();
			// The timestamp has a two-digit year and minute resolution.
			LogText.Append(DateTime.Now.ToString("dd.MM.yy HH:mm")  + " - ");
			LogText.Append(Environment.MachineName + " - ");
			LogText.Append(Environment.UserName + " - ");
			LogText.Append(text);
			LogText.Append(Environment.NewLine);

			if(!File.Exists(FLogFile))
				log = File.CreateText(FLogFile);
			else
				log = File.AppendText(FLogFile);
			
			try
			{
				// the log file should be flushed after every write
				log.AutoFlush = true;
				// The text already ends in NewLine and WriteLine adds another, so each entry is
				// followed by a blank line.
				log.WriteLine(LogText);
			}
			finally
			{
				log.Close();
			}
		}

		public string LogFile
		{
			get {return FLogFile;}
		}
	}
}
