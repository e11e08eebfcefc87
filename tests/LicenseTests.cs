using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Rise;
using Xunit;

namespace Rise.Tests
{
    public class LicenseTests : RiseTest
    {
        /// <summary>
        /// Wraps the real protected store in the test data folder and counts saves so tests can
        /// check how often state is written.
        /// </summary>
        private sealed class CountingStore : ILicenseStore
        {
            public readonly ProtectedLicenseStore Inner = new ProtectedLicenseStore(AppIdentity.DataFolder);
            public int Saves;
            public LicenseState Load() { return Inner.Load(); }
            public void Save(LicenseState state) { Saves++; Inner.Save(state); }
        }

        private LicenseManager Manager(ILicenseStore store, LicenseVerifier verifier = null)
        {
            // Uses the production public keys unless a test passes its own verifier.
            return new LicenseManager(Clock, store, verifier ?? LicenseVerifier.FromPublicKeys(ProductionTrust.PublicKeys), "device");
        }

        private static string Sign(RSACryptoServiceProvider key, string payload)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(payload);
            // Builds a code as Base64 of the UTF-8 payload, a dot, then Base64 of its RSA SHA-256
            // signature.
            return Convert.ToBase64String(bytes) + "." + Convert.ToBase64String(key.SignData(bytes, "SHA256"));
        }

        [Fact]
        public void TrialStartsAndExpiresAfterFourteenDaysSavedOnce()
        {
            DateTimeOffset start = Clock.UtcNow;
            var store = new CountingStore();
            LicenseSnapshot first = Manager(store).Refresh();
            Assert.Equal(LicenseStatus.Trial, first.Status);
            // The trial lasts exactly 14 days from the first refresh.
            Assert.Equal(start.AddDays(14), first.EndsAt);
            Assert.Equal(TimeSpan.FromDays(14), first.Remaining);

            // A new manager on the same store continues the saved trial instead of starting
            // another.
            LicenseManager manager = Manager(store);
            Clock.UtcNow = start.AddDays(14).AddSeconds(-20);
            manager.Refresh();
            int saves = store.Saves;
            Clock.UtcNow = start.AddDays(14);
            // Expiry is inclusive: at exactly 14 days the status is already Expired.
            Assert.Equal(LicenseStatus.Expired, manager.Refresh().Status);
            Clock.UtcNow = start.AddDays(14).AddSeconds(20);
            manager.Refresh();
            // Only one of the two refreshes around expiry saves, so an expired state is not
            // rewritten on every refresh.
            Assert.Equal(saves + 1, store.Saves);
            Assert.Equal(TimeSpan.Zero, manager.Current.Remaining);
            Clock.UtcNow = start.AddDays(13);
            // A fresh manager whose clock is earlier than the saved last-seen time reports
            // ClockChanged.
            Assert.Equal(LicenseStatus.ClockChanged, Manager(store).Refresh().Status);
        }

        [Fact]
        public void ClockSetBackOverFiveMinutesBlocksAndSmallStepsAreClamped()
        {
            DateTimeOffset start = Clock.UtcNow;
            LicenseManager manager = Manager(new CountingStore());
            manager.Refresh();
            Clock.UtcNow = start.AddDays(1);
            manager.Refresh();
            Clock.UtcNow = start.AddDays(1).AddMinutes(-4);
            // Going back 4 minutes is within the 5-minute allowance: still Trial.
            LicenseSnapshot clamped = manager.Refresh();
            Assert.Equal(LicenseStatus.Trial, clamped.Status);
            // Remaining is 13 days, not 13 days and 4 minutes, because time is clamped to the
            // latest moment seen.
            Assert.Equal(TimeSpan.FromDays(13), clamped.Remaining);
            Clock.UtcNow = start.AddDays(1).AddMinutes(-6);
            LicenseSnapshot back = manager.Refresh();
            Assert.Equal(LicenseStatus.ClockChanged, back.Status);
            // Going back 6 minutes blocks use, and Remaining still measures from the latest moment
            // seen.
            Assert.Equal(TimeSpan.FromDays(13), back.Remaining);
            Assert.False(back.Allowed);
            Clock.UtcNow = start.AddDays(1);
            // The block lifts once the clock catches up again.
            Assert.True(manager.Refresh().Allowed);
        }

        [Fact]
        public void UnreadableRecordOrInvalidStoredLicenseBlocks()
        {
            Manager(new CountingStore()).Refresh();
            File.WriteAllText(Data("license.dat"), "garbage");
            File.WriteAllText(Data("license.bak"), "garbage");
            LicenseManager broken = Manager(new CountingStore());
            // When neither the record nor its backup can be read, the status is StorageError.
            Assert.Equal(LicenseStatus.StorageError, broken.Refresh().Status);
            File.Delete(Data("license.dat"));
            File.Delete(Data("license.bak"));
            // Deleting both files does not make it a fresh trial again.
            Assert.Equal(LicenseStatus.StorageError, broken.Refresh().Status);

            var store = new CountingStore();
            store.Inner.Save(new LicenseState { StartedAt = Clock.UtcNow, LastSeen = Clock.UtcNow, InstallId = Guid.NewGuid().ToString("N"), LicenseCode = "forged" });
            // A stored license code that fails verification gives InvalidLicense.
            Assert.Equal(LicenseStatus.InvalidLicense, Manager(store).Refresh().Status);
        }

