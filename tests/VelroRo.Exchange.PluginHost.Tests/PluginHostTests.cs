/*
 * End-to-end tests that start the plug-in host as its own process and talk to it through the
 * client's StartHost, Admin, Importer and Call helpers. Call retries while the host is not
 * listening yet. PluginHostTests covers argument handling, host lifetime, logging and plug-in
 * loading. ImporterServiceTests shares one host with the sample importer loaded, set up by the
 * ImporterHost fixture, and drives the importer service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using Daldarix.Common.PlugIns.Remote;
using Daldarix.Exchange.Exceptions;
using Daldarix.Exchange.Scene;
using Xunit;
using static PluginHostClient.Program;

namespace VelroRo.Exchange.PluginHost.Tests
{
    public class PluginHostTests
    {
        public static readonly string Plugin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleImporter.dll");
        public static readonly string Scene = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.scene");
        public static readonly string Parent = "--parentPID " + Process.GetCurrentProcess().Id;

        public static string Shutdown(Process host)
        {
            Call(() => { Admin(host).ShutdownHost(); return 0; });
            Assert.True(host.WaitForExit(10000));
            // The log is read only after the host exits. The pattern must match exactly one file
            // for this host id, so Single throws if there is none or several.
            return File.ReadAllText(Directory.GetFiles(Path.GetTempPath(), "* - PluginHost." + host.Id + ".log").Single());
        }

        [Theory]
        [InlineData("--parentPID")]
        [InlineData("--parentPID x")]
        public void BadArgumentsPrintUsageAndEnd(string arguments)
        {
            // Output is redirected so the usage text can be read; ReadToEnd returns once the host
            // closes its output.
            Process host = StartHost(arguments, redirect: true);
            Assert.StartsWith("Invalid args. Usage:", host.StandardOutput.ReadToEnd());
            Assert.True(host.WaitForExit(10000));
        }

        [Fact]
        public void ServesAdminServiceUntilShutdownHostAndResetsEnvironment()
        {
            // Set in this process so the started host inherits it, and the log should show
            // --resetEnvironmentVars removing it.
            Environment.SetEnvironmentVariable("PLUGINHOST_TEST", "42");
            Process host = StartHost(Parent + " --resetEnvironmentVars");
            Call(() => Admin(host).Ping(0));
            string log = Shutdown(host);
            Assert.Contains("DEBUG Removing var PLUGINHOST_TEST (=42)", log);
            Assert.Contains("INFO Admin Service running on net.pipe://localhost/BSPluginHost" + host.Id + "/AdminService", log);
            Assert.EndsWith("INFO Exiting." + Environment.NewLine, log);
        }

        [Fact]
        public void EndsWhenParentExits()
        {
            Process parent = Process.Start("sleep", "60");
            Process host = StartHost("--parentPID " + parent.Id);
            Call(() => Admin(host).Ping(0));
            parent.Kill();
            Assert.True(host.WaitForExit(10000));
        }

        [Fact]
        public void LoadPluginStartsAnImporterServiceListedByGetAvailableImporters()
        {
            Process host = StartHost(Parent);
            // A file that is not an assembly must give false. Loading the plug-in twice must still
            // give true, while the log shows only one importer service started.
            Assert.False(Call(() => Admin(host).LoadPlugin(Scene)));
            Assert.True(Call(() => Admin(host).LoadPlugin(Plugin)));
            Assert.True(Call(() => Admin(host).LoadPlugin(Plugin)));
            var importer = Call(() => Admin(host).GetAvailableImporters()).Single();
            Assert.Single(Regex.Matches(Shutdown(host), "Starting Importer Service").Cast<Match>());
            Assert.Equal("net.pipe://localhost/BSPluginHost" + host.Id + "/ImporterServices/SampleImporter", importer.Key.ToString());
            Assert.Equal("Sample scene importer", importer.Value);
        }
    }

    public sealed class ImporterHost : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor, so the host is already started when
        /// the plug-in is loaded.
        /// </summary>
        public readonly Process Host = StartHost(PluginHostTests.Parent);
        public readonly IImporterService Service;

        public ImporterHost()
        {
            Call(() => Admin(Host).LoadPlugin(PluginHostTests.Plugin));
            Service = Importer(Call(() => Admin(Host).GetAvailableImporters()).Keys.Single());
        }

        public void Dispose()
        {
            PluginHostTests.Shutdown(Host);
        }
    }

    /// <summary>
    /// xUnit builds one ImporterHost for all tests in this class and disposes it after them. The
    /// tests therefore share one importer's loaded state, and those that fetch data load the scene
    /// first.
    /// </summary>
    public class ImporterServiceTests : IClassFixture<ImporterHost>
    {
        private readonly IImporterService service;
        private readonly string scene = PluginHostTests.Scene;

        public ImporterServiceTests(ImporterHost host)
        {
            service = host.Service;
        }

        [Fact]
        public void DescribesTheImporter()
        {
            Call(() => service.Ping(0));
            Assert.Equal("SampleImporter", Call(service.GetImporterTypeName));
            Assert.Equal("Sample scene", Call(service.GetSceneImporterInfo).Name);
            Assert.Equal(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0 }, Call(service.GetCoordinateSystemMatrix).Values);
        }

        [Fact]
        public void LoadReadsTheFileAndWarnsOfUnreadableLinesUntilUnload()
        {
            Assert.True(Call(() => service.preLoad(scene)));
            Assert.True(Call(() => service.Load(scene, 1, false)));
            Assert.Equal(new[] { scene }, Call(service.GetAssemblySubfiles));
            Assert.Equal(7, Call(service.GetWarningMessages).Single().Line);
            Call(() => { service.Unload(); return 0; });
            Assert.Empty(Call(service.GetAssemblySubfiles));
        }

        [Fact]
        public void UnreadableFileFaultsWithTheImportersMessage()
        {
            // Both calls read the file, so each must fault. Call does not retry a FaultException,
            // since it is neither an IOException nor an EndpointNotFoundException.
            foreach (Func<bool> call in new Func<bool>[] { () => service.preLoad("missing.scene"), () => service.Load("missing.scene", 1, false) })
                Assert.StartsWith("Cannot read scene file missing.scene", Assert.Throws<FaultException<LocalizedImportException>>(() => Call(call)).Detail.Message);
        }

        [Fact]
        public void FetchedTreesHideInternalDataThatFetchDataPutsBack()
        {
            Call(() => service.Load(scene, 1, false));
            SceneNode car = Call(service.FetchTree).Children[0];
            SceneNode house = Call(() => service.FetchTreeFromConfig("house"));
            // The test expects the host to hand the client Guids in place of InternalData and to
            // map them back in FetchData, which still returns the read coordinates.
            Assert.IsType<Guid>(car.InternalData);
            Assert.IsType<Guid>(house.InternalData);
            Assert.Equal(new double[] { 10, 10, 0 }, Call(() => service.FetchData(house)).Coordinates);
            var data = Call(() => service.FetchData(car.Children));
            Assert.Equal(new double[] { 0, 0, 0.5, 4, 0, 0.5, 4, 2, 0.5 }, data[car.Children[0].Id].Coordinates);
            // A node whose line had no coordinates gives an empty array rather than failing.
            Assert.Empty(data[car.Children[1].Id].Coordinates);
            Assert.Empty(Call(() => service.FetchData(new List<SceneNode>())));
            // The keys are sorted before comparing because the dictionary's order is not fixed.
            Assert.Equal(new[] { "car", "house" }, Call(service.FetchRootNodeList).Keys.OrderBy(k => k));
        }
    }
}
