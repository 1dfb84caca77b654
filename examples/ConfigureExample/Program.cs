using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Galbemex.Services.MGOPGCommon.Shared.Exceptions;
using Galbemex.Services.OPGateway.Shared;
using InstallerShared;

namespace ConfigureExample
{
    /// <summary>
    /// What an installer does with the library: sign in and list the customers, then configure a gateway
    /// instance folder for one of them (the given one, or the first).
    /// Usage: ConfigureExample.exe instanceFolder email password [licenceKey] [customerId]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: ConfigureExample.exe instanceFolder email password [licenceKey] [customerId]");
                return 2;
            }
            string folder = Path.GetFullPath(args[0]);
            string installerConfig = Path.Combine(folder, Constants.OPG_INSTALLER_CONFIG_NAME);
            if (!File.Exists(installerConfig))
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constants.OPG_INSTALLER_CONFIG_NAME), installerConfig);
            }
            string licenceKey = args.Length > 3 ? args[3] : string.Empty;
            ConfigureVcg configure = new ConfigureVcg();
            try
            {
                List<ODPCustomer> customers = configure.GetCustomers(
                    new VCGGetCustomersRequest { UserName = args[1], Password = args[2], LicenseKey = licenceKey }, folder);
                Console.WriteLine("Customers: " + string.Join(", ", customers.Select(c => c.Id)));

                long customerId = args.Length > 4 ? long.Parse(args[4]) : customers[0].Id;
                configure.Configure(new VCGConfigurationRequest { UserName = args[1], Password = args[2], LicenseKey = licenceKey, ODPCustomerID = customerId }, folder);

                XmlDocument config = new XmlDocument();
                config.Load(Path.Combine(folder, "Galbemex.Services.OPGateway.OPGatewayService.exe.Config"));
                foreach (string key in new[] { "OPGID", "remote_port", "server" })
                {
                    Console.WriteLine(key + " = " + config.SelectSingleNode("/configuration/appSettings/add[@key='" + key + "']/@value").Value);
                }
                Console.WriteLine("Configured customer " + customerId + " in " + folder);
                return 0;
            }
            catch (IPPException e)
            {
                Console.WriteLine("Error " + e.MessageID + ": " + e.Message);
                return 1;
            }
        }
    }
}
