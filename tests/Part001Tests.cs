/*
 * Checks the SHA-512 digest and the seed generator against the framework, then the registration
 * code's licence check against in-memory organizations, then three component activities run
 * through the host. The licence tests share LicenseKeyStatus's last result, so they sit in one
 * collection that runs serially. They use keys whose signature the key's owner did not make, and
 * organizations with no licence key update record, so the check refuses or reports NotRegistered.
 * Bitly with no token returns the long URL with a scheme. With a token, it reaches the licence
 * check and fails.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using CrmHost;
using FakeXrmEasy.Plugins;
using Microsoft.Xrm.Sdk;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Prng;
using TelriNia.Xrm.PowerPack.PowerBitly.Workflows;
using TelriNia.Xrm.PowerPack.Registration;
using Xunit;
using static PowerPack.Tests.Crm;

namespace PowerPack.Tests
{
    public class DigestTests
    {
        /// <summary>
        /// Each byte is i*31+7 mod 256, for example 7, 38, 69, so the input is not uniform and a
        /// wrong offset changes the hash.
        /// </summary>
        private static byte[] Data(int length)
        {
            return Enumerable.Range(0, length).Select(i => (byte)(i * 31 + 7)).ToArray();
        }

        /// <summary>
        /// DoFinal writes the 64-byte hash and also resets the digest, which the copy test relies
        /// on.
        /// </summary>
        private static byte[] Finish(Sha512Digest digest)
        {
            var output = new byte[digest.GetDigestSize()];
            digest.DoFinal(output, 0);
            return output;
        }

        /// <summary>
        /// The lengths cover empty input, the 112-byte point at which SHA-512's padding and 16-byte
        /// length no longer fit in the last 128-byte block, the block edges at 127, 128 and 129,
        /// and input spanning many blocks.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(111)]
        [InlineData(112)]
        [InlineData(127)]
        [InlineData(128)]
        [InlineData(129)]
        [InlineData(1000)]
        public void Sha512DigestMatchesTheFrameworkFedInPieces(int length)
        {
            byte[] data = Data(length);
            var digest = new Sha512Digest();
            int offset = 0;
            // Each pass feeds one byte through Update and up to 37 through BlockUpdate, so both
            // paths meet uneven offsets. For length 111 there are three passes, of 38, 38 and 35
            // bytes. For length 0 the loop is skipped and the empty hash is compared.
            while (offset < length)
            {
                digest.Update(data[offset++]);
                int piece = Math.Min(37, length - offset);
                digest.BlockUpdate(data, offset, piece);
                offset += piece;
            }
            Assert.Equal(SHA512.HashData(data), Finish(digest));
        }

        [Fact]
        public void CopiedDigestFinishesAlikeAndDoFinalResets()
        {
            byte[] data = Data(300);
            var digest = new Sha512Digest();
            digest.BlockUpdate(data, 0, 150);
            // The copy constructor carries over the 150 bytes already fed, so the copy and the
            // original each finish the same 300-byte hash on their own.
            var copy = new Sha512Digest(digest);
            digest.BlockUpdate(data, 150, 150);
            copy.BlockUpdate(data, 150, 150);
            Assert.Equal(SHA512.HashData(data), Finish(copy));
            Assert.Equal(SHA512.HashData(data), Finish(digest));
            // Because DoFinal reset the digest, ten more bytes must give the hash of those ten
            // alone, not of 310.
            digest.BlockUpdate(data, 0, 10);
            Assert.Equal(SHA512.HashData(data.Take(10).ToArray()), Finish(digest));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SeedGeneratorReturnsTheBytesAsked(bool fast)
        {
            // Only the length is checked, since the bytes are random; both the fast and the slow
            // mode are asked for 16.
            Assert.Equal(16, new ThreadedSeedGenerator().GenerateSeed(16, fast).Length);
        }
    }

    /// <summary>LicenseKeyStatus shares its last result between threads: every test that reaches it runs here, one at a time.</summary>
    [CollectionDefinition("Licence", DisableParallelization = true)]
    public class LicenceCollection
    {
    }

    [Collection("Licence")]
    public class LicenceTests
    {
        /// <summary>
        /// This is the check's message when the organization holds no licence key update record:
        /// the count 0, followed by the full stop.
        /// </summary>
        private const string ExpectedOneUpdate = "Expected exactly one licence key update record, found 0.";

        /// <summary>
        /// Names the settings entity, its name and value columns, and the row to read;
        /// Bitly_OAuth_Token is also the row that turns on the licence check in the Bitly test.
        /// </summary>
        private static readonly ConfigEntityInfo KeyInfo = new ConfigEntityInfo
        {
            EntityName = "ppds_configsettings", NameField = "ppds_name", ValueField = "ppds_value", NameFieldValue = "Bitly_OAuth_Token"
        };

        /// <summary>A well-formed key: a future expiration date and a 128-byte signature that the key's owner did not make.</summary>
        private static string ForgedKey()
        {
            // 128 bytes is the size of a 1024-bit RSA signature, so the key is well formed; the
            // bytes follow i*13+1 mod 256.
            var signature = Enumerable.Range(0, 128).Select(i => (byte)(i * 13 + 1)).ToArray();
            signature[0] = 1;
            // KeyString encodes the expiration date, a year ahead, together with the signature,
            // and the LicenseKey(string) constructor reads both back.
            return new LicenseKey { ExpirationDate = DateTime.UtcNow.AddYears(1), Signature = signature }.KeyString;
        }

        /// <summary>
        /// Gives back Key as the cloud's answer, which is null unless set, and keeps the last key
        /// it is asked to save, so a test can see what was handed on.
        /// </summary>
        private class Caller : IGetLicenseKeyFromCloud
        {
            public string Key;

            public string Saved;

            public string CloudCallGetLicenseKey()
            {
                return Key;
            }

            public void SaveLicenseKey(string strKey)
            {
                Saved = strKey;
            }
        }

        /// <summary>The services CRM hands a plug-in, as the calling plug-in passes them on.</summary>
        private static IServiceProvider Provider(Host host)
        {
            // Builds the provider from FakeXrmEasy's default plug-in context, so the code under
            // test reaches the host's in-memory data through it.
            return host.Context.GetPluginContextProperties().GetServiceProvider(host.Context.GetDefaultPluginContext());
        }

        private static LicenseKeyStatus ThroughPlugin(Caller caller, Host host)
        {
            // The constructor runs the whole check; the tests then read its outcome from the
            // returned status.
            return new LicenseKeyStatus(new ConfigEntityInfo { EntityName = "ppds_configsettings", NameField = "ppds_name", ValueField = "ppds_value" }, "Bitly", Provider(host), caller);
        }

        [Fact]
        public void ValidationRefusesAKeyNotSignedByItsOwner()
        {
            string forged = ForgedKey();
            // The key parses to a future date and a full-length signature, so the throw comes from
            // the signature itself, not from the format or the expiry.
            var key = new LicenseKey(forged);
            Assert.True(key.ExpirationDate > DateTime.UtcNow);
            Assert.Equal(128, key.Signature.Length);
            Assert.ThrowsAny<Exception>(() => LicenseKeyStatus.ValidateKeyGetExpirationDate(forged, Guid.NewGuid(), "powerpack", "Bitly"));
        }

        [Fact]
        public void OrganizationWithoutKeyOrUpdateRecordFailsTheCheck()
        {
            var host = new Host(new Entity[0]);
            // Both overloads fail with the same message when the organization is empty: the one
            // given the organization's details, and the one reading them from a service provider.
            var ex = Assert.ThrowsAny<Exception>(() => LicenseKeyStatus.ConfirmRegistration(KeyInfo, "Bitly", Guid.NewGuid(), "powerpack", host.Service));
            Assert.Equal(ExpectedOneUpdate, ex.Message);
            Assert.Equal(ExpectedOneUpdate, Assert.ThrowsAny<Exception>(() => LicenseKeyStatus.ConfirmRegistration(KeyInfo, "Bitly", Provider(host))).Message);
        }

        [Fact]
        public void StoredKeyIsReadNewestFirstAndOlderCopiesDeleted()
        {
            // There are two LicenseKey rows. The older holds text that is not a key, and the
            // newer, a day more recent, holds a well-formed key.
            Entity older = Rec("ppds_configsettings", ("ppds_name", "LicenseKey"), ("ppds_value", "older"), ("modifiedon", DateTime.UtcNow.AddDays(-2)));
            Entity newest = Rec("ppds_configsettings", ("ppds_name", "LicenseKey"), ("ppds_value", ForgedKey()), ("modifiedon", DateTime.UtcNow.AddDays(-1)));
            var host = new Host(new[] { older, newest });
            LicenseKeyStatus status = ThroughPlugin(new Caller(), host);
            // The error expected is the one raised for the newer row's signature, which shows that
            // the newest row is the one validated.
            Assert.False(status.Success);
            Assert.Equal("block incorrect", status.ErrorMessage);
            // Only the newest row is left afterwards, so older copies of the key row are deleted
            // during the check.
            Assert.Equal(newest.Id, host.Context.CreateQuery("ppds_configsettings").Single().Id);
        }

        [Fact]
        public void CallerWithoutKeyLeavesTheFeatureNotRegistered()
        {
            // With no key from the cloud and none stored, the check still succeeds, with
            // NotRegistered as its status.
            LicenseKeyStatus status = ThroughPlugin(new Caller(), new Host(new Entity[0]));
            Assert.True(status.Success);
            Assert.Equal("NotRegistered", status.Status);
            Assert.Equal("This feature is not registered for this organization.", status.StatusMessage);
            Assert.False(status.CurrentRegistrationConfirmed);
        }

        [Fact]
        public void CallerWithForgedKeyIsRefusedAndTheKeyHandedOnToSave()
        {
            // The key from the cloud is handed to SaveLicenseKey even though validation then
            // fails, and the error text is also used as the status message.
            var caller = new Caller { Key = ForgedKey() };
            LicenseKeyStatus status = ThroughPlugin(caller, new Host(new Entity[0]));
            Assert.False(status.Success);
            Assert.False(status.CurrentRegistrationConfirmed);
            Assert.Equal(caller.Key, caller.Saved);
            Assert.Equal(status.ErrorMessage, status.StatusMessage);
            // The JSON keeps null members, so Status appears as null rather than being left out.
            string json = status.ToJSONString();
            Assert.Contains("\"Success\":false", json);
            Assert.Contains("\"Status\":null", json);
            Assert.Contains("\"ErrorMessage\":\"" + status.ErrorMessage, json);
        }

        [Fact]
        public void BitlyWithoutSettingsGivesTheLongUrlWithOneScheme()
        {
            var host = new Host(new Entity[0]);
            Assert.Equal("http://www.example.com", host.Run(new Bitly(), null, ("sourceurl", "www.example.com"))["bitlyUrl"]);
            Assert.Equal("http://www.example.com", host.Run(new Bitly(), null, ("sourceurl", "http://www.example.com"))["bitlyUrl"]);
            Assert.Equal("https://www.example.com", host.Run(new Bitly(), null, ("sourceurl", "https://www.example.com"))["bitlyUrl"]);
        }

        [Fact]
        public void BitlyWithATokenRunsTheLicenceCheckWhichRefuses()
        {
            // A token row makes the activity run the licence check, which fails for want of an
            // update record; its message reaches the caller inside the run's exception, so the
            // test matches with Contains.
            var host = new Host(new[] { Rec("ppds_configsettings", ("ppds_name", "Bitly_OAuth_Token"), ("ppds_value", "token")) });
            var ex = Assert.ThrowsAny<Exception>(() => host.Run(new Bitly(), null, ("sourceurl", "www.example.com")));
            Assert.Contains(ExpectedOneUpdate, ex.Message);
        }
    }

    public class ComponentActivityTests
    {
        [Fact]
        public void CleanStripsAddressesWithAScheme()
        {
            var host = new Host(new Entity[0]);
            // Each address that starts with a scheme is cut up to the next space, and the spaces
            // around it stay, so two spaces are left where each address was.
            var outputs = host.Run(new Clean(), null, ("FieldtoClean", "Visit http://www.example.com/page or ftp://10.0.0.1/files today"));
            Assert.Equal("Visit  or  today", outputs["CleanedField"]);
        }

        [Fact]
        public void GetGuidGivesTheRegardingObjectElseTheRecord()
        {
            // The note's objectid points at the lead, so the run on the note gives the lead's id.
            // The lead has no such reference, so the run on the lead gives its own id.
            Entity lead = Rec("lead");
            Entity note = Rec("annotation", ("objectid", lead.ToEntityReference()));
            var host = new Host(new[] { lead, note });
            Assert.Equal(lead.Id.ToString(), host.Run(new getGuid(), note.ToEntityReference())["Guid"]);
            Assert.Equal(lead.Id.ToString(), host.Run(new getGuid(), lead.ToEntityReference())["Guid"]);
        }
    }
}
