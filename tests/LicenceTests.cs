/*
 * Tests that the service refuses licences it cannot verify: with no licence file, an unsigned
 * licence, or one signed with another key, validity is false and the expiry comes back as
 * DateTime.MinValue.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

using Xunit;

namespace JalraNo.Feedsource.Provider.Tests
{
    public class LicenceTests
    {
        /// <summary>
        /// An unsigned licence whose expiry lies in the future, so only the signature check can
        /// make it fail.
        /// </summary>
        private const string Licence = "<License><Expiry>2099-12-31</Expiry></License>";

        [Fact]
        public void WithoutALicenceFileTheLicenceIsInvalidWithNoExpiry()
        {
            using (var service = new Service(Service.NewProgramFolder()))
            {
                Assert.False(service.Client.IsLicenseValid());
                Assert.Equal(DateTime.MinValue, service.Client.GetLicenseExpiry());
            }
        }

        [Fact]
        public void LicencesNotSignedWithTheMakersKeyAreRefused()
        {
            var program = Service.NewProgramFolder();

            using (var service = new Service(program))
            {
                foreach (var licence in new[] { Licence, SignedWithAnotherKey() })
                {
                    // Written while the service runs; GetLicenseExiry loads the file on each call,
                    // so no restart is needed.
                    File.WriteAllText(Path.Combine(program, "License.xml"), licence);

                    Assert.False(service.Client.IsLicenseValid());
                    Assert.Equal(DateTime.MinValue, service.Client.GetLicenseExpiry());
                }
            }
        }

        /// <summary>
        /// An enveloped signature over the whole document, as the maker's would be, with a key of
        /// the test's own.
        /// </summary>
        private static string SignedWithAnotherKey()
        {
            // PreserveWhitespace matches how LicenseManager loads the file, so the text signed is
            // the text checked.
            var document = new XmlDocument() { PreserveWhitespace = true };
            document.LoadXml(Licence);

            using (var key = new RSACryptoServiceProvider(2048))
            {
                var signedXml = new SignedXml(document) { SigningKey = key };
                // An empty URI refers to the whole document, and the enveloped transform leaves
                // the signature out of its own digest, which is the one form LicenseManager
                // accepts.
                var reference = new Reference(string.Empty);
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                signedXml.AddReference(reference);
                signedXml.ComputeSignature();
                // The signature goes inside the root element, where LicenseManager expects exactly
                // one Signature.
                document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            }

            return document.OuterXml;
        }
    }
}
