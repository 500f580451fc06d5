/*
 * Appends lines stamped with the current local time to a text file, opening and closing the file
 * on every call.
 */
using System;
using System.IO;

namespace ReleConfigurator
{
	public class clLog
	{
		private string path;
		
		public clLog(string ipath)
		{
			path = ipath;
		}
        
		public void write_log_file(string line)
		{
			// Any failure, such as a bad path or a locked file, is swallowed, so a log call never
			// throws.
			try
			{
				
				FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write);
				StreamWriter w = new StreamWriter(fs);
				w.WriteLine(DateTime.Now.ToString() + "  -  " + line);
				
				w.Close();
				fs.Dispose();
			}
			catch (Exception)
			{
			}
		}
	}
}
