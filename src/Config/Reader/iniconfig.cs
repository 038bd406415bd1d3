/*
 * Parses an INI-style text file from a resource into a flat dictionary and serves typed lookups
 * from it. The constructor runs the whole parse once; afterwards the getters only read the
 * dictionary, so the file is never reloaded. Each entry is stored under a lowercased key of the
 * form "[section]name", and every getter lowercases its section and key the same way before
 * looking up, which makes lookups case-insensitive while values keep their case. A missing or
 * unparsable entry yields the caller's fallback.
 */
using CitizenFX.Core.Native;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Config.Reader
{
    public class iniconfig
    {
        /// <summary>
        /// Holds every parsed entry, keyed "[section]name" in lowercase; values are the trimmed
        /// text after the first '=' on the line.
        /// </summary>
        Dictionary<string, string> dict = new Dictionary<string, string>();
        public iniconfig(string resourceName, string file)
        {
            
             
            Read(resourceName, file);
            
        } 

        /// <summary>
        /// Walks the text line by line, tracking the most recent section header. Lines that are
        /// blank, start with ';', or are neither a header nor contain '=' add nothing. If
        /// LoadResourceFile returns null or an empty string, the dictionary stays empty and every
        /// getter returns its fallback.
        /// </summary>
        void Read(string resourceName, string file)
        {
            var configFile = API.LoadResourceFile(resourceName, file);
            

            if (configFile != null && configFile != "")
            {
                using (StringReader reader = new StringReader(configFile))
                {
                    string inputLine = null;
                    // Entries above the first header fall under an empty section, so they are
                    // stored as "[]name".
                    string currentSection = "";

                    while ((inputLine = reader.ReadLine()) != null)
                    {
                        // Trim the line and remove any tabs.
                        inputLine = inputLine.Trim();

                        // If the line is empty
                        if (inputLine.Length == 0)
                        {
                            continue;
                        }
                        // If the line is a comment then ignore it (if not empty or null).
                        if (!string.IsNullOrEmpty(";") && inputLine.StartsWith(";"))
                        {
                            continue;
                        }
                        // If the line is the start of a section.
                        if (inputLine.StartsWith("[") && inputLine.Contains("]"))
                        {                            
                            // Takes the trimmed text between '[' and the first ']'; "[ Settings ]
                            // extra" becomes section "Settings", and anything after ']' is
                            // dropped.
                            currentSection = inputLine.Substring(1, inputLine.IndexOf(']') - 1).Trim();
                            continue;
                        }

                        // If the line has a value, and therefore presumed to contain a key.
                        if (inputLine.Contains("="))
                        {
                            // Split the line on the first '=' character and remove any excess whitespace.
                            string varaibleName = inputLine.Substring(0, inputLine.IndexOf('=')).Trim();
                            // Only the first '=' splits, so "url=a=b" stores name "url" with value
                            // "a=b".
                            string varaibleValue = inputLine.Substring(inputLine.IndexOf('=') + 1).Trim();
                            // Lowercasing here is what lets the lowercased lookups in the getters
                            // match; values are left as written.
                            var nameToAdd = $"[{currentSection}]{varaibleName}".ToLower();

                            // Check to see if the dictionary contains the name and is therefore a duplicate.
                            if (dict.ContainsKey(nameToAdd))
                            {
                                // Prevent duplicate key name.
                                int count = 1;

                                while (true)
                                {
                                    // Repeats get numbered suffixes starting at 2: a second "key"
                                    // in [s] is stored as "[s]key-2", a third as "[s]key-3". The
                                    // getters ask for the exact name, so they return the first
                                    // occurrence unless the suffixed name is requested.
                                    string modifiedName = $"{nameToAdd}-{++count}";

                                    // Check the modified name has not already been used.
                                    if (!dict.ContainsKey(modifiedName))
                                    {
                                        dict.Add(modifiedName, varaibleValue);
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // Add in the key.
                                dict.Add(nameToAdd, varaibleValue);
                            }

                            continue;
                        }
                    }
                }
            }
        }
        
        #region config grab methods
        /// <summary>
        /// Returns the stored text as written, or fallBack when the section/key pair was never
        /// parsed.
        /// </summary>
        public string GetStringValue(string section, string key, string fallBack)
        {
            section = section.ToLower();
            key = key.ToLower();

            if(dict.ContainsKey("[" + section + "]" + key))
            {
                // Found matching key, return value.
                return dict["[" + section + "]" + key];
            }

           return fallBack;
            
            
        }

        public double GetDoubleValue(string section, string key, double fallBack)
        {
            section = section.ToLower();
            key = key.ToLower();

            if (dict.ContainsKey("[" + section + "]" + key))
            {
                double parseValue;                  

                // Parsing uses the invariant culture with NumberStyles.Float, so "1.5" and "2e3"
                // parse regardless of the player's locale, while "1,5" or "1,000" fail and yield
                // fallBack.
                if(double.TryParse(dict["[" + section + "]" + key], NumberStyles.Float, CultureInfo.InvariantCulture, out parseValue))
                { 
                    return parseValue;
                } else
                {
                    return fallBack;
                }
            }

            return fallBack;


        }

        public float GetFloatValue(string section, string key, float fallBack)
        {
            section = section.ToLower();
            key = key.ToLower();

            if (dict.ContainsKey("[" + section + "]" + key))
            {
                float parseValue;

                // Same parsing rules as GetDoubleValue, producing a single-precision result.
                if (float.TryParse(dict["[" + section + "]" + key], NumberStyles.Float, CultureInfo.InvariantCulture, out parseValue))
                {
                    return parseValue;
                }
                else
                {
                    return fallBack;
                }
            }

            return fallBack;


        }

        public int GetIntValue(string section, string key, int fallBack)
        {
            section = section.ToLower();
            key = key.ToLower();

            if (dict.ContainsKey("[" + section + "]" + key))
            {
                int parseValue;

                // Uses the default integer style, so "12" and "-3" parse but "12.0" fails and
                // returns fallBack.
                if (int.TryParse(dict["[" + section + "]" + key], out parseValue))
                {
                    return parseValue;
                }
                else
                {
                    return fallBack;
                }
            }

            return fallBack;


        }

        public bool GetBoolValue(string section, string key, bool fallBack)
        {

            section = section.ToLower();
            key = key.ToLower();

            if (dict.ContainsKey("[" + section + "]" + key))
            {
                bool parseValue;

                // bool.TryParse accepts "true" or "false" in any letter case, so "1" or "yes"
                // return fallBack.
                if (bool.TryParse(dict["[" + section + "]" + key], out parseValue))
                {
                    return parseValue;
                }
                else
                {
                    return fallBack;
                }
            }

            return fallBack;


        }
        #endregion
    }
}
