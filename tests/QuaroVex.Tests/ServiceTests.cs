/*
 * Integration tests of the core services against the shared local server. They cover login with
 * token-bound password encryption, the subscription and user-program endpoints, the catalogue,
 * per-user update counters, and PackageInstaller driving the built Installer program. Server state
 * lasts across tests within a run, so tests use fresh ids or compare against values read first,
 * not fixed totals.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using QuaroVex.Core.Legacy;
using QuaroVex.Core.Services;
using QuaroVex.Core.Utilities;
using Xunit;

namespace QuaroVex.Tests
{
    [Collection("Server")]
    public class ServiceTests
    {
        /// <summary>
        /// The built Installer writes an Uninstall record under HKCU only when its exit code is 0
        /// or 3010, after sleeping for any /wait seconds.
        /// </summary>
        private static readonly string Installer = Path.Combine(ServerFixture.Root, "stubs", "Installer", "bin", "Debug", "net48", "Installer.exe");
        private readonly ServerFixture _server;
        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets its own QuaroVexApi.
        /// </summary>
        private readonly QuaroVexApi _api = new QuaroVexApi();

        public ServiceTests(ServerFixture server)
        {
            _server = server;
        }

        private static async Task<Core.Models.User> LoginAsync()
        {
            return (await new LoginService().LoginAsync("subscriber@example.com", "correct-horse", null)).User;
        }

        [Fact]
        public async Task LoginGivesATokenAndThePasswordEncryptedUnderIt()
        {
            var result = await new LoginService().LoginAsync("subscriber@example.com", "correct-horse", null);

            Assert.True(result.Success);
            Assert.Equal(1, result.User.Id);
            Assert.Equal("active", result.User.Meta.Status);
            Assert.False(string.IsNullOrEmpty(result.User.Token));
            // The returned Password is not plain text: it decrypts only with the token from the
            // same login, under LocalMachine scope.
            Assert.Equal("correct-horse", Encryption.Decrypt(result.User.Password, result.User.Token, DataProtectionScope.LocalMachine));
        }

        [Fact]
        public async Task WrongPasswordFailsWithTheServersMessage()
        {
            var result = await new LoginService().LoginAsync("subscriber@example.com", "wrong", null);

            Assert.False(result.Success);
            Assert.Null(result.User);
            // A failed login leaves User null but carries the server's message in Msg.
            Assert.False(string.IsNullOrEmpty(result.Msg));
        }

        [Fact]
        public async Task SubscriptionIsNullUntilTheComputerIsActive()
        {
            var user = await LoginAsync();
            var id = LegacyHardwareId.GetID();
            // The hardware id must be the same on every call, or the activation below would not
            // match later lookups.
            Assert.Equal(id, LegacyHardwareId.GetID());

            // Before activation the lookup yields null rather than throwing.
            Assert.Null(await _api.GetSubscriptionAsync(user.Token, id));

            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                // Posts the id to the server's /stub/activate route so that this computer counts
                // as active.
                client.UploadString(_server.Address + "/stub/activate", $"{{\"hardwareId\":\"{id}\"}}");
            }

            Assert.Equal("subscriber@example.com", (await _api.GetSubscriptionAsync(user.Token, id)).User.Username);
            // An unknown token also gives null here, whereas the catalogue call throws for one.
            Assert.Null(await _api.GetSubscriptionAsync("unknown-token", id));
        }

        [Fact]
        public async Task UserListIsNullUntilAChoiceIsSaved()
        {
            var user = await LoginAsync();
            // A fresh GUID as the computer name ensures that no earlier test saved a choice for
            // it.
            var computer = Guid.NewGuid().ToString();

            Assert.Null(await _api.GetUserProgramsAsync(user.Token, computer));
            Assert.True((await _api.UpdateProgram(user.Token, computer, 2, true)).Success);
            // Id 99 is not in the catalogue, so saving it must fail, and the list below must hold
            // only program 2.
            Assert.False((await _api.UpdateProgram(user.Token, computer, 99, true)).Success);

            var program = (await _api.GetUserProgramsAsync(user.Token, computer)).Programs.Single();
            Assert.Equal(2, program.Id);
            Assert.True(program.ShouldUpdate);
        }

        [Fact]
        public async Task CatalogueDownloadsPointAtTheServer()
        {
            var programs = (await _api.GetGeneralProgramsAsync((await LoginAsync()).Token)).ToList();

            // OrderBy(p => p) relies on Program's own comparison, which sorts by name.
            Assert.Equal(new[] { "Demo Player", "Example Editor", "Sample Viewer" }, programs.OrderBy(p => p).Select(p => p.Name));
            // Every 64-bit download URL must start with the running server's address, whatever
            // port it got.
            Assert.All(programs, p => Assert.StartsWith(_server.Address + "/downloads/", p.Url64));
            await Assert.ThrowsAnyAsync<Exception>(() => _api.GetGeneralProgramsAsync("unknown-token"));
        }

        [Fact]
        public async Task UpdatedProgramsAreCountedPerUser()
        {
            var user = await LoginAsync();
            // The counter may not exist yet; ?.Counter ?? 0 turns that into 0, so the check holds
            // on a first run and on later ones.
            var before = (await _api.GetUserUpdateInformationAsync(user.Id, user.Token)).FirstOrDefault(u => u.Name == "Example Editor")?.Counter ?? 0;

            await _api.SoftwareCounter(user.Token, LegacyHardwareId.GetID(), new[] { 1 });
            // Id 1 is sent twice, so its counter, listed as Example Editor, must rise by exactly 2
            // from the value read before; Demo Player only has to be listed.
            await _api.SoftwareCounter(user.Token, LegacyHardwareId.GetID(), new[] { 1, 3 });

            var updates = (await _api.GetUserUpdateInformationAsync(user.Id, user.Token)).ToList();
            Assert.Equal(before + 2, updates.Single(u => u.Name == "Example Editor").Counter);
            Assert.Contains(updates, u => u.Name == "Demo Player");
        }

        [Fact]
        public async Task InstallerReturnsTheSetupsExitCode()
        {
            var installer = new PackageInstaller();
            try
            {
                // The quotes keep "/name:QuaroVex Test Setup" one argument despite its spaces, and
                // exit code 0 makes the Installer write its record.
                Assert.Equal(0, await installer.InstallAsync(Installer, "\"/name:QuaroVex Test Setup\" /version:2.0 /exit:0", CancellationToken.None));
                // The synchronous Install returns exit code 2 as it is, and the Installer records
                // nothing for that code.
                Assert.Equal(2, installer.Install(Installer, "/name:Failed /exit:2"));
                Assert.Equal("2.0", InstalledPrograms.GetInstalledPrograms().Single(p => p.Name == "QuaroVex Test Setup").InstalledVersion);
                Assert.DoesNotContain(InstalledPrograms.GetInstalledPrograms(), p => p.Name == "Failed");
            }
            finally
            {
                // Only the successful setup left a key; with false, cleanup does not throw if that
                // key was never made.
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\QuaroVex Test Setup", false);
            }
        }

        [Fact]
        public async Task CancelEndsARunningSetup()
        {
            var cancel = new CancellationTokenSource();
            var started = DateTime.Now;
            // Started where no synchronization context is current, as in a console program.
            var install = Task.Run(() => new PackageInstaller().InstallAsync(Installer, "/name:Slow /wait:60", cancel.Token));
            // One second lets the setup process start before the cancel.
            await Task.Delay(1000);

            cancel.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => install);

            // Finishing well under the 60-second wait shows that cancellation did not wait for the
            // setup to end on its own.
            Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(30));
        }
    }
}
