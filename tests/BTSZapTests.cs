/*
 * Runs the built BTSZap as a child process in a scratch folder and checks its exit code, its
 * printed text and the XML files it leaves there. Each sample copy holds BiztalkMgmtDb.xml, which
 * is opened through server "." and database BiztalkMgmtDb relative to the working folder, and
 * wmi.xml, so the Applications and Namespace helpers can read a run's effects straight from disk.
 * Each test gets its own folder, so runs never share state.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace BTSZap.Tests
{
    public class BTSZapTests
    {
        // Exit codes as Linux reports them: -1, -100 and -101 come back as 255, 156 and 155.
        const int ArgumentError = 255;

        /// <summary>
        /// Each entry is matched as a substring, so leading spaces and the Default= text must
        /// appear exactly as printed.
        /// </summary>
        static readonly string[] Usage =
        {
            "Parameters and default values",
            " Language:String",
            " ApplicationName:String",
            " [AutoDetectConfig:Boolean] Default=True",
            " [DatabaseServer:String] Default=.",
            " [ManagementDatabase:String] Default=BiztalkMgmtDb",
            " [UnGAC:Boolean] Default=False",
            " [RestartHostInstances:Boolean] Default=True",
            " [FullStop:Boolean] Default=True",
            " [NoConfirmation:Boolean] Default=False",
            " [InfoLevel:Int32] Default=2",
            " BackupMSIFile:String",
            " MSI:String",
            " [HaltOnError:Boolean] Default=True",
        };

        /// <summary>
        /// Application names in file order; tests use it to check whether a run removed or kept an
        /// application.
        /// </summary>
        static string[] Applications(string database)
        {
            return XDocument.Load(database).Root.Elements("Application").Select(a => (string)a.Attribute("Name")).ToArray();
        }

        /// <summary>
        /// Unlike the repository's lookup, == compares with case, so the path passed must match
        /// wmi.xml's spelling; Single throws when there is no match or more than one.
        /// </summary>
        static XElement Namespace(string folder, string path)
        {
            return XDocument.Load(Path.Combine(folder, "wmi.xml")).Root.Elements("namespace").Single(n => (string)n.Attribute("path") == path);
        }

        /// <summary>
        /// An empty command line splits into no arguments at all, and an empty folder suffices
        /// because help opens no database.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("/?")]
        public void HelpListsEveryArgumentWithItsDefault(string commandLine)
        {
            var run = Programs.BTSZap(Programs.NewFolder(), commandLine);

            Assert.Equal(0, run.Item1);
            Assert.Contains("BTSZAP : a utility to remove a BizTalk application", run.Item2);
            // Appending "\n" requires each usage entry to end its own output line, not merely to
            // occur somewhere.
            Assert.All(Usage, line => Assert.Contains(line + "\n", run.Item2));
        }

        /// <summary>
        /// The third case shows that a second occurrence of a parameter is reported as unknown even
        /// when its case differs from the first.
        /// </summary>
        [Theory]
        [InlineData("ApplicationName:Orders Bad", "Unknown argument:Bad")]
        [InlineData("ApplicationName:Orders InfoLevel:abc", "Parameter INFOLEVEL: error parsing value of type Int32 from value \"abc\"")]
        [InlineData("ApplicationName:Orders infolevel:1 InfoLevel:2", "Unknown argument:InfoLevel:2")]
        [InlineData("ApplicationName:Orders Language:xx", "Parameter LANGUAGE: error parsing value of type CultureInfo from value \"xx\"")]
        [InlineData("NoConfirmation:true", "Missing required parameter ApplicationName. Description: Name of the BizTalk application to UnInstall")]
        public void ArgumentErrorPrintsItsReasonAndTheUsage(string commandLine, string reason)
        {
            string folder = Programs.SampleCopy();

            var run = Programs.BTSZap(folder, commandLine);

            Assert.Equal(ArgumentError, run.Item1);
            Assert.Contains(reason, run.Item2);
            Assert.Contains("Syntaxe : BTSZap Argument1:Value1 Argument2:Value2", run.Item2);
            Assert.All(Usage, line => Assert.Contains(line, run.Item2));
            // The sample still lists Orders, so an argument error ends the run before the database
            // changes.
            Assert.Contains("Orders", Applications(Path.Combine(folder, "BiztalkMgmtDb.xml")));
        }

        [Fact]
        public void UninstallRemovesTheApplicationAndBacksItUp()
        {
            string folder = Programs.SampleCopy();
            string database = Path.Combine(folder, "BiztalkMgmtDb.xml");
            // Builds "Type Luid" lines in resource order, the same form Export writes one per
            // line, so the backup must match line for line.
            string[] resources = XDocument.Load(database).Root.Elements("Application").Single(a => (string)a.Attribute("Name") == "Orders")
                .Elements("Resource").Select(r => (string)r.Attribute("Type") + " " + (string)r.Attribute("Luid")).ToArray();

            var run = Programs.BTSZap(folder, "ApplicationName:Orders NoConfirmation:true BackupMSIFile:backup.msi");

            Assert.Equal(0, run.Item1);
            Assert.Equal(new[] { "BizTalk Application 1" }, Applications(database));
            // The run terminated every running instance, not only those of Orders, leaving no
            // Instance element anywhere.
            Assert.DoesNotContain("<Instance", File.ReadAllText(database));
            Assert.Equal(resources, File.ReadAllLines(Path.Combine(folder, "backup.msi")));
            Assert.Contains("MSI File created in backup.msi", run.Item2);
        }

        /// <summary>
        /// Exit codes are the low byte of negative codes: -101 + 256 = 155 and -100 + 256 = 156.
        /// </summary>
        [Theory]
        [InlineData("ApplicationName:Nope", 155, "Application does not exists")]
        [InlineData("ApplicationName:Orders ManagementDatabase:Nope", 156, "Error opening connection")]
        public void UnknownApplicationOrDatabaseEndsTheRun(string commandLine, int exitCode, string error)
        {
            string folder = Programs.SampleCopy();

            var run = Programs.BTSZap(folder, commandLine + " NoConfirmation:true");

            Assert.Equal(exitCode, run.Item1);
            Assert.Contains(error, run.Item2);
            Assert.Contains("Orders", Applications(Path.Combine(folder, "BiztalkMgmtDb.xml")));
        }

        /// <summary>
        /// AutoDetectConfig defaults to True, so the registry's MgmtDBName wins over the
        /// ManagementDatabase given on the command line.
        /// </summary>
        [Fact]
        public void AutoDetectOpensTheDatabaseThatTheRegistryNames()
        {
            string folder = Programs.SampleCopy();
            File.Copy(Path.Combine(folder, "BiztalkMgmtDb.xml"), Path.Combine(folder, "Other.xml"));
            // Where Mono keeps HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\BizTalk Server\3.0\Administration.
            string key = Path.Combine(folder, "registry", "LocalMachine", "software", "microsoft", "biztalk server", "3.0", "administration");
            Directory.CreateDirectory(key);
            // MgmtDBServer "." again resolves to the working folder, so Other.xml there becomes
            // the database.
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values>\n<value name=\"MgmtDBServer\" type=\"string\">.</value>\n<value name=\"MgmtDBName\" type=\"string\">Other</value>\n</values>\n");

            var run = Programs.BTSZap(folder, "ApplicationName:Orders NoConfirmation:true ManagementDatabase:BiztalkMgmtDb");

            Assert.Equal(0, run.Item1);
            // Orders went from Other.xml while BiztalkMgmtDb.xml kept it, proving the registry
            // value was used.
            Assert.DoesNotContain("Orders", Applications(Path.Combine(folder, "Other.xml")));
            Assert.Contains("Orders", Applications(Path.Combine(folder, "BiztalkMgmtDb.xml")));
        }

        /// <summary>
        /// Walks the sample's two servers, SRV1 and SRV2, through MSI uninstall, UG.exe deployment,
        /// one UG process per assembly and host restart.
        /// </summary>
        [Fact]
        public void UninstallsTheMsiUnGacsOnEveryServerAndRestartsTheHosts()
        {
            string folder = Programs.SampleCopy();
            string[] assemblies =
            {
                "Orders.Schemas, Version=1.0.0.0, Culture=neutral, PublicKeyToken=0123456789abcdef",
                "Orders.Helpers, Version=1.0.0.0, Culture=neutral, PublicKeyToken=0123456789abcdef",
            };

            var run = Programs.BTSZap(folder, "ApplicationName:Orders NoConfirmation:true UnGAC:true MSI:pkgs/Orders.zip");

            Assert.Equal(0, run.Item1);
            foreach (string server in new[] { "SRV1", "SRV2" })
            {
                XElement cimv2 = Namespace(folder, @"\\" + server + @"\ROOT\CIMV2");
                Assert.Empty(cimv2.Elements("Win32_Product"));
                // On Linux a backslash is not a path separator, so this names a file literally
                // called \\SRV1\admin$\UG.exe inside the folder; it must equal the built UG.exe
                // byte for byte.
                Assert.Equal(File.ReadAllBytes(Programs.UGExe), File.ReadAllBytes(Path.Combine(folder, @"\\" + server + @"\admin$\UG.exe")));
                // One process per assembly in resource order, each command line quoting the full
                // name with ",ProcessorArchitecture=msil" appended.
                Assert.Equal(assemblies.Select(a => "UG \"" + a + ",ProcessorArchitecture=msil\""), cimv2.Elements("Win32_Process").Select(p => (string)p.Attribute("CommandLine")));
                Assert.Contains("Remove assembly Orders.Schemas / " + server + " from GAC", run.Item2);
            }
            Assert.Contains("Host instance BizTalkServerApplication restarted", run.Item2);
            Assert.Contains("Host restarted", run.Item2);

            // Once the product is gone, the next MSI uninstall fails on each server and the run goes on.
            File.Copy(Path.Combine(Programs.Sample, "BiztalkMgmtDb.xml"), Path.Combine(folder, "BiztalkMgmtDb.xml"), true);
            run = Programs.BTSZap(folder, "ApplicationName:Orders NoConfirmation:true MSI:pkgs/Orders.zip");

            Assert.Equal(0, run.Item1);
            Assert.Contains("Error removing MSI on server", run.Item2);
            Assert.DoesNotContain("Orders", Applications(Path.Combine(folder, "BiztalkMgmtDb.xml")));
        }

        [Fact]
        public void UnGacOfAnApplicationWithoutAssembliesSaysSo()
        {
            string folder = Programs.SampleCopy();
            string database = Path.Combine(folder, "BiztalkMgmtDb.xml");
            XDocument db = XDocument.Load(database);
            // Drops every resource whose type ends in "Assembly", in all applications, leaving
            // Orders without assemblies.
            db.Root.Descendants("Resource").Where(r => ((string)r.Attribute("Type")).EndsWith("Assembly")).Remove();
            db.Save(database);

            var run = Programs.BTSZap(folder, "ApplicationName:Orders NoConfirmation:true UnGAC:true");

            Assert.Equal(0, run.Item1);
            Assert.Contains("No assembly found in application Orders. Please check application name", run.Item2);
            // With nothing to remove, no UG process was started on SRV1.
            Assert.Empty(Namespace(folder, @"\\SRV1\ROOT\CIMV2").Elements("Win32_Process"));
        }

        [Fact]
        public void LanguageFrPrintsTheTextsInFrench()
        {
            // No ApplicationName is given, so the run fails with an argument error, and an empty
            // folder is enough.
            var run = Programs.BTSZap(Programs.NewFolder(), "Language:FR");

            Assert.Equal(ArgumentError, run.Item1);
            Assert.Contains("Paramètre obligatoire ApplicationName manquant. Description : Nom de l'application BizTalk à désinstaller", run.Item2);
            Assert.Contains("Paramètres et valeurs par défaut", run.Item2);
            Assert.Contains("Code de langue : EN = anglais, FR = français,...", run.Item2);
        }
    }
}
