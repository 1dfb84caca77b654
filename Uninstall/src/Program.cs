/*
 * Hides its own console window, then runs msiexec to uninstall the product code below, printing
 * progress or any exception to the console.
 */
using System;
using Galbemex.Services.OPGateway.Shared;

namespace Uninstall
{
	internal static class Program
	{
		private static void Main(string[] args)
		{
			string productCode = "AF8EDD04-1054-4A13-8C71-E7AB919E3CB8";
			try
			{
				// A failure here is only printed, so the uninstall still runs.
				Console.Title = "Uninstall";
				ProcessUtil.SetConsoleWindowVisibility(false, "Uninstall");
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex);
			}
			try
			{
				Console.WriteLine("Starting uninstall Galbemex Cloud Gateway service");
				// Exactly one argument is appended verbatim to the msiexec command; zero or
				// several run it bare.
				if (args.Length == 1)
				{
					ProcessUtil.ExecuteCommandNoTimeout("msiexec.exe /X{" + productCode + "} " + args[0]);
				}
				else
				{
					ProcessUtil.ExecuteCommandNoTimeout("msiexec.exe /X{" + productCode + "}");
				}
				Console.WriteLine("Executed uninstall Galbemex Cloud Gateway service");
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex);
			}
		}
	}
}
