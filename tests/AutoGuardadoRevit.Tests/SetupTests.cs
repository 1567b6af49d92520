using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MelteRio.Setup;
using Xunit;

namespace AutoGuardadoRevit.Tests
{
    public class SetupTests : IDisposable
    {
        readonly string _dir = Directory.CreateTempSubdirectory("fendelor-setup").FullName;
        readonly Registration _registration = new Registration();
        public void Dispose() { Directory.Delete(_dir, true); }

        string Root { get { return Path.Combine(_dir, "AutoSave"); } }
        string Addins { get { return Path.Combine(_dir, "Addins"); } }
        string Language { get { return Path.Combine(_dir, "AppData", "Idioma.txt"); } }
        string Receipt { get { return Path.Combine(Root, "Installed.xml"); } }
        string Dll(int year) { return Path.Combine(Root, year.ToString(), "AutoGuardadoRevit.dll"); }

        InstallEngine Engine()
        {
            // Each payload is 200 copies of the year cast to byte, for example 2021 becomes 229
            // and 2025 becomes 233, so builds for different years differ.
            return new InstallEngine(Root, Addins, year => Enumerable.Repeat((byte)year, 200).ToArray(), _registration, Language);
        }

        // Records the registration as text: the maintenance path and version, or null when absent.
        sealed class Registration : IInstallationRegistration
        {
            public string State;
            public bool Fails;
            public object Capture(string root) { return State; }
            public void Restore(object state) { State = (string)state; }
            public void Register(string root, string maintenancePath, string version)
            {
                // State changes before the throw, so a rollback must call Restore to bring the old
                // value back.
                State = maintenancePath + " " + version;
                if (Fails) throw new InvalidOperationException("registry");
            }
            public void Remove(string root) { State = null; }
        }

        [Fact]
        public void InstallWritesEachYearTheReceiptTheLanguageAndTheMaintenanceCopyThenRegisters()
        {
            var progress = new List<int>();
            // Years are passed out of order, but the receipt lists them in ascending order.
            Engine().Install(new[] { 2025, 2021 }, progress.Add, new byte[150], "en");
            foreach (int year in new[] { 2021, 2025 })
            {
                XElement addin = XDocument.Load(Path.Combine(Addins, year.ToString(), "AutoGuardadoRevit.addin")).Root.Element("AddIn");
                Assert.Equal(InstallEngine.AddinId, (string)addin.Element("AddInId"));
                Assert.Equal("AutoGuardadoRevit.App", (string)addin.Element("FullClassName"));
                Assert.Equal(Dll(year), (string)addin.Element("Assembly"));
            }
            XElement receipt = XElement.Load(Receipt);
            Assert.Equal(new[] { "2021", "2025" }, receipt.Elements("Revit").Select(e => (string)e.Attribute("Year")));
            // Each receipt digest must match the file actually written for that year.
            Assert.All(receipt.Elements("Revit"), e => Assert.Equal(InstallEngine.Digest(File.ReadAllBytes((string)e.Attribute("Assembly"))), (string)e.Attribute("SHA256")));
            Assert.NotEqual(File.ReadAllBytes(Dll(2021)), File.ReadAllBytes(Dll(2025)));
            Assert.Equal("en", File.ReadAllText(Language));
            string maintenance = Path.Combine(Root, InstallEngine.MaintenanceName);
            Assert.Equal(150, File.ReadAllBytes(maintenance).Length);
            // The maintenance copy's path and version 1.1.3 are what get registered.
            Assert.Equal(maintenance + " 1.1.3", _registration.State);
            Assert.Equal(100, progress.Last());
            Assert.Equal(new[] { 2021, 2025 }, Engine().InstalledYears());
        }

        [Fact]
        public void AnotherAddinInASharedManifestStays()
        {
            string shared = Path.Combine(Addins, "2024", "Shared.addin");
            Directory.CreateDirectory(Path.GetDirectoryName(shared));
            // A manifest shared with another add-in loses only the entry carrying this add-in's
            // id.
            File.WriteAllText(shared, "<RevitAddIns><AddIn><FullClassName>Other.App</FullClassName></AddIn><AddIn><AddInId>" + InstallEngine.AddinId + "</AddInId></AddIn></RevitAddIns>");
            Engine().Install(new[] { 2024 }, null);
            Assert.Equal("Other.App", (string)Assert.Single(XDocument.Load(shared).Descendants("AddIn")).Element("FullClassName"));
        }

        [Fact]
        public void AFailedRegistrationRollsEveryFileBack()
        {
            Engine().Install(new[] { 2022 }, null, null, "es");
            byte[] receipt = File.ReadAllBytes(Receipt);
            string registered = _registration.State;
            _registration.Fails = true;
            // Registration fails after all files are written, so everything must come back to the
            // first install's state.
            Assert.Throws<InvalidOperationException>(() => Engine().Install(new[] { 2022, 2023 }, null, new byte[150], "en"));
            Assert.Equal(receipt, File.ReadAllBytes(Receipt));
            Assert.Equal("es", File.ReadAllText(Language));
            Assert.False(File.Exists(Dll(2023)));
            Assert.False(File.Exists(Path.Combine(Addins, "2023", "AutoGuardadoRevit.addin")));
            // The first install passed no setup bytes, so no maintenance copy may be left after
            // the rollback.
            Assert.False(File.Exists(Path.Combine(Root, InstallEngine.MaintenanceName)));
            Assert.Equal(registered, _registration.State);
        }

        [Fact]
        public void UninstallRemovesOneYearThenTheLastWithTheReceiptAndRegistration()
        {
            InstallEngine engine = Engine();
            engine.Install(new[] { 2021, 2026 }, null);
            engine.Uninstall(new[] { 2021 }, null);
            Assert.False(Directory.Exists(Path.Combine(Root, "2021")));
            Assert.Equal(new[] { 2026 }, engine.InstalledYears());
            // Registration stays while any year is still installed.
            Assert.NotNull(_registration.State);
            engine.Uninstall(new[] { 2026 }, null);
            Assert.False(File.Exists(Dll(2026)));
            Assert.False(File.Exists(Receipt));
            Assert.Empty(engine.InstalledYears());
            Assert.Null(_registration.State);
        }

        [Fact]
        public void UninstallRefusesABinaryThatSomeoneElseChanged()
        {
            Engine().Install(new[] { 2027 }, null);
            File.WriteAllText(Dll(2027), "another build");
            // A DLL whose digest no longer matches the receipt is left in place and stays listed
            // as installed.
            Assert.Throws<InvalidDataException>(() => Engine().Uninstall(new[] { 2027 }, null));
            Assert.Equal("another build", File.ReadAllText(Dll(2027)));
            Assert.Equal(new[] { 2027 }, Engine().InstalledYears());
        }

        [Fact]
        public void ABadYearOrLanguageIsRefusedBeforeAnyFileIsTouched()
        {
            // 2020 is outside the installer's years, and the whole call is refused even though
            // 2024 is valid.
            Assert.Throws<ArgumentException>(() => Engine().Install(new[] { 2020, 2024 }, null));
            Assert.Throws<ArgumentException>(() => Engine().Install(new[] { 2024 }, null, null, "fr"));
            // Validation comes before any folder or file is created.
            Assert.False(Directory.Exists(Root));
            Assert.False(Directory.Exists(Addins));
            Assert.False(File.Exists(Language));
        }
    }
}
