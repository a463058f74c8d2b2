/*
 * Holds an update script twice: as its raw non-empty lines and as the commands parsed from them,
 * read from UpdateScript.txt in an update folder. Lines that UpdateCommand.Parse does not
 * recognize stay in Script but add no command. An exception thrown while parsing aborts the whole
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace UpdateServer
{
    class UpdateScript
    {
        public List<String> Script { get; protected set; }
        public List<UpdateCommand> Commands { get; protected set; }
        public UpdateScript()
        {
            Script = new List<string>();
            Commands = new List<UpdateCommand>();
        }
        public UpdateScript(List<UpdateCommand> coms)
        {
            Script = new List<string>();
            Commands = coms;
        }
        /// <summary>
        /// The getter uses the first VersionSetCommand and throws NullReferenceException when there
        /// is none. The setter removes every one of them and appends a single new one at the end of
        /// the list.
        /// </summary>
        public int Version { get { return ((VersionSetCommand)Commands.Find(c => c is VersionSetCommand)).Version; }
            set
            {
                Commands.RemoveAll(c => c is VersionSetCommand);
                Commands.Add(new VersionSetCommand(value));
            }
        }
        public string Signature { get; internal set; }
        public List<FSEntry> ToFlattenedFSEntries()
        {
            try
            {
                return Commands.FindAll(c => c is FSTargetUpdateCommand).Select(c => ((FSTargetUpdateCommand)c).Target).ToList();
            }
            catch { return new List<FSEntry>(); }
        }
        public static UpdateScript Parse(string scriptString, string rootDir)
        {
            UpdateScript updateScript = new UpdateScript();
            updateScript.Script = scriptString.Split(new Char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            foreach (string line in updateScript.Script)
            {
                UpdateCommand uc = UpdateCommand.Parse(line, rootDir);
                if (uc != null) updateScript.Commands.Add(uc);
            }
            return updateScript;
        }
        public static UpdateScript Read(string updateDir)
        {
            return Parse( File.ReadAllText(Path.Combine(updateDir, "UpdateScript.txt")), updateDir);
        }

        public long estimateUpdateSize()
        {
            // Gives the net size: copies add their target's size and deletions subtract it.
            return Commands.Sum(c => c is FSTargetUpdateCommand ? ((FSTargetUpdateCommand)c).UpdateSize() : 0);
        }
    }
}
