using System;
using System.IO;


namespace DRASANEX.GameTalkConfig
{
	public sealed class FileIO
	{
		// --- Public methods

		public static string ReadFileContent(string fileName)
		{
			string entry = string.Empty;
			
			StreamReader sr = null;
			try
			{			
				if (!Path.IsPathRooted(fileName))
				{
					fileName = Path.Combine(Environment.CurrentDirectory, fileName);
				}

				sr = new StreamReader(fileName);
				entry = sr.ReadToEnd();
			}
			catch
			{}
			finally
			{
				if (sr != null)
				{
					sr.Close();
				}
			}

			return entry;
		}

		public static void UpdateFileContent(string fileName, string entry)
		{
			StreamWriter sw = null;
			try
			{
				string contents = string.Empty;

				// Is it in fact an existing fully qualified path?
				if (!Path.IsPathRooted(fileName))
				{
					fileName = Path.Combine(Environment.CurrentDirectory, fileName);
				}

				// Set up the directory for it
				string dirName = Path.GetDirectoryName(fileName);
				if (!Directory.Exists(dirName))
				{
					Directory.CreateDirectory(dirName);
				}
				else
				{					
					// Read the original file; an error reading it leaves the file as it is
					if (File.Exists(fileName))
						contents = File.ReadAllText(fileName);
					if (contents.Length > 66560)
					{
						contents = contents.Substring(0, 61440);
                        contents = contents + "\n\n... File truncated at this point ...\n";
					}
				}
				
				sw = new StreamWriter(fileName);
				sw.AutoFlush = true;
				sw.Write(entry);
				sw.Write(contents);
			}
			catch
			{}
			finally
			{
				if (sw != null)
				{
					sw.Flush();
					sw.Close();
				}
			}
		}


		public static void WriteFileContent(string fileName, string content)
		{
			StreamWriter sw = null;
			try
			{
				// Is it in fact an existing fully qualified path?
				if (!Path.IsPathRooted(fileName))
				{
					fileName = Path.Combine(Environment.CurrentDirectory, fileName);
				}

				// Set up the directory for it
				string dirName = Path.GetDirectoryName(fileName);
				if (!Directory.Exists(dirName))
				{
					Directory.CreateDirectory(dirName);
				}

				// Open the file
				sw = new StreamWriter(fileName, false);
				sw.AutoFlush = true;

				// Replace existing content; an error reaches the caller
				sw.Write(content);
			}
			finally
			{
				if (sw != null)
				{
					sw.Flush();
					sw.Close();
				}
			}

		}
	}
}
