/*
 * Maps trimmed strings to values using wildcard patterns read from a text file in the running
 * process's executable folder. Read builds the table, so it must run before Lookup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace RVTFabExchange.Export
{
	class LookupFile
	{
		private string fileName;
		private StreamReader streamReader;
		Dictionary<string, string> lookupTable;

		public LookupFile(string FileName)
		{
			fileName = Process.GetCurrentProcess().MainModule.FileName;
			fileName = Path.GetDirectoryName(fileName);
			fileName = Path.Combine(fileName, FileName);
		}

		public string Lookup(string mString)
		{
			// Leading and trailing whitespace is removed before matching; a null input throws.
			mString = mString.Trim();

			foreach (KeyValuePair<string, string> kvp in lookupTable)
			{
				try
				{
					// Returns the value of the first pattern found to match during enumeration, or
					// null if none matches.
					Match match = Regex.Match(mString, kvp.Key);
					if (match.Success)
					{
						return kvp.Value;
					}
				}
				catch (System.ArgumentException)
				{
				}
			}
			return null;
		}

		public bool Read()
		{
			using (streamReader = new StreamReader(fileName))
			{
				String line;

				lookupTable = new Dictionary<string, string>();

				while ((line = streamReader.ReadLine()) != null)
				{
					int index = line.IndexOf(":");
					if (index != -1)
					{
						string left = line.Substring(0, index);
						string right = line.Substring(index + 1);
						// The key is trimmed and escaped, then * becomes .* and ? becomes .,
						// anchored at both ends, so "PIPE*" becomes "^PIPE.*$". Only the first
						// colon splits a line, and a repeated pattern keeps its first value.
						left = "^" + Regex.Escape(left.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
						if (!lookupTable.ContainsKey(left))
						{
							lookupTable.Add(left, right.Trim());
						}
					}
				}
			}
			return true;
		}
	}
}
