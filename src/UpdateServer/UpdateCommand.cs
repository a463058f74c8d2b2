/*
 * Turns one update-script line into a command object and back, and carries each command out
 * against a target folder. UpdateCommand.Parse picks a subclass from the line's first word and
 * resolves every path through CombineInside, so it stays inside the update folder. Each subclass's
 * ToString writes the same line form back, and Serialize returns it. FSTargetUpdateCommand
 * subclasses keep an FSEntry Target whose RelativePath ExecuteUpdate joins to sourceRoot or
 * targetRoot. The execute and dshortcut commands hash the file already in targetRoot, so they only
 * act after a matching copy has run.
 */
using System;
using System.IO;
using IWshRuntimeLibrary;
using System.Diagnostics;

namespace UpdateServer
{
    public class UpdateCommand
    {
        /// <summary>
        /// The first split keeps at most two parts, so sp[1] is the whole rest of the line, spaces
        /// included. Branches that need more fields split again with a larger count, which keeps
        /// the path as the last, unsplit field. Keywords match case-insensitively. An unknown
        /// keyword returns null and the caller skips the line. A keyword with nothing after it
        /// makes sp[1] throw IndexOutOfRangeException.
        /// </summary>
        internal static UpdateCommand Parse(string line, string rootDir)
        {
            var sp = line.Split(new Char[] { ' ', '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (sp[0].ToLower() == "rmdir")
                return new DeleteDirectoryCommand(new DirectoryItem(CombineInside(rootDir, sp[1]), sp[1]));
            else if (sp[0].ToLower() == "rmfile")
            {
                // For example, "rmfile 0a1b tools/old file.dll" gives rmfile, 0a1b and "tools/old
                // file.dll". The hash is only recorded here; deleting never checks it.
                sp = line.Split(new Char[] { ' ', '=' }, 3, StringSplitOptions.RemoveEmptyEntries);
                FileItem item = new FileItem(CombineInside(rootDir, sp[2]), sp[2]);
                item.MD5 = sp[1];
                return new DeleteFileCommand(item);
            }
            else if (sp[0].ToLower() == "dshortcut")
            {
                // The fields are hash, encoded shortcut name and path. Nouns.Equal and Nouns.Space
                // are turned back into "=" and " ", which undoes the encoding done in ToString,
                // because a raw space or "=" would split the name.
                sp = line.Split(new Char[] { ' ', '=' }, 4, StringSplitOptions.RemoveEmptyEntries);
                FileItem item = new FileItem(CombineInside(rootDir, sp[3]), sp[3]);
                item.MD5 = sp[1];
                return new MakeDesktopShortcutCommand(item, sp[2].Replace(Nouns.Equal, "=").Replace(Nouns.Space, " "));
            }
            else if (sp[0].ToLower() == "copy")
            {
                sp = sp[1].Split(new Char[] { ' ', '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
                FileItem item = new FileItem(CombineInside(rootDir, sp[1]), sp[1]);
                // The declared hash must equal FileItem's MD5 for the file found under rootDir,
                // compared case-sensitively. A mismatch throws, which aborts parsing of the whole
                // script.
                if (item.MD5 != sp[0]) throw new Exception("Mismatching MD5");
                return new UpdateOrCopyCommand(item);
            }
            else if (sp[0].ToLower().StartsWith("execute"))
            {
                // The fields after the keyword are type, platform, admin or user, hash and path,
                // as in "execute Installation x64 admin 9f3c setup/run me.exe". Any keyword that
                // starts with "execute" is accepted.
                sp = sp[1].Split(new Char[] { ' ', '=' }, 5, StringSplitOptions.RemoveEmptyEntries);
                FSEntry entry = null;
                // A hash field of "URL" marks a web address. The last field is then the address
                // itself and is not resolved against rootDir.
                if (sp[3] == "URL") entry = new URLItem(sp[4]);
                else entry = new FileItem(CombineInside(rootDir, sp[4]), sp[4]);
                entry.MD5 = sp[3];
                // Only the word "admin" requests elevation. Unrecognized type words fall back to
                // Default, and any platform word other than "any" or "x64" becomes x86.
                return new ExecuteFileCommand(entry, sp[2].ToLower() == "admin",
                    sp[0].ToLower() == "open" ? ExecuteFileCommand.ExeType.Open : sp[0].ToLower() == "installation" ? ExecuteFileCommand.ExeType.Installation : sp[0].ToLower() == "url" ? ExecuteFileCommand.ExeType.URL : ExecuteFileCommand.ExeType.Default,
                    sp[1].ToLower() == "any" ? ExecuteFileCommand.Platform.Any : sp[1].ToLower() == "x64" ? ExecuteFileCommand.Platform.x64 : ExecuteFileCommand.Platform.x86);
            }
            else if (sp[0].ToLower() == "mkdir")
                return new MakeDirectoryCommand(new DirectoryItem(CombineInside(rootDir, sp[1]), sp[1]));
            else if (sp[0].ToLower() == "version")
                return new VersionSetCommand(Int32.Parse(sp[1]));
            else
            {
                return null;
            }
        }

        private static string CombineInside(string rootDir, string relativePath)
        {
            string baseDir = Path.GetFullPath(Path.Combine(rootDir, "."));
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseDir += Path.DirectorySeparatorChar;
            string combined = Path.Combine(rootDir, relativePath);
            if (Path.IsPathRooted(relativePath) || !Path.GetFullPath(combined).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new Exception("Path outside of the update folder: " + relativePath);
            return combined;
        }

        public string Serialize()
        {
            return this.ToString();
        }
        /// <summary>
        /// MakeDesktopShortcutCommand only adds a one-argument overload, so calling this
        /// two-argument form on it reaches this method and throws.
        /// </summary>
        public virtual void ExecuteUpdate(string sourceRoot, string targetRoot)
        {
            throw new NotSupportedException();
        }
    }
    public class FSTargetUpdateCommand : UpdateCommand
    {
        public FSEntry Target { get; set; }
        /// <summary>
        /// This value is the command's share of the net size change that
        /// UpdateScript.estimateUpdateSize adds up.
        /// </summary>
        public virtual long UpdateSize()
        {
            return 0;
        }
    }
    public class VersionSetCommand : UpdateCommand
    {
        public int Version { get; protected set; }
        public VersionSetCommand(int version)
        {
            Version = version;
        }
        public override string ToString()
        {
            return "Version = " + Version;
        }
        /// <summary>
        /// The version is only recorded in the script; applying it changes no files.
        /// </summary>
        public override void ExecuteUpdate(string sourceRoot, string targetRoot)
        {
            //doNothing
        }
    }
    public class DeleteDirectoryCommand : FSTargetUpdateCommand
    {
        public DeleteDirectoryCommand(FSEntry entry)
        {
            Target = entry;
        }
        public override long UpdateSize()
        {
            // The size is negated so that a removal lowers the summed estimate.
            return -Target.getSize();
        }
        public override string ToString()
        {
            return "rmdir " + Target.RelativePath;
        }
        public override void ExecuteUpdate(string sourceRoot, string targetRoot)
        {
            // The directory is deleted recursively under targetRoot, and Directory.Delete throws
            // if the folder does not exist.
            Directory.Delete(Path.Combine(targetRoot, Target.RelativePath), true);
        }
    }
    public class DeleteFileCommand : FSTargetUpdateCommand
    {
        public DeleteFileCommand(FSEntry entry)
        {
            Target = entry;
        }
        public override long UpdateSize()
        {
            return -Target.getSize();
        }
        public override string ToString()
        {
            return "rmfile " + Target.MD5 + " " + Target.RelativePath;
        }
        public override void ExecuteUpdate(string sourceRoot, string targetRoot)
        {
            // File.Delete does not fail when the file is already missing.
            File.Delete(Path.Combine(targetRoot, Target.RelativePath));
        }
    }
    public class MakeDesktopShortcutCommand : FSTargetUpdateCommand
    {
        public MakeDesktopShortcutCommand(FSEntry entry, string shortcutName)
        {
            Target = entry;
            ShortcutName = shortcutName;
        }
        public override long UpdateSize()
        {
            return 0;
        }

        public string ShortcutName { get; private set; }
        public override string ToString()
        {
            return "dshortcut " + Target.MD5 + " " + ShortcutName.Replace(" ", Nouns.Space).Replace("=", Nouns.Equal) + " " + Target.RelativePath;
        }
        public bool RunAsAdmin { get; private set; }
        private string CreateShortcut(string targetRoot)
        {
            // Builds <Desktop>/<ShortcutName>.lnk with the name as its description and the
            // installed file as its target, then returns the shortcut's full path.
            WshShell shell = new WshShell();
            string shortcutAddress = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), ShortcutName + ".lnk");
            IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutAddress);
            shortcut.Description = ShortcutName;
            shortcut.TargetPath = Path.Combine(targetRoot, Target.RelativePath);
            shortcut.Save();
            return shortcutAddress;
        }
        public string ExecuteUpdate(string targetRoot)
        {
            // Returns null and makes no shortcut unless the installed file matches. The computed
            // hash is lowercased and compared with Target.MD5 exactly as stored, so the stored
            // hash has to be lowercase to match.
            var checksum = CommonFunctions.ComputeFileHashString(Path.Combine(targetRoot, Target.RelativePath)).ToLower();
            if (checksum != Target.MD5) return null;
            return CreateShortcut(targetRoot);
        }
    }
    public class ExecuteFileCommand : FSTargetUpdateCommand
    {
        public enum ExeType { Default, Installation, Open, URL };
        public enum Platform { Any, x64, x86 };
        public ExeType ExecutionType { get; private set; }
        public Platform PlatformType { get; private set; }
        public ExecuteFileCommand(FSEntry entry, bool runAsAdmin, ExeType eType, Platform platform)
        {
            Target = entry;
            RunAsAdmin = runAsAdmin;
            ExecutionType = eType;
            PlatformType = platform;
        }
        public override long UpdateSize()
        {
            return 0;
        }
        public override string ToString()
        {
            return "execute " + ExecutionType.ToString() + " " + PlatformType.ToString() + (RunAsAdmin ? " admin " : " user ") + Target.MD5+" "+Target.RelativePath;
        }
        public bool RunAsAdmin { get; private set; }
        public override void ExecuteUpdate(string sourceRoot, string targetRoot)
        {
            // A file runs only if its hash under targetRoot matches Target.MD5, with both sides
            // lowercased. On a mismatch the command returns and does nothing. URL targets have no
            // file to hash, so they skip this check.
            if (!(Target is URLItem))
            {
                var checksum = CommonFunctions.ComputeFileHashString(Path.Combine(targetRoot, Target.RelativePath)).ToLower();
                if (checksum != Target.MD5.ToLower()) return;
            }
            //open url
            if (ExecutionType == ExeType.Open)
            {
                // Passes the quoted URL or path to explorer.exe, which opens it with its
                // associated program. The returned Process, if there is one, is disposed at once
                // without waiting for it.
                if (Target is URLItem)
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + Target.AbsolutePath + "\"")?.Dispose();
                else
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + Path.Combine(targetRoot, Target.RelativePath) + "\"")?.Dispose();
            }
            else
            {
                // x64 entries run only when CommonFunctions.InternalCheckIsWow64 returns true. x86
                // entries run only when it returns false. Any always runs.
                if (PlatformType == Platform.x64)
                    if (!CommonFunctions.InternalCheckIsWow64()) return;
                if (PlatformType == Platform.x86)
                    if (CommonFunctions.InternalCheckIsWow64()) return;

                Process p = new System.Diagnostics.Process();
                p.StartInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(targetRoot, Target.RelativePath));
                // The runas verb, which asks Windows for elevation, takes effect only with
                // UseShellExecute set.
                p.StartInfo.UseShellExecute = true;
                if (RunAsAdmin)
                {
                    p.StartInfo.Verb = "runas";
                }
                p.Start();
                // Installation blocks until the started process exits, so later commands wait for
                // it. The other types return right after the process starts.
                if (ExecutionType == ExeType.Installation)
                    p.WaitForExit();
                p.Dispose();
            }
        }
    }
    public class UpdateOrCopyCommand : FSTargetUpdateCommand
    {
        public UpdateOrCopyCommand(FSEntry target)
        {
            Target = target;
        }
        public override long UpdateSize()
        {
            return Target.getSize();
        }
        public override string ToString()
        {
            return "copy " + Target.MD5 + " " + Target.RelativePath;
        }
        public override void ExecuteUpdate(string sourceRoot, string targetRoot)
        {
            // The parent folder is created first because File.Copy does not create directories.
            // The copy then overwrites any existing file.
            if (!Directory.Exists(Path.GetDirectoryName(Path.Combine(targetRoot, Target.RelativePath))))
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(targetRoot, Target.RelativePath)));
            File.Copy(Path.Combine(sourceRoot, Target.RelativePath), Path.Combine(targetRoot, Target.RelativePath),true);
        }
    }
    public class MakeDirectoryCommand : FSTargetUpdateCommand
    {
        public MakeDirectoryCommand(FSEntry target)
        {
            Target = target;
        }
        public override string ToString()
        {
            return "mkdir " + Target.RelativePath;
        }
        public override void ExecuteUpdate(string sourceRoot, string targetRoot)
        {
            // An existing folder is left as it is. UpdateSize stays at the base value of 0.
            if (!Directory.Exists(Path.Combine(targetRoot, Target.RelativePath)))
                Directory.CreateDirectory(Path.Combine(targetRoot, Target.RelativePath));
        }
    }
}
