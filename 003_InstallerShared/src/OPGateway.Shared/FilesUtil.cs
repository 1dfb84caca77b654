using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Galbemex.Services.OPGateway.Shared
{
    public static class FilesUtil
    {
        public static void CopyFile(string sourceFile, string destinationFile, bool overwrite) { throw new NotImplementedException(); }
        public static void AddDirSecurity(string dirPath, SecurityIdentifier identity, FileSystemRights rights, AccessControlType controlType, bool inherit) { throw new NotImplementedException(); }
        public static void RemoveFileSecurity(string filePath, SecurityIdentifier identity, FileSystemRights rights, AccessControlType controlType) { throw new NotImplementedException(); }
        public static void WriteStreamFile(string filePath, string text) { throw new NotImplementedException(); }
        public static string ReadStreamFile(string filePath) { throw new NotImplementedException(); }
        public static byte[] ReadBinaryFile(string filePath) { throw new NotImplementedException(); }
        public static void ReplaceLineInFile(string linePrefix, string filePath, string newLine) { throw new NotImplementedException(); }
        public static void CopyFolder(string sourceDir, string destinationDir) { throw new NotImplementedException(); }
        public static bool HasInheritedPermission(string dirPath) { throw new NotImplementedException(); }
    }
}
