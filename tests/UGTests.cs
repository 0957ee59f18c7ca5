/*
 * Runs UG.exe under Mono with MONO_GAC_PREFIX set to a scratch folder, so the GAC it edits is
 * lib/mono/gac there. Exit code 1 means no argument, 0 a removal that printed True, and 2 a failed
 * removal that printed False.
 */
using System.IO;
using Xunit;

namespace BTSZap.Tests
{
    public class UGTests
    {
        [Fact]
        public void NoArgumentExitsWithOneAndPrintsNothing()
        {
            var run = Programs.Start(Programs.UGExe, Programs.NewFolder(), new string[0], "MONO_GAC_PREFIX", Programs.NewFolder());

            Assert.Equal(1, run.Item1);
            Assert.Equal("", run.Item2);
        }

        [Fact]
        public void RemovesTheAssemblyFromTheGacOnce()
        {
            string prefix = Programs.NewFolder();
            // The GAC folder is named by version and public key token joined with two underscores,
            // under a folder named after the assembly.
            string assembly = Path.Combine(prefix, "lib", "mono", "gac", "Orders.Schemas", "1.0.0.0__0123456789abcdef");
            Directory.CreateDirectory(assembly);
            File.WriteAllText(Path.Combine(assembly, "Orders.Schemas.dll"), "");
            string[] args = { "Orders.Schemas, Version=1.0.0.0, Culture=neutral, PublicKeyToken=0123456789abcdef,ProcessorArchitecture=msil" };

            var run = Programs.Start(Programs.UGExe, prefix, args, "MONO_GAC_PREFIX", prefix);

            Assert.Equal(0, run.Item1);
            Assert.Equal("True", run.Item2.Trim());
            Assert.False(Directory.Exists(assembly));

            // The same full name again finds nothing left to remove.
            run = Programs.Start(Programs.UGExe, prefix, args, "MONO_GAC_PREFIX", prefix);

            Assert.Equal(2, run.Item1);
            Assert.Equal("False", run.Item2.Trim());
        }
    }
}
