/*
 * Keeps a deletion log of file paths relative to basePath. Add appends one path per line, and
 * CleanUp deletes each listed file, ignoring failures, then removes the log. Discard and Close
 * remove the log without deleting the listed files, and Init clears it. Each call locks the
 * instance, so calls never interleave.
 */
using System;
using System.IO;


namespace Agilent.B1500.Library
{
	public class ModuleFileSweeper
	{
		public const string logFileName = "deletion.log";
		private readonly string basePath;
		private readonly string logFile;

		public ModuleFileSweeper(string basePath)
		{
			Throw.ForNullOrEmpty(basePath);
			this.basePath = basePath;
			logFile = Path.Combine(basePath, logFileName);
		}

		public void Init()
		{
			lock (this)
			{
				// Process of delete exisiting log file when initial condition.
				File.Delete(logFile);
			}
		}

		public void Add(string relativePath)
		{
			lock (this)
			{
				// Process of add record to exisiting log file.
				using (StreamWriter w = File.AppendText(logFile))
				{

					w.WriteLine(relativePath);
				}
			}
		}


		public void Discard()
		{
			lock (this)
			{
				RemoveLogFile();
			}
		}

		public void Close()
		{
			lock (this)
			{
				RemoveLogFile();
			}
		}

		public void CleanUp()
		{
			lock (this)
			{
				if (! File.Exists(logFile))
				{
					return;
				}

				using (StreamReader r = new StreamReader(logFile))
				{
					string line;
					while((line = r.ReadLine()) != null)
					{
						line = line.Trim();
						// Lines are trimmed, so stray whitespace around a path does not change the
						// target.
						string filePath = Path.Combine(basePath, line);
						try
						{
							File.Delete(filePath);
						}
						catch {}
					}
				}

				RemoveLogFile();
			}
		}

		private void RemoveLogFile()
		{
			try
			{
				File.Delete(logFile);
			}
			catch {}
		}
	}
}
