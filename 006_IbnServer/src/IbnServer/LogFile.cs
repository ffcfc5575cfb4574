/*
 * Keeps one process-wide log. Open stores the path and opens a shared writer in append mode.
 * WriteMessage echoes each line to the console and, when a writer exists, to the file. Close
 * flushes and releases the writer, and Show opens the stored path in Notepad.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace IbnServer
{
	public class LogFile
	{
		private static string m_FilePath = null;
		private static StreamWriter m_Writer = null;

		public static void Open(string FilePath) 
		{
			m_FilePath = FilePath;
			// With a null path no writer is created, and Show does nothing.
			if (FilePath != null)
			{
				m_Writer = new StreamWriter(FilePath, true);
			}
		}

		public static void Close() 
		{
            try
            {
                if (m_Writer != null)
                {
                    m_Writer.Flush();
                    m_Writer.Close();
                    m_Writer = null;
                }
            }
            catch
            { 
            }
		}

		public static void WriteMessageFormat(string format, params object[] args)
		{
			WriteMessage(String.Format(format, args));
		}

		public static void WriteMessage(string message) 
		{
            try
            {
                Console.WriteLine(message);
                if (m_Writer != null)
                {
                    m_Writer.WriteLine(message);
                    // Flushing after every line keeps the file complete even if the process ends
                    // without calling Close.
                    m_Writer.Flush();
                }
            }
            catch
            {
            }
		}

		public static void Show() 
		{
			if (m_FilePath != null)
			{
				System.Diagnostics.Process process = new System.Diagnostics.Process();
				process.StartInfo.FileName = "notepad.exe";
				process.StartInfo.Arguments = m_FilePath;
				process.Start();
			}
		}
	}


}
