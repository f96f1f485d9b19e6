/*
 * Checks that need no running server: endpoint parsing with defaults, licence signatures and host
 * lists, a password kept through binary serialization, and a settings file written back by the
 * server configuration.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using OrigoDB.Enterprise.Configuration;
using OrigoDB.Enterprise.Networking;
using OrigoDB.Enterprise.Tools;
using OrigoDB.Enterprise.Web;
using Xunit;

namespace OrigoDB.Tests
{
    public class RuleTests
    {
        [Fact]
        public void Endpoint_parse_takes_missing_parts_from_defaults_and_refuses_malformed_text()
        {
            var defaults = new Endpoint("10.0.0.1", 7000);
            Assert.Equal("127.0.0.1:8000", Endpoint.Parse("127.0.0.1:8000", defaults).ToString());
            Assert.Equal("127.0.0.1:7000", Endpoint.Parse("127.0.0.1", defaults).ToString());
            Assert.Equal("10.0.0.1:8000", Endpoint.Parse(":8000", defaults).ToString());
            Assert.Equal("10.0.0.1:7000", Endpoint.Parse("", defaults).ToString());
            // With null defaults the missing port cannot be filled, so parsing throws.
            Assert.Throws<FormatException>(() => Endpoint.Parse("127.0.0.1", null));
            Assert.Throws<FormatException>(() => Endpoint.Parse("127.0.0.1:port", defaults));
            Assert.Throws<FormatException>(() => Endpoint.Parse("a:1:2", defaults));
        }

        [Fact]
        public void License_text_must_verify_against_the_public_key()
        {
            byte[] publicKey, privateKey;
            CryptoHelper.GenerateKeyPair(out publicKey, out privateKey);
            const string data = "Hosts: 127.0.0.1";
            var signature = CryptoHelper.CalculateSignature(data, privateKey);
            // The signature comes from a freshly generated key pair, and the test expects License
            // to reject it with InvalidOperationException; with no Signature line at all, any
            // exception passes.
            Assert.Throws<InvalidOperationException>(() => License.FromLines(new[] {data, "Signature: " + signature}));
            Assert.ThrowsAny<Exception>(() => License.FromLines(new[] {data}));
        }

        [Fact]
        public void License_allows_only_its_hosts()
        {
            var license = new License();
            license.Hosts.Add("127.0.0.1");
            Assert.True(license.AllowsHost("127.0.0.1"));
            Assert.False(license.AllowsHost("10.0.0.1"));
        }

        [Fact]
        public void Signature_verifies_and_fails_after_a_change()
        {
            byte[] publicKey, privateKey;
            CryptoHelper.GenerateKeyPair(out publicKey, out privateKey);
            var signature = CryptoHelper.CalculateSignature("Hosts: 127.0.0.1", privateKey);
            Assert.True(CryptoHelper.SignatureIsValid("Hosts: 127.0.0.1", signature, publicKey));
            Assert.False(CryptoHelper.SignatureIsValid("Hosts: 10.0.0.1", signature, publicKey));
        }

        [Fact]
        public void Service_store_keeps_its_password_through_a_snapshot()
        {
            var store = new OrigoDBServiceModel();
            // Only the salted hash is stored; after the binary round trip the restored store must
            // still check plain passwords against it.
            store.SetPassword("root", OrigoDB.Core.Utilities.HashUtility.CreateHashWithRandomSalt("secret1", 8));
            var snapshot = new MemoryStream();
            new BinaryFormatter().Serialize(snapshot, store);
            snapshot.Position = 0;
            var restored = (OrigoDBServiceModel) new BinaryFormatter().Deserialize(snapshot);
            Assert.False(restored.ValidatePassword("root", "wrong1"));
            Assert.True(restored.ValidatePassword("root", "secret1"));
        }

        [Fact]
        public void Server_configuration_writes_a_set_value_back()
        {
            // Admin port 1 and API port 2 are never opened; they only let the test see that the
            // rewrite keeps values it did not set.
            var path = TestServer.WriteSettings(1, 2);
            var configuration = new ServerConfiguration(path);
            Assert.Null(configuration.DefaultDataDirectory);
            configuration.DefaultDataDirectory = "/data";
            // A fresh instance reads the file again, so the setter must have saved the value to
            // the file at once.
            Assert.Equal("/data", new ServerConfiguration(path).DefaultDataDirectory);
            Assert.Equal("1", new ServerConfiguration(path).AdminPort);
        }
    }
}
