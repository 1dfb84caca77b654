/*
 * Moves proxy connection settings between installer properties, a text file, app config and the
 * process default web proxy. ReadProxyValues returns settings already held in the properties when
 * present. Otherwise it reads them from the install directory through the shared utility, copies
 * them into the properties and can also write a text file. IssuesHelper.GetConnectionSettings
 * reads that file back. Its password is protected with DPAPI for the current user and stored as
 * space-separated decimal bytes. Properties must be set before any method that reads it is called.
 */
using InstallerInterfaces;
using Galbemex.Services.OPGateway.Shared;
using System.Security.Cryptography;
using System;
using System.IO;
using System.Net;
using System.Text;

namespace InstallerShared
{
	public static class HttpProxyHelper
	{
		/// <summary>
		/// Used by every method here except the overload taking properties explicitly,
		/// SaveConnectionSettingsToConfigFile and SetHttpProxyData.
		/// </summary>
		public static InstallerInterfaces.IProperties Properties { get; set; }

		public static ConnectionSettings ReadProxyValues(bool writeProxyForIssues)
		{
			// Any non-empty PROXYISUSED, even "False", means settings were already captured, so
			// they are read back without touching disk.
			if (!String.IsNullOrEmpty(Properties.GetProperty("PROXYISUSED")))
			{
				return GetConnectionSettingsFromProperties();
			}

			string installDir = String.Empty;
			if (!String.IsNullOrEmpty(Properties.GetProperty("INSTALLDIR")))
			{
				installDir = Properties.GetProperty("INSTALLDIR");
			}
			else if (!String.IsNullOrEmpty(Properties.GetOldProperty("INSTALLDIR")))
			{
				installDir = Properties.GetOldProperty("INSTALLDIR");
			}
			// With no install directory in either the current or old properties, there is nowhere
			// to read from and null is returned.
			if (string.IsNullOrEmpty(installDir))
			{
				return null;
			}

			var proxySettings = Galbemex.Services.OPGateway.Utils.HttpProxyHelper.ReadProxyValues(installDir);
			
			// Only settings that were found are copied into the properties and optionally written
			// to the file.
			if (proxySettings != null)
			{ 
				SetConnectionSettings(proxySettings, writeProxyForIssues);
			}
			return proxySettings;
		}

		private static ConnectionSettings GetConnectionSettingsFromProperties()
		{
			// An unparsable value leaves isUsed false, so the proxy is treated as unused.
			bool.TryParse(Properties.GetProperty("PROXYISUSED"), out var isUsed);
			var connectionSettings = new ConnectionSettings
			{
				UseProxy = isUsed,
				Ip = Properties.GetProperty("PROXYIP"),
				Port = Properties.GetProperty("PROXYPORT"),
				User = Properties.GetProperty("PROXYUSER"),
				Password = Properties.GetProperty("PROXYPASSWORD"),
				PasswordEncrypted = Properties.GetProperty("PROXYPASSWORDENCRYPTED")
			};
			return connectionSettings;
		}
		
		public static void SetConnectionSettings(ConnectionSettings proxySettings, bool writeProxyForIssues)
		{
			SetConnectionSettingsToProperties(proxySettings);
			if (writeProxyForIssues)
			{
				SetConnectionSettingsForIssues();
			}
		}

		/// <summary>
		/// Writes every field, including the plain password; UseProxy is stored as "True" or
		/// "False", which bool.TryParse reads back.
		/// </summary>
		public static void SetConnectionSettingsToProperties(ConnectionSettings connectionSettings, InstallerInterfaces.IProperties properties)
		{
			if (connectionSettings == null) throw new System.ArgumentNullException("connectionSettings");
			if (properties == null) throw new System.ArgumentNullException("properties");

			properties.SetProperty("PROXYISUSED", connectionSettings.UseProxy.ToString());
			properties.SetProperty("PROXYIP", connectionSettings.Ip);
			properties.SetProperty("PROXYPORT", connectionSettings.Port);
			properties.SetProperty("PROXYUSER", connectionSettings.User);
			properties.SetProperty("PROXYPASSWORD", connectionSettings.Password);
			properties.SetProperty("PROXYPASSWORDENCRYPTED", connectionSettings.PasswordEncrypted);
		}

		private static void SetConnectionSettingsToProperties(ConnectionSettings connectionSettings)
		{
			SetConnectionSettingsToProperties(connectionSettings, Properties);
		}

