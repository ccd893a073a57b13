/*
 * Exercises IISExecutive against a metabase XML file. The constructor copies metabase.xml to a
 * temp file with a fresh GUID name and points IIS_METABASE at it, and Dispose deletes it. xUnit
 * builds a new instance for each test, so every test starts from the same file, with IIS running
 * and the sites unchanged. Because Metabase caches one document per full path, the new name also
 * keeps a test from seeing an earlier test's in-memory edits. Checks read keys again through
 * RefreshCache, so they see what was saved to the file.
 */
using System;
using System.DirectoryServices;
using System.IO;
using System.ServiceProcess;
using IISExec;
using Xunit;

//the tests share IIS_METABASE and the log file
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IISExec.Tests
{
    /// <summary>
    /// One test for each job of IISExecutive, then the rules that the jobs rest on,
    /// each against a fresh copy of the IIS stand-in's metabase file.
    /// </summary>
    public sealed class IISExecutiveTests : IDisposable
    {
        static readonly string Root = "IIS://localhost/W3SVC/1/Root";
        private string m_metabase = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

        public IISExecutiveTests()
        {
            // metabase.xml must be deployed beside the test assembly; File.Copy throws if the
            // target exists, which the GUID name rules out.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "metabase.xml"), this.m_metabase);
            // Metabase.FileName reads this when each DirectoryEntry or ServiceController is
            // constructed, so objects made before this line keep the previous file.
            Environment.SetEnvironmentVariable("IIS_METABASE", this.m_metabase);
        }

        public void Dispose()
        {
            File.Delete(this.m_metabase);
        }

        #region Jobs

        [Fact]
        public void FindsTheWebSiteOnPort80()
        {
            IISExecutive executive = new IISExecutive();

            // With no arguments the site is found by port 80: site 1, its Root key and its folder.
            // AllPorts holds only 80 here, while the 8081 look-up below expects all four ports.
            Assert.Equal("IIS://localhost/W3SVC/1", executive.IISDirectoryPath);
            Assert.Equal(Root, executive.IISDirectoryRoot);
            Assert.Equal(@"C:\Inetpub\wwwroot", executive.WWWRootDirLocation);
            Assert.Equal("80", executive.Port);
            Assert.Equal("80", executive.AllPorts);
        }

        [Fact]
        public void AddressesASiteByItsIdWithoutALookUp()
        {
            IISExecutive executive = new IISExecutive("localhost", "8080", "2");

            Assert.Equal("IIS://localhost/W3SVC/2/Root", executive.IISDirectoryRoot);
            Assert.Equal(string.Empty, executive.AllPorts);
        }

        [Fact]
        public void GetIISPortReadsThePortsOfEverySite()
        {
            IISExecutive executive = new IISExecutive("localhost", "80", "1");

            // GetIISPort returns 0 and fills Port, PortSSL and AllPorts from the bindings of every
            // site.
            Assert.Equal(0, executive.GetIISPort("localhost"));
            Assert.Equal("80", executive.Port);
            Assert.Equal("443", executive.PortSSL);
            Assert.Equal("80,443,8080,8081", executive.AllPorts);
        }

        [Fact]
        public void IISIsAvailableOnLocalhost()
        {
            Assert.True(new IISExecutive("localhost", "80", "1").IsIISAvailable);
        }

        [Fact]
        public void IISStopStopsIISAndItsDependentServices()
        {
            Assert.True(new IISExecutive("localhost", "80", "1").IISStop());
            AssertServices(ServiceControllerStatus.Stopped);
        }

        [Fact]
        public void IISStartStartsIISAndItsDependentServices()
        {
            IISExecutive executive = new IISExecutive("localhost", "80", "1");
            // The copied file starts with IIS running, so it is stopped first; IISStart on a
            // running IIS returns false.
            executive.IISStop();

            Assert.True(executive.IISStart());
            AssertServices(ServiceControllerStatus.Running);
        }

        [Fact]
        public void IISResetStopsAndStartsIIS()
        {
            Assert.True(new IISExecutive("localhost", "80", "1").IISReset());
            AssertServices(ServiceControllerStatus.Running);
        }

        [Fact]
        public void WebsiteExistAnswersEachCode()
        {
            IISExecutive executive = new IISExecutive();
            IISExecutive noSite = new IISExecutive("localhost", "9999");

            Assert.Equal(999, executive.WebsiteExist("Root", executive.IISDirectoryPath));
            Assert.Equal(0, executive.WebsiteExist("shop", Root));
            // The executive built for port 9999 matched no site, so its IISDirectoryRoot is empty,
            // and that is what gives 998.
            Assert.Equal(998, noSite.WebsiteExist("shop", noSite.IISDirectoryRoot));
            Assert.Equal(997, new IISExecutive("localhost", "80", "1").WebsiteExist("shop", Root));
            Assert.Throws<ArgumentException>(() => executive.WebsiteExist("", Root));
        }

        [Fact]
        public void CreateWebsiteMakesAnApplicationOnTheFolder()
        {
            IISExecutive executive = new IISExecutive();

            // The key is read back from the file: a virtual directory on the folder, whose AppRoot
            // is its key path under /LM, without the host.
            Assert.Equal(0, executive.CreateWebsite("shop", "/srv/shop", Root));
            DirectoryEntry shop = Reread(Root + "/shop");
            Assert.Equal("IIsWebVirtualDir", shop.SchemaClassName);
            Assert.Equal("/srv/shop", shop.Properties["Path"].Value);
            Assert.Equal("/LM/W3SVC/1/Root/shop", shop.Properties["AppRoot"].Value);
            // The list is expected on the site's Root key, with Default.aspx ahead of the
            // Default.htm,Default.asp list that docs inherits in a test further down.
            Assert.Equal("Default.aspx,Default.htm,Default.asp", Reread(Root).Properties["DefaultDoc"].Value);
            // Creating the same name again returns 999, the code WebsiteExist gives for a name
            // that is already there.
            Assert.Equal(999, executive.CreateWebsite("shop", "/srv/shop", Root));
            Assert.Throws<ArgumentException>(() => executive.CreateWebsite("shop", "", Root));
        }

        [Fact]
        public void DeleteWebsiteRemovesIt()
        {
            IISExecutive executive = new IISExecutive();
            executive.CreateWebsite("shop", "/srv/shop", Root);

            Assert.True(executive.DeleteWebsite("shop", Root));
            Assert.False(Exists(Root + "/shop"));

            //the metabase deletes only a key's own children, so this delete fails
            executive.CreateWebsite("shop/api", "/srv/api", Root);
            // Add builds shop/api as the nested keys shop and api; the failed delete is expected
            // as an ApplicationException, and the api key stays in the file.
            Assert.Throws<ApplicationException>(() => executive.DeleteWebsite("shop/api", Root));
            Assert.True(Exists(Root + "/shop/api"));
        }

        [Fact]
        public void CreateIISVirtualDirectoryReplacesOneOfTheSameName()
        {
            IISExecutive executive = new IISExecutive();

            Assert.True(executive.CreateIISVirtualDirectory("docs", "/srv/docs", Root));
            // The second call replaces the first: the reread key has the new folder. AccessScript
            // is stored as a bool element, so it reads back equal to true.
            Assert.True(executive.CreateIISVirtualDirectory("docs", "/srv/manuals", Root));
            DirectoryEntry docs = Reread(Root + "/docs");
            Assert.Equal("/srv/manuals", docs.Properties["Path"].Value);
            Assert.Equal(true, docs.Properties["AccessScript"].Value);
        }

        [Fact]
        public void DeleteIISVirtualDirectoryRemovesIt()
        {
            IISExecutive executive = new IISExecutive();
            executive.CreateIISVirtualDirectory("docs", "/srv/docs", Root);

            Assert.True(executive.DeleteIISVirtualDirectory("docs", Root));
            Assert.False(Exists(Root + "/docs"));
        }

        [Fact]
        public void SetDefaultDocumentAddsItOnce()
        {
            IISExecutive executive = new IISExecutive();
            executive.CreateIISVirtualDirectory("docs", "/srv/docs", Root);

            // The name goes in front of the list that docs inherits, and a second call with the
            // same name returns 999.
            Assert.Equal(0, executive.SetDefaultDocument("index.htm", "docs", Root));
            Assert.Equal("index.htm,Default.htm,Default.asp", Reread(Root + "/docs").Properties["DefaultDoc"].Value);
            Assert.Equal(999, executive.SetDefaultDocument("index.htm", "docs", Root));
        }

        [Fact]
        public void SetPermissionScriptCreatesTheMissingDirectories()
        {
            Assert.True(new IISExecutive().SetPermissionScript("scripts/admin", Root));
            // Add leaves each intermediate key it makes with an empty class, so scripts having
            // IIsWebDirectory shows that each level gets its class set.
            Assert.Equal("IIsWebDirectory", Reread(Root + "/scripts").SchemaClassName);
            DirectoryEntry admin = Reread(Root + "/scripts/admin");
            Assert.Equal("IIsWebDirectory", admin.SchemaClassName);
            Assert.Equal(513, admin.Properties["AccessFlags"].Value);
        }

        [Fact]
        public void RestrictionListUpdatesAListedEntryAndAddsANewOne()
        {
            IISExecutive executive = new IISExecutive();

            Assert.True(executive.RestrictionList("0", "asp.dll", "1", "ASP"));
            Assert.True(executive.RestrictionList("1", "/srv/shop/bin/shop.dll", "1", "Shop"));
            object[] expected = { "0,*.exe", "0,*.dll", @"0,C:\WINDOWS\system32\inetsrv\asp.dll,1,ASP,ASP", "1,/srv/shop/bin/shop.dll,1,Shop,Shop" };
            // asp.dll updates the listed entry in place with the full path, while the new dll is
            // appended last. Value gives an object[] for several values, so the lists compare
            // element by element.
            Assert.Equal(expected, Reread("IIS://localhost/W3SVC").Properties["WebSvcExtRestrictionList"].Value);
        }

        [Fact]
        public void LogsEachStep()
        {
            //under Mono the log is the file \IISExec.log in the working directory
            File.Delete("\\IISExec.log");
            IISExecutive executive = new IISExecutive();

            Assert.True(executive.WriteToLogFile("Installer step"));
            string log = File.ReadAllText("\\IISExec.log");
            // Building the executive already logs the service path and port it found.
            Assert.Contains("Get IIS Service: IIS://localhost/W3SVC, Port: 80", log);
            Assert.Contains("Installer step", log);
        }

        #endregion

        #region Rules

        [Fact]
        public void PortLookUpReadsEveryBindingAndEmptiesThePathsForAnUnknownPort()
        {
            // Port 8081 lands on site 2, and AllPorts then holds the ports of every site.
            IISExecutive executive = new IISExecutive("localhost", "8081");
            Assert.Equal("IIS://localhost/W3SVC/2/Root", executive.IISDirectoryRoot);
            Assert.Equal(@"C:\Inetpub\intranet", executive.WWWRootDirLocation);
            Assert.Equal("80,443,8080,8081", executive.AllPorts);

            // Setting Port repeats the look-up; 443 is a secure binding of site 1, so PortSSL is
            // set too.
            executive.Port = "443";
            Assert.Equal(Root, executive.IISDirectoryRoot);
            Assert.Equal("443", executive.PortSSL);

            executive.Port = "9999";
            Assert.Equal(string.Empty, executive.IISDirectoryPath);
            Assert.Equal(string.Empty, executive.IISDirectoryRoot);
            Assert.Equal("0", executive.Port);
            Assert.Equal("0", executive.PortSSL);

            //no site has SSL now
            DirectoryEntry site = new DirectoryEntry("IIS://localhost/W3SVC/1");
            // Setting null writes no values, which removes site 1's own SecureBindings;
            // CommitChanges saves the file, and setting PortSSL repeats the look-up, which finds
            // nothing.
            site.Properties["SecureBindings"].Value = null;
            site.CommitChanges();
            executive.PortSSL = "8443";
            Assert.Equal(string.Empty, executive.IISDirectoryRoot);
            Assert.Equal("0", executive.PortSSL);
        }

        [Fact]
        public void IISStartFailsOnARunningIISAndIISStopSucceedsOnAStoppedOne()
        {
            IISExecutive executive = new IISExecutive("localhost", "80", "1");

            Assert.False(executive.IISStart());
            executive.IISStop();
            // A second IISStop on stopped services still returns true.
            Assert.True(executive.IISStop());
            AssertServices(ServiceControllerStatus.Stopped);
        }

        [Fact]
        public void AServerThatIsNotInTheMetabaseHasNoIIS()
        {
            // No key exists under nohost, so the executive reports no IIS and GetIISPort returns
            // 997.
            IISExecutive executive = new IISExecutive("nohost", "80", "1");

            Assert.False(executive.IsIISAvailable);
            Assert.Equal(997, executive.GetIISPort("nohost"));
        }

        #endregion

        /// <summary>
        /// A key read again from the metabase file.
        /// </summary>
        private static DirectoryEntry Reread(string path)
        {
            DirectoryEntry entry = new DirectoryEntry(path);
            // RefreshCache drops the cached document for the whole file, so this key and any read
            // after it come from what was last saved; edits that were not committed are lost.
            entry.RefreshCache();
            return entry;
        }

        private static bool Exists(string path)
        {
            // Reads the file again first, so Exists checks saved state rather than in-memory
            // edits.
            Reread(path);
            return DirectoryEntry.Exists(path);
        }

        private static void AssertServices(ServiceControllerStatus status)
        {
            // Both IISAdmin and W3SVC must have reached the status in the file.
            Assert.Equal(status, new ServiceController("IISAdmin").Status);
            Assert.Equal(status, new ServiceController("W3SVC").Status);
        }
    }
}
