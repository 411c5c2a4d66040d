/*
 * Maps command-line words onto a target object's properties by reflection. Parse re-splits the raw
 * line with Split and walks the words from the second one onward. Words that are not switches
 * collect as parameters. Each switch name is looked up among the target's bool and string
 * properties through their switch and alias attributes. Parse returns false at the first unknown
 * switch or unparsable bool, before Parameters is assigned, so Parameters keeps its earlier value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace ZalteTra
{
    /**
        Parses a command line into the properties of an object marked with
        CommandLineSwitch or CommandLineAlias; the words left over are the parameters.
        A bool switch stands alone; a string switch takes its value after ':' or '=',
        or else the next word that is no switch.
    */
    public class Parser
    {
        private string m_strCommandLine;
        private object m_target;
        /// <summary>
        /// Empty, not null, until a Parse succeeds.
        /// </summary>
        private string[] m_parameters = new string[0];

        public Parser(string strCommandLine, object target)
        {
            m_strCommandLine = strCommandLine;
            m_target = target;
        }

        public string[] Parameters
        {
            get { return m_parameters; }
        }

        public bool Parse()
        {
            List<string> words = Split(m_strCommandLine);
            List<string> parameters = new List<string>();

            // the first word is the program's own path
            for (int i = 1; i < words.Count; i++)
            {
                string word = words[i];
                if (!IsSwitch(word))
                {
                    parameters.Add(word);
                    continue;
                }

                // All leading dashes are removed, so "-x", "--x" and "---x" name the same switch.
                string name = word.TrimStart('-');
                string value = null;
                // The first ':' or '=' splits off an inline value, and any later separators stay
                // in the value. For example, "-file:C:\a=b" gives the name "file" and the value
                // "C:\a=b".
                int iSep = name.IndexOfAny(new char[] { ':', '=' });
                if (iSep >= 0)
                {
                    value = name.Substring(iSep + 1);
                    name = name.Substring(0, iSep);
                }

                // Both kinds are looked up because one name may be declared on both a bool and a
                // string property.
                PropertyInfo boolProperty = FindProperty(name, typeof(bool));
                PropertyInfo stringProperty = FindProperty(name, typeof(string));
                if (boolProperty == null && stringProperty == null)
                {
                    return false;
                }

                // When both kinds match, "-x" sets the bool and "-x:val" sets the string.
                if (value == null && boolProperty != null)
                {
                    SetValue(boolProperty, true);
                }
                else if (stringProperty != null)
                {
                    // With no inline value, the next word is taken unless it is itself a switch.
                    // So "-out -v" sets out to the empty string and then handles -v.
                    if (value == null)
                    {
                        value = string.Empty;
                        if (i + 1 < words.Count && !IsSwitch(words[i + 1]))
                        {
                            value = words[++i];
                        }
                    }
                    SetValue(stringProperty, value);
                }
                else
                {
                    bool bValue;
                    // Only a bool property matched here and a value was given. "-v:true" and
                    // "-v=False" parse, while "-v:yes" makes Parse fail.
                    if (!bool.TryParse(value, out bValue))
                    {
                        return false;
                    }
                    SetValue(boolProperty, bValue);
                }
            }

            m_parameters = parameters.ToArray();
            return true;
        }

        private static bool IsSwitch(string word)
        {
            // A lone "-" is not a switch and becomes a parameter. Any longer word starting with
            // '-' counts as a switch, "-5" included.
            return word.Length > 1 && word[0] == '-';
        }

        private PropertyInfo FindProperty(string name, Type type)
        {
            // Only public properties are searched, and the property type must match exactly.
            foreach (PropertyInfo pi in m_target.GetType().GetProperties())
            {
                if (pi.PropertyType != type)
                {
                    continue;
                }
                // On each property, switch names are checked before aliases. A name shared across
                // properties resolves to whichever property reflection lists first.
                foreach (CommandLineSwitchAttribute attr in pi.GetCustomAttributes(typeof(CommandLineSwitchAttribute), false))
                {
                    if (attr.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        return pi;
                    }
                }
                foreach (CommandLineAliasAttribute attr in pi.GetCustomAttributes(typeof(CommandLineAliasAttribute), false))
                {
                    if (attr.Alias.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        return pi;
                    }
                }
            }
            return null;
        }

        private void SetValue(PropertyInfo pi, object value)
        {
            // A matched property with no setter is left unchanged, and Parse still returns true.
            if (pi.CanWrite)
            {
                pi.SetValue(m_target, value, null);
            }
        }

        // Splits at blanks outside double quotes; a quoted value keeps its spaces
        private static List<string> Split(string strCommandLine)
        {
            List<string> words = new List<string>();
            StringBuilder word = new StringBuilder();
            // bWord records that a word has started. An empty pair of quotes therefore still gives
            // an empty word, while a run of blanks gives none.
            bool bQuoted = false, bWord = false;
            for (int i = 0; i < strCommandLine.Length; i++)
            {
                char c = strCommandLine[i];
                // A backslash right before a quote gives a literal quote and does not toggle
                // quoting. Other backslashes are kept, so a path such as C:\dir passes through
                // unchanged.
                if (c == '\\' && i + 1 < strCommandLine.Length && strCommandLine[i + 1] == '"')
                {
                    word.Append('"');
                    bWord = true;
                    i++;
                }
                else if (c == '"')
                {
                    // The quote characters themselves are dropped, so "a b"c becomes the single
                    // word a bc.
                    bQuoted = !bQuoted;
                    bWord = true;
                }
                else if (char.IsWhiteSpace(c) && !bQuoted)
                {
                    if (bWord)
                    {
                        words.Add(word.ToString());
                    }
                    word.Length = 0;
                    bWord = false;
                }
                else
                {
                    word.Append(c);
                    bWord = true;
                }
            }
            // Flushes the last word, which has no trailing blank. An unclosed quote simply runs to
            // the end of the line.
            if (bWord)
            {
                words.Add(word.ToString());
            }
            return words;
        }
    }
}