		private static void SetConnectionSettingsForIssues()
		{
			// IssuesHelper.GetConnectionSettings reads this same path, and the line order here
			// (used flag, ip, port, user, password) must match the indices read there.
			string fileName = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Galbemex\\Galbemex Installer\\opgConfigFilePath.txt";

			// Reads the password from the properties, so SetConnectionSettingsToProperties has to
			// run before this, as SetConnectionSettings does.
			var password = EncryptProxyPasswordForIssue(Properties.GetProperty("PROXYPASSWORD"));

			var lines = new string[] { Properties.GetProperty("PROXYISUSED"), Properties.GetProperty("PROXYIP"),
			Properties.GetProperty("PROXYPORT"), Properties.GetProperty("PROXYUSER"), password };
			System.IO.File.WriteAllLines(fileName , lines, System.Text.Encoding.UTF8);
		}

		/// <summary>
		/// Protects the UTF-8 bytes with DPAPI under CurrentUser plus the shared entropy and writes
		/// each byte in decimal, e.g. bytes 1, 0, 255 become "1 0 255"; a null or empty password
		/// gives an empty string.
		/// </summary>
		private static string EncryptProxyPasswordForIssue(string plainTextPassword)
		{
			var encryptedPassword = new StringBuilder();

			if (!string.IsNullOrEmpty(plainTextPassword))
			{
				var encryptedBytes = ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(plainTextPassword),
					Galbemex.Services.OPGateway.Utils.HttpProxyHelper.AditionalEntropy, DataProtectionScope.CurrentUser);
				foreach (var someByte in encryptedBytes)
				{
					encryptedPassword.Append(someByte).Append(" ");
				}
			}

			return encryptedPassword.ToString().TrimEnd();
		}
		/// <summary>
		/// Only non-null fields are overwritten, and only the encrypted password is written, never
		/// the plain one; null settings save the config unchanged.
		/// </summary>
		public static void SaveConnectionSettingsToConfigFile(ConnectionSettings connectionSettings, string configFilePath)
		{
			var config = ConfigUtil.MapConfigFile(configFilePath);

			if (connectionSettings != null)
			{
				config.AppSettings.Settings["PROXYISUSED"].Value = connectionSettings.UseProxy.ToString();
				if(connectionSettings.Ip != null)
				{
					config.AppSettings.Settings["PROXYIP"].Value = connectionSettings.Ip;
				}
				if(connectionSettings.Port != null)
				{
					config.AppSettings.Settings["PROXYPORT"].Value = connectionSettings.Port;
				}
				if(connectionSettings.User != null)
				{
					config.AppSettings.Settings["PROXYUSER"].Value = connectionSettings.User;
				}
				if(connectionSettings.PasswordEncrypted != null)
				{
					config.AppSettings.Settings["PROXYPASSWORDENCRYPTED"].Value = connectionSettings.PasswordEncrypted;
				}
			}

			config.Save();
		}

		/// <summary>
		/// Sets a process-wide default proxy only when the proxy is enabled with non-empty ip and
		/// port, e.g. "host" and "8080" give "host:8080"; otherwise the default proxy is cleared to
		/// null.
		/// </summary>
		public static void SetHttpProxyData(ConnectionSettings connectionSettings)
		{
			if (connectionSettings != null && connectionSettings.UseProxy && (!string.IsNullOrEmpty(connectionSettings.Ip)) && (!string.IsNullOrEmpty(connectionSettings.Port)))
			{
				WebProxy proxy;

				if (string.IsNullOrEmpty(connectionSettings.Port))
				{
					proxy = new WebProxy(connectionSettings.Ip);
				}
				else
				{
					proxy = new WebProxy(string.Format("{0}:{1}", connectionSettings.Ip, connectionSettings.Port));
				}

				// A user with a password, or a user alone with an empty password, becomes the
				// credential; with no user, no credentials are set.
				if (!string.IsNullOrEmpty(connectionSettings.User) && !string.IsNullOrEmpty(connectionSettings.Password))
				{
					proxy.Credentials = new NetworkCredential(connectionSettings.User, connectionSettings.Password);
				}
				else if (!string.IsNullOrEmpty(connectionSettings.User))
				{
					proxy.Credentials = new NetworkCredential(connectionSettings.User, string.Empty);
				}

				// Requests to local addresses skip the proxy.
				proxy.BypassProxyOnLocal = true;

				WebRequest.DefaultWebProxy = proxy;
			}
			else
			{
				WebRequest.DefaultWebProxy = null;
			}
		}
	}
}
