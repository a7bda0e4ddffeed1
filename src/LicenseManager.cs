using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

using log4net;

namespace JalraNo.Feedsource.Provider
{
    /// <summary>
    /// Reads the licence file named by the LicenseFile setting: an XML document whose Expiry element
    /// holds the licence's expiry date, signed by the maker with an enveloped XML signature over the
    /// whole document. Only the maker's public key is held here, so no licence can be made with it.
    /// </summary>
    public class LicenseManager : ILicenseManager
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static LicenseManager _instance;

        private const string PublicKey = "<RSAKeyValue><Modulus>uFq5un9x+ncEwrqbkmm8fMZiJwvnyjMbRApsr9/JMwcSoMFgmDzy0FItCuhkubXLjku9n2TnYjtdtZP/EL2lPd+68PD7WrUGWq9m51DStK4PSu5/fxIAxB32GH5fu2JmXf5bqcYXyDValqW295QNupoxMA5Z8q5POGSRldkvq9VahFn9Uxaf+8usGN6CHkDaUOiMc2U4duPBGVP8eluRKoe/SSwho77KbkfaNyF7dl89p4QvFTkQrcr5EDrwpn5mvRYwVe+K+9jgAyi/305f3Jl481aQek9Bvo0LY4+ycotUO4IaQQJANccTg+q4mPgolRoZEnwXi5m1mtzht611Yw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public static LicenseManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new LicenseManager();
                }

                return _instance;
            }
        }

        /// <summary>
        /// True only for a licence whose signature checks out and whose expiry date is not past.
        /// </summary>
        public bool IsLicenseValid()
        {
            return GetLicenseExiry() >= DateTime.Today;
        }

        /// <summary>
        /// The expiry of a licence whose signature checks out, also when it is past; DateTime.MinValue
        /// when there is no licence file, it cannot be read or its signature does not check out.
        /// </summary>
        public DateTime GetLicenseExiry()
        {
            try
            {
                var document = new XmlDocument() { PreserveWhitespace = true };
                document.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["LicenseFile"]));

                var signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);

                if (signatures.Count == 1)
                {
                    var signedXml = new SignedXml(document);
                    signedXml.LoadXml((XmlElement)signatures[0]);

                    using (var key = new RSACryptoServiceProvider())
                    {
                        key.FromXmlString(PublicKey);

                        // The one reference must be the whole document, so no unsigned part can
                        // carry the expiry.
                        if (signedXml.SignedInfo.References.Count == 1 && ((Reference)signedXml.SignedInfo.References[0]).Uri == string.Empty && signedXml.CheckSignature(key))
                        {
                            return XmlConvert.ToDateTime(document.DocumentElement["Expiry"].InnerText, XmlDateTimeSerializationMode.Local);
                        }
                    }
                }

                if (Log.IsWarnEnabled)
                {
                    Log.Warn("The licence's signature does not check out");
                }
            }
            catch (Exception ex)
            {
                if (Log.IsWarnEnabled)
                {
                    Log.Warn(string.Format("The licence could not be read ({0})", ex.Message));
                }
            }

            return DateTime.MinValue;
        }
    }
}
