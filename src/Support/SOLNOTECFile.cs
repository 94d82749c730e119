using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// Files of the control system's /user/ folders; paths are used as given.
	/// </summary>
	public static class SOLNOTECFile
	{
		// creates the folder when missing
		public static void EnsureDirectory(String folder)
		{
			Directory.CreateDirectory(folder);
		}

		// names of the files in folder whose name contains part
		public static List<String> List(String folder, String part)
		{
			return Directory.GetFiles(folder).Select(Path.GetFileName).Where(name => name.Contains(part)).ToList();
		}

		// file present
		public static Boolean Exists(String folder, String name)
		{
			return File.Exists(Path.Combine(folder, name));
		}

		// writes the content beside the file, then moves it into place
		public static void WriteAtomic(String folder, String name, String content)
		{
			var path = Path.Combine(folder, name);
			var temporary = path + ".tmp";
			File.WriteAllText(temporary, content);
			File.Move(temporary, path, true);
		}

		// deletes the file
		public static void Delete(String folder, String name)
		{
			File.Delete(Path.Combine(folder, name));
		}
	}
}
