using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Galbemex.Services.OPGateway.Shared
{
    public static class FilesUtil
    {
        public static void CopyFile(string sourceFile, string destinationFile, bool overwrite)
        {
            File.Copy(sourceFile, destinationFile, overwrite);
        }

        public static void AddDirSecurity(string dirPath, SecurityIdentifier identity, FileSystemRights rights, AccessControlType controlType, bool inherit)
        {
            var inheritance = inherit ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None;
            var security = Directory.GetAccessControl(dirPath);
            security.AddAccessRule(new FileSystemAccessRule(identity, rights, inheritance, PropagationFlags.None, controlType));
            Directory.SetAccessControl(dirPath, security);
        }

        /// <summary>
        /// Inherited rules cannot be removed, so inheritance is cut first (keeping the inherited
        /// rules as explicit ones) and the rule is then removed.
        /// </summary>
        public static void RemoveFileSecurity(string filePath, SecurityIdentifier identity, FileSystemRights rights, AccessControlType controlType)
        {
            var security = File.GetAccessControl(filePath);
            security.SetAccessRuleProtection(true, true);
            File.SetAccessControl(filePath, security);
            security = File.GetAccessControl(filePath);
            security.RemoveAccessRule(new FileSystemAccessRule(identity, rights, controlType));
            File.SetAccessControl(filePath, security);
        }

        public static void WriteStreamFile(string filePath, string text)
        {
            using (var writer = new StreamWriter(filePath, false))
            {
                writer.Write(text);
            }
        }

        public static string ReadStreamFile(string filePath)
        {
            using (var reader = new StreamReader(filePath))
            {
                return reader.ReadToEnd();
            }
        }

        public static byte[] ReadBinaryFile(string filePath)
        {
            return File.ReadAllBytes(filePath);
        }

        /// <summary>
        /// Every line that starts with the prefix (leading blanks ignored) becomes newLine.
        /// </summary>
        public static void ReplaceLineInFile(string linePrefix, string filePath, string newLine)
        {
            var lines = File.ReadAllLines(filePath).Select(line => line.TrimStart().StartsWith(linePrefix, StringComparison.Ordinal) ? newLine : line).ToArray();
            File.WriteAllLines(filePath, lines);
        }

        public static void CopyFolder(string sourceDir, string destinationDir)
        {
            var files = Directory.GetFiles(sourceDir);
            Directory.CreateDirectory(destinationDir);
            foreach (var file in files)
            {
                File.Copy(file, Path.Combine(destinationDir, Path.GetFileName(file)), true);
            }
            foreach (var dir in Directory.GetDirectories(sourceDir))
            {
                CopyFolder(dir, Path.Combine(destinationDir, Path.GetFileName(dir)));
            }
        }

        /// <summary>
        /// False when the folder's access rules are protected from inheritance. Where the platform
        /// has no Windows ACL (Mono on Unix throws PlatformNotSupportedException) nothing is
        /// protected, so the permissions count as inherited.
        /// </summary>
        public static bool HasInheritedPermission(string dirPath)
        {
            try
            {
                return !Directory.GetAccessControl(dirPath).AreAccessRulesProtected;
            }
            catch (PlatformNotSupportedException)
            {
                return true;
            }
        }
    }
}
