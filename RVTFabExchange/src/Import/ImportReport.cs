/*
 * Keeps the report as a list of lines plus separate warning and error counters; ToString joins the
 * lines and appends the totals. Indentation shows the level: headings as given, items indented two
 * spaces, notes, warnings and errors four. The item overloads prefix the message with the quoted
 * item name and then call the plain overloads, so the same assertion rule and counting apply to
 * both.
 */
using System.Collections.Generic;
using System.Text;

namespace RVTFabExchange.Import
{
    /// <summary>
    /// The import report: headings, imported items, notes, warnings and errors, in the order they
    /// occurred. In every Add... call with a bool, the bool is an assertion: the message is kept
    /// only when it is false.
    /// </summary>
    internal class ImportReport
    {
        private readonly List<string> lines = new List<string>();
        private int warnings;
        private int errors;

        public void AddNewItem(string text)
        {
            // Added unconditionally and without indent, so it heads the lines that follow it.
            lines.Add(text);
        }

        public void Add(ImpItem impItem)
        {
            // Family is read from the shared mapping dictionary; for an unmapped item it is null,
            // which concatenates as empty, giving "Name -> ".
            lines.Add("  " + impItem.Name + " -> " + impItem.Family);
        }

        public void Add(bool ok, string message)
        {
            // Notes are not counted in either total.
            if (!ok)
                lines.Add("    " + message);
        }

        public void Add(bool ok, ImpItem impItem, string message)
        {
            Add(ok, ItemText(impItem, message));
        }

        public void AddWarning(bool ok, string message)
        {
            if (!ok)
            {
                warnings++;
                lines.Add("    Warning: " + message);
            }
        }

        public void AddWarning(bool ok, ImpItem impItem, string message)
        {
            AddWarning(ok, ItemText(impItem, message));
        }

        public void AddError(bool ok, string message)
        {
            if (!ok)
            {
                errors++;
                lines.Add("    Error: " + message);
            }
        }

        public void AddError(bool ok, ImpItem impItem, string message)
        {
            AddError(ok, ItemText(impItem, message));
        }

        public override string ToString()
        {
            StringBuilder text = new StringBuilder();
            foreach (string line in lines)
                text.AppendLine(line);
            // Two warnings and no errors end the report with "2 warning(s), 0 error(s)."; this
            // last line gets no newline.
            text.AppendFormat("{0} warning(s), {1} error(s).", warnings, errors);
            return text.ToString();
        }

        private static string ItemText(ImpItem impItem, string message)
        {
            // Item "Elbow" with message "no family" gives "'Elbow': no family", which AddWarning
            // turns into "    Warning: 'Elbow': no family".
            return "'" + impItem.Name + "': " + message;
        }
    }
}
