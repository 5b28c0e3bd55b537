/*
 * Checks the two gates a manifest passes before it is used: ManifestTrust.Verify on the signed
 * envelope and UpdateEngine.ValidateManifest on the parsed manifest. Each refusal is matched by
 * the exact message of the InvalidDataException it throws, so every case pins down which check
 * stopped it.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace AnyingLauncher.Tests
{
    public sealed class ManifestTests
    {
        /// <summary>
        /// A well-formed signedPayload, put in for the PAYLOAD marker, so that a case fails on its
        /// signature rather than on the payload.
        /// </summary>
        private static readonly string Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"schemaVersion\":1,\"product\":\"anying\"}"));

        /// <summary>
        /// The cases run from no signature fields, through an untrusted keyId and a value that is
        /// not base64, to a trusted keyId whose base64 value does not verify.
        /// </summary>
        [Theory]
        [InlineData("{\"product\":\"anying\"}", "版本清单缺少受信任的数字签名。")]
        [InlineData("{\"signedPayload\":\"PAYLOAD\",\"signature\":{\"algorithm\":\"RSA-SHA256\",\"keyId\":\"another-key\",\"value\":\"AAAA\"}}", "版本清单缺少受信任的数字签名。")]
        [InlineData("{\"signedPayload\":\"PAYLOAD\",\"signature\":{\"algorithm\":\"RSA-SHA256\",\"keyId\":\"anying-update-2026-01\",\"value\":\"not base64\"}}", "版本清单签名编码无效。")]
        [InlineData("{\"signedPayload\":\"PAYLOAD\",\"signature\":{\"algorithm\":\"RSA-SHA256\",\"keyId\":\"anying-update-2026-01\",\"value\":\"SIGNATURE\"}}", "版本清单数字签名验证失败，已停止更新和启动。")]
        public void VerifyRefusesEnvelopesWithoutTheTrustedSignature(string envelope, string message)
        {
            // SIGNATURE becomes the base64 of 384 zero bytes, which decodes without error, so the
            // last case can only fail in the verification itself.
            string json = envelope.Replace("PAYLOAD", Payload).Replace("SIGNATURE", Convert.ToBase64String(new byte[384]));
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => ManifestTrust.Verify(json)).Message);
        }

        /// <summary>
        /// Each case fills in what the one before it lacked and breaks one further field: the
        /// product, the update policy, a full package URL of only a space, then a versionTicket of
        /// "short".
        /// </summary>
        [Theory]
        [InlineData("{\"schemaVersion\":1,\"product\":\"other\",\"launcher\":{},\"client\":{}}", "版本服务返回了不支持的清单。")]
        [InlineData("{\"schemaVersion\":1,\"product\":\"anying\",\"launcher\":{},\"client\":{\"updatePolicy\":\"later\"}}", "版本清单的更新级别无效。")]
        [InlineData("{\"schemaVersion\":1,\"product\":\"anying\",\"launcher\":{},\"client\":{\"updatePolicy\":\"required\",\"fullPackage\":{\"url\":\" \"}}}", "版本清单缺少完整客户端包。")]
        [InlineData("{\"schemaVersion\":1,\"product\":\"anying\",\"launcher\":{},\"client\":{\"updatePolicy\":\"required\",\"fullPackage\":{\"url\":\"full.zip\"},\"versionTicket\":\"short\"}}", "版本清单缺少服务端版本票据。")]
        public void ValidateManifestRefusesIncompleteManifests(string json, string message)
        {
            // The JSON is parsed first and handed straight to ValidateManifest, as
            // Install.Manifest does, so the assertion only sees the validator's refusal.
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => UpdateEngine.ValidateManifest(JsonStore.Parse<ReleaseManifest>(json))).Message);
        }
    }
}