        [Fact]
        public void StoreFallsBackToBackupAndRefusesConflicts()
        {
            var store = new ProtectedLicenseStore(AppIdentity.DataFolder);
            // An empty folder loads as null, meaning no record yet.
            Assert.Null(store.Load());
            Clock.UtcNow = new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);
            var state = new LicenseState { StartedAt = Clock.UtcNow, LastSeen = Clock.UtcNow, InstallId = Guid.NewGuid().ToString("N") };
            store.Save(state);
            byte[] older = File.ReadAllBytes(Data("license.dat"));
            state.LastSeen = state.LastSeen.AddHours(1);
            store.Save(state);
            File.WriteAllBytes(Data("license.bak"), older);
            // When both files read, the newer main record wins over the older backup.
            Assert.Equal(state.LastSeen, store.Load().LastSeen);
            File.WriteAllBytes(Data("license.dat"), new byte[] { 1, 2, 3 });
            // A corrupt main record falls back to the backup, one hour older.
            Assert.Equal(state.LastSeen.AddHours(-1), store.Load().LastSeen);

            var other = new LicenseState { StartedAt = Clock.UtcNow, LastSeen = Clock.UtcNow, InstallId = Guid.NewGuid().ToString("N") };
            new ProtectedLicenseStore(Data("other")).Save(other);
            // Puts another install's record next to this install's backup.
            File.Copy(Path.Combine(Data("other"), "license.dat"), Data("license.dat"), true);
            File.WriteAllBytes(Data("license.bak"), older);
            // Records from different installs conflict, so loading throws instead of choosing one.
            Assert.Throws<InvalidDataException>(() => store.Load());
            File.Delete(Data("license.dat"));
            File.Delete(Data("license.bak"));
            // Once records have existed, losing both files throws, unlike the null from the empty
            // folder earlier.
            Assert.Throws<InvalidDataException>(() => store.Load());
        }

        [Fact]
        public void VerifierRejectsMalformedForeignAndUnknownCodes()
        {
            using (var key = new RSACryptoServiceProvider(2048))
            {
                string publicKey = key.ToXmlString(false);
                var verifier = new LicenseVerifier(publicKey);
                string keyId;
                using (SHA256 sha = SHA256.Create())
                    keyId = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(publicKey))).Replace("-", "").ToLowerInvariant();
                string error;
                // A RISE1 payload is the format tag, product, a 1, the device id and an order id,
                // one per line; RISE2 adds the key id after the 1.
                Assert.True(verifier.Verify(Sign(key, "RISE1\nRiseReminder\n1\ndevice\norder-1"), "device", out error));
                Assert.True(verifier.Verify(Sign(key, "RISE2\nRiseReminder\n1\n" + keyId + "\ndevice\norder-1"), "device", out error));
                Assert.Null(error);
                // Malformed text, another device, another product, an order id with a space, and a
                // RISE2 key id that matches no key all fail the same way.
                foreach (string code in new[] {
                    "not a code",
                    Sign(key, "RISE1\nRiseReminder\n1\nother\norder-1"),
                    Sign(key, "RISE1\nOtherProduct\n1\ndevice\norder-1"),
                    Sign(key, "RISE1\nRiseReminder\n1\ndevice\norder 1"),
                    Sign(key, "RISE2\nRiseReminder\n1\n" + new string('a', 64) + "\ndevice\norder-1") })
                {
                    Assert.False(verifier.Verify(code, "device", out error));
                    Assert.Equal("invalid", error);
                }
                // A code signed with this test key is refused by the production keys.
                Assert.False(LicenseVerifier.FromPublicKeys(ProductionTrust.PublicKeys).Verify(Sign(key, "RISE1\nRiseReminder\n1\ndevice\norder-1"), "device", out error));
                // With no key the verifier reports unconfigured instead of invalid.
                Assert.False(new LicenseVerifier(null).Verify("x", "device", out error));
                Assert.Equal("unconfigured", error);
                // A key containing private parts is refused, as is a duplicate in the key list.
                Assert.Throws<ArgumentException>(() => new LicenseVerifier(key.ToXmlString(true)));
                Assert.Throws<ArgumentException>(() => LicenseVerifier.FromPublicKeys(new[] { publicKey, publicKey }));
            }
        }

        [Fact]
        public void RejectedActivationLeavesStorageUntouched()
        {
            string error;
            Assert.False(Manager(new CountingStore()).TryActivate("RISE1.junk", out error));
            Assert.Equal("invalid", error);
            // A rejected activation writes nothing: the data folder is not even created.
            Assert.False(Directory.Exists(AppIdentity.DataFolder));
        }

        [Fact]
        public void ActivationClientPassesGrantOrErrorAndReportsNetworkFailures()
        {
            // A 200 answer's license field is passed through as the granted code.
            var request = Serve(200, "{\"license\":\"RISE1.granted\"}");
            Assert.Equal("RISE1.granted", ManualActivationClient.Redeem("RISE-A1.X", "device").Result.LicenseCode);
            // The request body must contain both the activation code and the device id.
            Assert.Equal(new[] { "RISE-A1.X", "device" }, new[] { "RISE-A1.X", "device" }.Where(request.Result.Contains));
            Serve(409, "{\"error\":\"code_used\"}");
            // A 409 answer's error field is passed through as it is.
            Assert.Equal("code_used", ManualActivationClient.Redeem("RISE-A1.X", "device").Result.Error);
            // A server error or a body without a license or error field is reported as network.
            foreach (string answer in new[] { "<html>bad gateway</html>", "{}" })
            {
                Serve(502, answer);
                Assert.Equal("network", ManualActivationClient.Redeem("RISE-A1.X", "device").Result.Error);
            }
            // No answer at all is also reported as network.
            Serve(0, null);
            Assert.Equal("network", ManualActivationClient.Redeem("RISE-A1.X", "device").Result.Error);
        }
    }
}
