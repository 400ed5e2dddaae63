using System;
using System.IO;
using System.Text;

using JsonWrapper;

namespace Example
{
	public class Program
	{
		// Program CONNECTION export FILE [action] [tables]
		// Program CONNECTION import FILE DATABASE [override] [ignoreMissing] [tables]
		public static void Main(string[] args)
		{
			JsonHelper jsonHelper = new JsonHelper(args[0]);
			if (args[1] == "export")
			{
				File.WriteAllBytes(args[2], jsonHelper.GetJsonFileByte(Argument(args, 3, "all"), Argument(args, 4, "")));
			}
			else
			{
				// Export writes UTF-16LE text: "[exported_tables]:" + tables + ",[end]" before the JSON.
				string file = File.ReadAllText(args[2], Encoding.Unicode);
				string json = file.Substring(file.IndexOf(",[end]") + ",[end]".Length);
				Console.WriteLine(jsonHelper.ImportJsonFile(json, args[3], Argument(args, 4, "N"), Argument(args, 5, "N"), Argument(args, 6, "")));
			}
		}

		private static string Argument(string[] args, int index, string defaultValue)
		{
			return args.Length > index ? args[index] : defaultValue;
		}
	}
}
