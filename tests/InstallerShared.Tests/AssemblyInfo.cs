using System;
using System.IO;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// The tests share process-wide state (environment variables, the registry, certificate stores, the
// stand-ins' state folder), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestFramework("InstallerShared.Tests.InstallerHostTestFramework", "InstallerShared.Tests")]

namespace InstallerShared.Tests
{
    // Does the installer host's part once, before any test: the host makes the installer's data folder
    // (its logs go to Galbemex Installer\Log), and the library writes into it without making it.
    public class InstallerHostTestFramework : XunitTestFramework
    {
        internal static readonly string InstallerDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Galbemex", "Galbemex Installer");

        public InstallerHostTestFramework(IMessageSink messageSink) : base(messageSink)
        {
            Directory.CreateDirectory(InstallerDataDir);
        }
    }
}
