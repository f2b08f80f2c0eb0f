/*
 * Starts the built program as users do, with SSL_CERT_FILE naming the test roots, on packages that
 * make-packages.sh makes once into a temporary folder, and checks its exit code and message.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Obdabex.Gate.Setup.Tests
{
    /// <summary>
    /// xUnit builds one Packages fixture for VerifyTests through IClassFixture, hands that same
    /// instance to every test's constructor, and disposes it after the last test, so the packages
    /// are generated and deleted once per run. Each test calls Check, which runs the program on one
    /// generated package and an offered version and returns its exit code with its trimmed output,
    /// whichever stream that output came from.
    /// </summary>
    public sealed class Packages : IDisposable
    {
        public Packages()
        {
            // Each run gets a new, uniquely named folder, so runs do not share packages.
            Folder = Directory.CreateTempSubdirectory("packages").FullName;
            using (var script = Process.Start("bash", new[] { Path.Combine(AppContext.BaseDirectory, "make-packages.sh"), Folder })) {
                script.WaitForExit();
                // A failing script throws here, inside the fixture's constructor, so every test in
                // VerifyTests fails.
                Assert.Equal(0, script.ExitCode);
            }
        }

        public string Folder { get; }

        public void Dispose()
        {
            // Recursive delete, because the folder holds the generated files.
            Directory.Delete(Folder, true);
        }
    }

    public sealed class VerifyTests : IClassFixture<Packages>
    {
        private readonly Packages packages;

        public VerifyTests(Packages packages)
        {
            this.packages = packages;
        }

        [Fact]
        public void GenuinePackageAtItsVersionPasses()
        {
            // The tuple comparison requires both exit code 0 and the exact success line.
            Assert.Equal((0, "Die geladene Datei ist geprüft und darf installiert werden."), Check("good", "2.4.1"));
        }

        [Fact]
        public void RevisionAloneMayDiffer()
        {
            Assert.Equal(0, Check("good", "2.4.1.7").Item1);
        }

        [Theory]
        [InlineData("changed", "2.4.1", "Die digitale Signatur der geladenen Datei ist ungültig oder nicht prüfbar (WinVerifyTrust 0x80096010).")]
        [InlineData("notimestamp", "2.4.1", "Die Signatur der geladenen Datei hat keinen Zeitstempel.")]
        [InlineData("publisher", "2.4.1", "Die geladene Datei ist nicht von der OBDABEX GmbH signiert (Herausgeber: CN=OBDABEX GmbH, O=OBDABEX GmbH Service, C=DE).")]
        [InlineData("issuer", "2.4.1", "Das Zertifikat stammt nicht aus der Microsoft-Identitätsprüfung für Herausgeber (Aussteller: CN=Other Code Signing CA, O=Microsoft Corporation, C=US).")]
        [InlineData("chain", "2.4.1", "Die Zertifikatskette der Signatur führt nicht zur Microsoft-Identitätsprüfung.")]
        [InlineData("code", "2.4.1", "Die geladene Datei gehört nicht zu OBDABEX Gate für JTL-Wawi.")]
        [InlineData("noversion", "2.4.1", "In der geladenen Datei fehlt die Eigenschaft ProductVersion.")]
        [InlineData("good", "2.5.1", "Die geladene Datei enthält Version 2.4.1, angeboten ist 2.5.1.")]
        public void PackageIsRejected(string package, string version, string message)
        {
            // Each rejection must end with exit code 1 and exactly this message.
            Assert.Equal((1, message), Check(package, version));
        }

        private (int, string) Check(string package, string version)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            // Security.dll is started through the dotnet host from the test output folder.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Security.dll"));
            start.ArgumentList.Add(Path.Combine(packages.Folder, package + ".msi"));
            start.ArgumentList.Add(version);
            start.Environment["SSL_CERT_FILE"] = Path.Combine(packages.Folder, "roots.pem");
            using (var program = Process.Start(start)) {
                // The program writes its one line either to output or to error, so the
                // concatenation is that line; Trim drops the newline.
                var output = program.StandardOutput.ReadToEnd() + program.StandardError.ReadToEnd();
                program.WaitForExit();
                return (program.ExitCode, output.Trim());
            }
        }
    }
}
