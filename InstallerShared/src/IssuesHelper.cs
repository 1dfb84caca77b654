/*
 * Rebuilds proxy settings from the text file written by HttpProxyHelper, whose lines are read in
 * order as used flag, ip, port, user and password. The password line reverses that encoding: it
 * parses decimal bytes and unprotects them with DPAPI under the current user and the same entropy.
 * A missing file yields default ConnectionSettings.
 */
using Galbemex.Services.OPGateway.Shared;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace InstallerShared
{
    public static class IssuesHelper
    {
        public static ConnectionSettings GetConnectionSettings()
        {
            String fileName = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Galbemex\\Galbemex Installer\\opgConfigFilePath.txt";

            // if file does not exist, we should not use proxy
            if (File.Exists(fileName))
            {
                var linesFromFile = System.IO.File.ReadAllLines(fileName, System.Text.Encoding.UTF8);

                var connectionSettings = new ConnectionSettings
                {
                    UseProxy = Boolean.Parse(linesFromFile[0]),
                    Ip = linesFromFile[1],
                    Port = linesFromFile[2],
                    User = linesFromFile[3]
                };
                if (!string.IsNullOrEmpty(linesFromFile[4]))
                {
                    connectionSettings.Password = linesFromFile[4];
                    // "1 0 255" splits into the bytes 1, 0 and 255, and extra spaces are dropped.
                    string[] passwordAsStrings = linesFromFile[4].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    var passwordAsBytes = new byte[passwordAsStrings.Length];
                    for (var i = 0; i < passwordAsStrings.Length; i++)
                    {
                        passwordAsBytes[i] = byte.Parse(passwordAsStrings[i]);
                    }
                    // Decrypting under CurrentUser scope works only for the same Windows user who
                    // protected the data; otherwise Unprotect throws.
                    var decryptedBytes = ProtectedData.Unprotect(passwordAsBytes, Galbemex.Services.OPGateway.Utils.HttpProxyHelper.AditionalEntropy, DataProtectionScope.CurrentUser);
                    connectionSettings.Password = Encoding.UTF8.GetString(decryptedBytes);
                }
                return connectionSettings;
            }
            return new ConnectionSettings();
        }
    }
}
