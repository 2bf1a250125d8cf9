/*
 * Unit tests that pin down rules of the core library with no server involved. They cover version
 * comparison, number-insensitive name matching, sorting and id-based merging of program lists, and
 * the email and text helpers. They also cover password round trips through SecureString and
 * token-bound encryption, the storage file under ProgramData, and reading installed programs from
 * the current user's Uninstall key. The storage and registry tests write real files and keys and
 * remove them in finally blocks, so a failed assertion still cleans up.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Microsoft.Win32;
using QuaroVex.Core;
using QuaroVex.Core.Extensions;
using QuaroVex.Core.Models;
using QuaroVex.Core.Utilities;
using Xunit;

namespace QuaroVex.Tests
{
    public class CoreRulesTests
    {
        [Fact]
        public void MissingOrUnreadableVersionsCompareAsOlder()
        {
            Assert.True("2.0.1".ToVersion() > "2.0".ToVersion());
            // A null version must rank below any real one, and an unparseable string like
            // "unknown" the same way, so a missing or unreadable installed version looks older
            // than any published one.
            Assert.True("1.0".ToVersion() > ((string)null).ToVersion());
            Assert.True("1.0".ToVersion() > "unknown".ToVersion());
            // Null must not rank above an unreadable string: the two unreadable forms compare
            // equal or null lower, never the reverse.
            Assert.False(((string)null).ToVersion() > "garbage".ToVersion());
        }

        [Fact]
        public void RegistryNamesMatchWithoutTheirNumbers()
        {
            // Names that differ only in their digits must reduce to the same string, so "Sample
            // Viewer 1" and "Sample Viewer 12" match as one program; null passes through as null.
            Assert.Equal("Sample Viewer 1".RemoveNumbers(), "Sample Viewer 12".RemoveNumbers());
            Assert.Null(((string)null).RemoveNumbers());
        }

        [Fact]
        public void ProgramListsSortByNameAndMergeById()
        {
            var userPrograms = new List<Program> { new Program { Id = 2, Name = "b" }, new Program { Id = 1, Name = "A" } };
            var generalPrograms = new[] { new Program { Id = 1, Name = "A (general)" }, new Program { Id = 3, Name = "c" } };

            // Sort uses Program's own ordering, which must go by Name: "A" (id 1) comes before "b"
            // (id 2).
            userPrograms.Sort();

            Assert.Equal(new[] { 1, 2 }, userPrograms.Select(p => p.Id));
            // Union keeps the user list's id-1 entry and drops the general one with the same id,
            // so equality must rest on Id alone; id 3 is then appended, giving 1, 2, 3.
            Assert.Equal(new[] { 1, 2, 3 }, userPrograms.Union(generalPrograms).Select(p => p.Id));
        }

        [Fact]
        public void EmailAddressesAreChecked()
        {
            Assert.True("subscriber@example.com".IsValidEmailAddress());
            Assert.False("subscriber".IsValidEmailAddress());
            // A domain without a dot must be rejected, and so must a space in the local part and a
            // null address.
            Assert.False("subscriber@example".IsValidEmailAddress());
            Assert.False("sub scriber@example.com".IsValidEmailAddress());
            Assert.False(((string)null).IsValidEmailAddress());
        }

        [Fact]
        public void StatusGetsACapitalFirstLetter()
        {
            Assert.Equal("Active", "active".FirstCharToUpper());
            Assert.Equal(string.Empty, string.Empty.FirstCharToUpper());
        }

        [Fact]
        public void EnteredPasswordIsReadBack()
        {
            // The password goes in as plain text, comes out of NetworkCredential as a
            // SecureString, and ConvertToUnsecureString must give back the same characters.
            Assert.Equal("correct-horse", new NetworkCredential(string.Empty, "correct-horse").SecurePassword.ConvertToUnsecureString());
        }

        [Fact]
        public void PasswordDecryptsOnlyWithItsToken()
        {
            var encrypted = Encryption.Encrypt("correct-horse", "token-1", DataProtectionScope.LocalMachine);

            Assert.NotEqual("correct-horse", encrypted);
            Assert.Equal("correct-horse", Encryption.Decrypt(encrypted, "token-1", DataProtectionScope.LocalMachine));
            // Decryption needs the same token that was passed at encryption; any other token must
            // fail with a CryptographicException rather than return wrong text.
            Assert.ThrowsAny<CryptographicException>(() => Encryption.Decrypt(encrypted, "token-2", DataProtectionScope.LocalMachine));
        }

        [Fact]
        public void StorageFileLeftByAnEarlierVersionIsRead()
        {
            // Plain-text XML with UserName and Password elements, in the form an earlier version
            // wrote, is placed at the real storage path before anything reads it.
            File.WriteAllText(Storage.GetStoragePathAndFile(),
                "<Storage><UserName>subscriber@example.com</UserName><Password>correct-horse</Password></Storage>");
            try
            {
                Assert.StartsWith(Constants.ProgramData, Storage.GetStoragePathAndFile());
                Assert.True(Storage.StorageAlreadyExists());
                Assert.Equal("subscriber@example.com", Storage.GetStorageKey(Storage.ElementSelect.UserName));
                // The Password element comes back exactly as written, with no decryption applied
                // to this older form.
                Assert.Equal("correct-horse", Storage.GetStorageKey(Storage.ElementSelect.Password));
            }
            finally
            {
                File.Delete(Storage.GetStoragePathAndFile());
            }
            // Checked after the delete: StorageAlreadyExists must report false once the file is
            // gone.
            Assert.False(Storage.StorageAlreadyExists());
        }

        [Fact]
        public void InstalledProgramsAreReadFromTheUninstallKeys()
        {
            const string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\QuaroVexTestEntry";
            using (var entry = Registry.CurrentUser.CreateSubKey(key))
            {
                entry.SetValue("DisplayName", "QuaroVex Test Entry 7");
                entry.SetValue("DisplayVersion", "7.1.2");
            }
            // A second key with no DisplayName: the assertion below requires that such entries are
            // skipped rather than listed with a null name.
            Registry.CurrentUser.CreateSubKey(key + "Part").Dispose();
            try
            {
                var programs = InstalledPrograms.GetInstalledPrograms();

                // The DisplayName is reported unchanged, digits included, and exactly one entry
                // may carry it.
                var program = programs.Single(p => p.Name == "QuaroVex Test Entry 7");
                Assert.Equal("7.1.2", program.InstalledVersion);
                Assert.DoesNotContain(programs, p => p.Name == null);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(key);
                Registry.CurrentUser.DeleteSubKeyTree(key + "Part");
            }
        }
    }
}
