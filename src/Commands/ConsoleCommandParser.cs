using System;
using System.Collections.Generic;
using System.Text;

namespace Dornenor.Commands
{
    /// <summary>
    /// Splits a console line into words at spaces. Double quotes keep spaces inside one word and
    /// a backslash takes the next character as it is, so /sendMail bob "hello there" gives three
    /// words. The first word keeps the console token.
    /// </summary>
    public static class ConsoleCommandParser
    {
        public static string[] Parse(string line)
        {
            if (line == null) throw new ArgumentNullException("line");

            var words = new List<string>();
            var word = new StringBuilder();
            var inWord = false;
            var quoted = false;
            for (var i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (c == '\\')
                {
                    if (i + 1 >= line.Length) throw new FormatException("The command ends with an escape character.");
                    word.Append(line[++i]);
                    inWord = true;
                }
                else if (c == '"')
                {
                    quoted = !quoted;
                    inWord = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (inWord)
                    {
                        words.Add(word.ToString());
                        word.Clear();
                        inWord = false;
                    }
                }
                else
                {
                    word.Append(c);
                    inWord = true;
                }
            }
            if (quoted) throw new FormatException("The command has a quote that is not closed.");
            if (inWord) words.Add(word.ToString());
            if (words.Count == 0) throw new FormatException("The command is empty.");
            return words.ToArray();
        }
    }
}
