/*
 * Models one configuration entry and turns configuration lines into entries. Each line is split on
 * ';' into "key: value" items. A "file" item creates the entry from "name hash flags", and later
 * items on the same line set the version, comparison file, command arguments and source file name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;


namespace Jalmenex.Updater
{
    /// <summary>
    /// Bit flags that can be combined; they are parsed case-insensitively from a comma-separated
    /// list.
    /// </summary>
    [Flags]
    public enum Flags
    {
        None = 0,
        PostExecutable = 1,
        Delete = 1 << 1,
        BreakIfUpdated = 1 << 2
    }

    public sealed class Parameter
    {
        [NonSerialized]
        private int version = -1;

        private string name;
        private string hash;
        private Flags flags;
        [NonSerialized]
        private string error;

        public string SourceFileName { get; set; }
        public string CommandArguments { get; set;}
        private string fileLoaded;

        /// <summary>
        /// Set by Run's completion callback once this entry's download finishes, whether it
        /// succeeded or failed.
        /// </summary>
        public bool IsUpdated { get; set; }

        private string fileComparison;
        public string FileComparison { get { return fileComparison; } set {fileComparison = value; }}

        public int Version { get { return version; } set { version = value; } }

        public Flags Flags
        {
            get { return flags; }
            set { flags = value; }
        }

        /// <summary>
        /// Temporary download path, assigned by Run before the download starts.
        /// </summary>
        public string FileLoaded
        {
            get { return fileLoaded; }
            set { fileLoaded = value; }
        }

        /// <summary>
        /// Stays null on success; on failure, Run's callback stores the failure message here.
        /// </summary>
        public string Error
        {
            get { return error; }
            set { error = value; }
        }

        public string Hash
        {
            get { return hash; }
            set { hash = value; }
        }

        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// "app.exe 0A1B PostExecutable,Delete" gives name app.exe, hash 0A1B and flags 3. With
        /// only "app.exe", the caught index error leaves hash null and flags None; "app.exe 0A1B"
        /// leaves flags None. Extra spaces produce empty tokens, and an unknown flag name throws
        /// ArgumentException from Enum.Parse.
        /// </summary>
        public Parameter(string attr)
        {
            string[] split = attr.Split(' ');
            try
            {
                name = split[0];
                hash = split[1];
                flags = (Flags)Enum.Parse(typeof(Flags), split[2], true);
            }
            catch (System.IndexOutOfRangeException)
            {
            }
        }

        /// <summary>
        /// Counts only positive versions as present, so 0 counts as absent here.
        /// </summary>
        public static bool IsExistVersion(Parameter p)
        {
            return p.Version > 0;
        }

        /// <summary>
        /// Returns the name, which Run's trace messages use.
        /// </summary>
        public override string ToString()
        {
            return name;
        }
    }

    /// <summary>
    /// Анализтор строк конфигурации
    /// </summary>
    internal sealed class AnalyserConfigLines
    {
        private AnalyserConfigLines()
        { }

        /// <summary>
        /// Интерпретирует строки файла конфигурации получая имя, хеш и флаги
        /// </summary>
        internal static void Analysis(IEnumerable<string> lines, IList< Parameter> parameters)
        {
            foreach (string line in lines)
            {
                Parameter currentParameter=null;
                string[] splitsLine = line.Split(';');
                foreach (string item in splitsLine)
                {
                    // Splits only at the first colon, so "SourceFileName: C:\x" keeps "C:\x"
                    // intact.
                    string[] splitsItem = item.Trim().Split(new[] { ':' }, 2);
                    switch(splitsItem[0].ToLower())
                    {
                        case "file":
                            if(splitsItem.Length<2 || String.IsNullOrEmpty(splitsItem[1]))
                                throw new UpdaterException(Jalmenex.Updater.Properties.Resources.String7);
                            currentParameter=new Parameter(splitsItem[1].Trim());
                            break;
                        case "version":
                            if(currentParameter==null)
                                throw new UpdaterException(Jalmenex.Updater.Properties.Resources.String8);
                            // Allows leading whitespace only, so " 5" parses as 5 but trailing
                            // spaces are rejected.
                            currentParameter.Version=Int32.Parse(splitsItem[1], System.Globalization.NumberStyles.AllowLeadingWhite);
                            break;
                        case "filecomparison":
                            if(currentParameter==null)
                                throw new UpdaterException(Jalmenex.Updater.Properties.Resources.String9);
                            currentParameter.FileComparison = splitsItem[1].Trim();
                            break;
                        case "commandarguments":
                            if (currentParameter == null)
                                throw new UpdaterException(Jalmenex.Updater.Properties.Resources.String8);
                            // The "file" item must come earlier on the same line and carry
                            // PostExecutable, so item order matters.
                            if ((currentParameter.Flags & Flags.PostExecutable) == 0)
                                throw new UpdaterException(Jalmenex.Updater.Properties.Resources.String10);
                            currentParameter.CommandArguments = splitsItem[1].Trim();
                            break;
                        case "sourcefilename":
                            if(currentParameter==null)
                                throw new UpdaterException(Jalmenex.Updater.Properties.Resources.String9);
                            currentParameter.SourceFileName = splitsItem[1].Trim();
                            break;
                        default:
                            // Inside the switch, continue moves on to the next item, which skips
                            // unknown keys and blank items.
                            continue;
                    }
                }
                if (currentParameter != null)
                    parameters.Add(currentParameter);
            }
        }
    }
}
