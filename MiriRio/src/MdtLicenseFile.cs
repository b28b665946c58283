/*
 * Builds, loads, signs and checks a license held as an XML tree with product, creator, component
 * and key sections. The constructor creates the empty tree and keeps a field for every element,
 * and the properties read and write those elements' text. SignatureData hashes each product,
 * creator and component value with MyHashCode into a hex string, and CalculateKey signs that
 * string with RSA over SHA-1. Generate stores that signature in key and saves the document. Load
 * fills the fields from a file and succeeds only when the stored key equals a freshly computed
 * one.
 */
using System;
using System.Xml;
using System.Text;
using System.Security.Cryptography;

namespace MiriRio
{
    public class MdtLicenseFile
    {
        #region Private fields

        /// <summary>
        /// Document that owns every element below; SaveAsXml writes it out.
        /// </summary>
        private XmlDocument _xmlLicenseFile;

        /// <summary>
        /// Root element. Load replaces it with the root read from a file, which is then only used
        /// to look up values.
        /// </summary>
        private XmlNode _licenseKey;

        /// <summary>
        /// Section elements whose children, in creation order, feed SignatureData, so their order
        /// decides the signed string.
        /// </summary>
        private XmlNode _product;
        private XmlNode _productCard;
        private XmlNode _productName;
        private XmlNode _productCode;
        private XmlNode _productHardware;
        private XmlNode _productSerial;
        private XmlNode _productId;

        private XmlNode _creator;
        private XmlNode _creatorName;
        private XmlNode _creatorSite;
        private XmlNode _creatorEmail;

        private XmlNode _components;
        private XmlNode _infrared;
        private XmlNode _bluetooth;
        private XmlNode _applications;
        private XmlNode _voice;
        private XmlNode _wheelchair;
        private XmlNode _zwave;
        private XmlNode _wifi;
        private XmlNode _gsm;

        /// <summary>
        /// Holds the signature text. It is not part of SignatureData, so setting it does not change
        /// the computed key.
        /// </summary>
        private XmlNode _key;

        #endregion

        #region Public properties

        /// <summary>
        /// Getter parses the trimmed text. On a new instance the text is empty, so reading throws
        /// until a value is set.
        /// </summary>
        public UInt32 ProductCard
        {
            get
            {
                return UInt32.Parse(_productCard.InnerText.Trim());
            }
            set
            {
                _productCard.InnerText = value.ToString();
            }
        }

        public String ProductName
        {
            get
            {
                return _productName.InnerText;
            }
            set
            {
                 _productName.InnerText = value;
            }
        }

        public String ProductCode
        {
            get
            {
                return _productCode.InnerText;
            }
            set
            {
                _productCode.InnerText = value;
            }
        }

        public UInt32 ProductHardware
        {
            get
            {
                return UInt32.Parse(_productHardware.InnerText.Trim());
            }
            set
            {
                _productHardware.InnerText = value.ToString();
            }
        }

        public UInt32 ProductSerial
        {
            get
            {
                return UInt32.Parse(_productSerial.InnerText.Trim());
            }
            set
            {
                _productSerial.InnerText = value.ToString();
            }
        }

        public String ProductId
        {
            get
            {
                return _productId.InnerText;
            }
            set
            {
                _productId.InnerText = value;
            }
        }

        public String CreatorName
        {
            get
            {
                return _creatorName.InnerText;
            }
            set
            {
                _creatorName.InnerText = value;
            }
        }

        public String CreatorSite
        {
            get
            {
                return _creatorSite.InnerText;
            }
            set
            {
                _creatorSite.InnerText = value;
            }
        }

        public String CreatorEmail
        {
            get
            {
                return _creatorEmail.InnerText;
            }
            set
            {
                _creatorEmail.InnerText = value;
            }
        }

        public String Infrared
        {
            get
            {
                return _infrared.InnerText;
            }
            set
            {
                _infrared.InnerText = value;
            }
        }

        public String Bluetooth
        {
            get
            {
                return _bluetooth.InnerText;
            }
            set
            {
                _bluetooth.InnerText = value;
            }
        }

        public String Applications
        {
            get
            {
                return _applications.InnerText;
            }
            set
            {
                _applications.InnerText = value;
            }
        }

        public String Voice
        {
            get
            {
                return _voice.InnerText;
            }
            set
            {
                _voice.InnerText = value;
            }
        }

        public String Wheelchair
        {
            get
            {
                return _wheelchair.InnerText;
            }
            set
            {
                _wheelchair.InnerText = value;
            }
        }

        public String Zwave
        {
            get
            {
                return _zwave.InnerText;
            }
            set
            {
                _zwave.InnerText = value;
            }
        }

        public String Wifi
        {
            get
            {
                return _wifi.InnerText;
            }
            set
            {
                _wifi.InnerText = value;
            }
        }

        public String Gsm
        {
            get
            {
                return _gsm.InnerText;
            }
            set
            {
                _gsm.InnerText = value;
            }
        }

        public String Key
        {
            get
            {
                return _key.InnerText;
            }
            set
            {
                _key.InnerText = value;
            }
        }

        #endregion

        #region Private attributes

        /// <summary>
        /// RSA key as a CSP blob, imported on every CalculateKey and Generate call; signing needs
        /// its private part.
        /// </summary>
        private byte[] _privateKey = {
                                0 // placeholder: RSA private key blob
                     };

        /// <summary>
        /// SHA-1 instance passed to SignData, so the signature covers the SHA-1 hash of
        /// SignatureData.
        /// </summary>
        SHA1CryptoServiceProvider _sha1Provider = new SHA1CryptoServiceProvider();

        #endregion

        #region Constructor

        /// <summary>
        /// Creates the elements in the order licenseKey, then product (card, name, code, hardware,
        /// serial, deviceID), then creator (name, site, email), then components (eight flags), then
        /// key. SignatureData walks the children in this order.
        /// </summary>
        public MdtLicenseFile()
        {
            _xmlLicenseFile = new XmlDocument( );

            _licenseKey = _xmlLicenseFile.CreateElement("licenseKey");
            _xmlLicenseFile.AppendChild(_licenseKey);

            _product = _xmlLicenseFile.CreateElement("product");
            _licenseKey.AppendChild(_product);
            _productCard = _xmlLicenseFile.CreateElement("card");
            _product.AppendChild(_productCard);
            _productName = _xmlLicenseFile.CreateElement("name");
            _product.AppendChild(_productName);
            _productCode = _xmlLicenseFile.CreateElement("code");
            _product.AppendChild(_productCode);
            _productHardware = _xmlLicenseFile.CreateElement("hardware");
            _product.AppendChild(_productHardware);
            _productSerial = _xmlLicenseFile.CreateElement("serial");
            _product.AppendChild(_productSerial);
            _productId = _xmlLicenseFile.CreateElement("deviceID");
            _product.AppendChild(_productId);

            _creator = _xmlLicenseFile.CreateElement("creator");
            _licenseKey.AppendChild(_creator);
            _creatorName = _xmlLicenseFile.CreateElement("name");
            _creator.AppendChild(_creatorName);
            _creatorSite = _xmlLicenseFile.CreateElement("site");
            _creator.AppendChild(_creatorSite);
            _creatorEmail = _xmlLicenseFile.CreateElement("email");
            _creator.AppendChild( _creatorEmail );

            _components = _xmlLicenseFile.CreateElement("components");
            _licenseKey.AppendChild(_components);
            _infrared = _xmlLicenseFile.CreateElement("infrared");
            _components.AppendChild(_infrared);
            _bluetooth = _xmlLicenseFile.CreateElement("bluetooth");
            _components.AppendChild(_bluetooth);
            _applications = _xmlLicenseFile.CreateElement("applications");
            _components.AppendChild(_applications);
            _voice = _xmlLicenseFile.CreateElement("voice");
            _components.AppendChild(_voice);
            _wheelchair = _xmlLicenseFile.CreateElement("wheelchair");
            _components.AppendChild(_wheelchair);
            _zwave = _xmlLicenseFile.CreateElement("zwave");
            _components.AppendChild(_zwave);
            _wifi = _xmlLicenseFile.CreateElement("wifi");
            _components.AppendChild(_wifi);
            _gsm = _xmlLicenseFile.CreateElement("gsm");
            _components.AppendChild(_gsm);
        
            _key = _xmlLicenseFile.CreateElement("key");
            _licenseKey.AppendChild(_key);
        }

        #endregion

        #region Public methods

        public bool Load(string fileName)
        {
            try
            {
                using (XmlTextReader reader = new XmlTextReader(fileName))
                {
                    // Disables resolution of external resources while parsing.
                    reader.XmlResolver = null;
                    // Reads the root element into _licenseKey without adding it to the document.
                    // The lines below copy its values through the properties into the
                    // constructor's elements.
                    _licenseKey = _xmlLicenseFile.ReadNode(reader);

                    XmlNode product = _licenseKey.SelectSingleNode("product");
                    // Missing product or creator elements, or a card, hardware or serial that is
                    // not an unsigned number, throw and make Load return false. Numbers are
                    // normalised: text " 007 " is stored as "7", and the signature is computed
                    // from that.
                    ProductCard = UInt32.Parse(product.SelectSingleNode("card").InnerText.Trim());
                    ProductName = product.SelectSingleNode("name").InnerText.Trim();
                    ProductCode = product.SelectSingleNode("code").InnerText.Trim();
                    ProductHardware = UInt32.Parse(product.SelectSingleNode("hardware").InnerText.Trim());
                    ProductSerial = UInt32.Parse(product.SelectSingleNode("serial").InnerText.Trim());
                    ProductId = product.SelectSingleNode("deviceID").InnerText.Trim();

                    XmlNode creator = _licenseKey.SelectSingleNode("creator");
                    CreatorName = creator.SelectSingleNode("name").InnerText.Trim();
                    CreatorSite = creator.SelectSingleNode("site").InnerText.Trim();
                    CreatorEmail = creator.SelectSingleNode("email").InnerText.Trim();

                    XmlNode components = _licenseKey.SelectSingleNode("components");

                    // Each component is optional. A missing element makes SelectSingleNode return
                    // null, the access throws, and the component falls back to OFF.
                    try
                    {
                        Infrared = components.SelectSingleNode("infrared").InnerText.Trim();
                    }
                    catch
                    {
                        Infrared = "OFF";
                    }

                    try
                    {
                        Bluetooth = components.SelectSingleNode("bluetooth").InnerText.Trim();
                    }
                    catch
                    {
                        Bluetooth = "OFF";
                    }

                    try
                    {
                        Applications = components.SelectSingleNode("applications").InnerText.Trim();
                    }
                    catch
                    {
                        Applications = "OFF";
                    }

                    try
                    {
                        Voice = components.SelectSingleNode("voice").InnerText.Trim();
                    }
                    catch
                    {
                        Voice = "OFF";
                    }

                    try
                    {
                        Wheelchair = components.SelectSingleNode("wheelchair").InnerText.Trim();
                    }
                    catch
                    {
                        Wheelchair = "OFF";
                    }

                    try
                    {
                        Zwave = components.SelectSingleNode("zwave").InnerText.Trim();
                    }
                    catch
                    {
                        Zwave = "OFF";
                    }

                    try
                    {
                        Wifi = components.SelectSingleNode("wifi").InnerText.Trim();
                    }
                    catch
                    {
                        Wifi = "OFF";
                    }

                    try
                    {
                        Gsm = components.SelectSingleNode("gsm").InnerText.Trim();
                    }
                    catch
                    {
                        Gsm = "OFF";
                    }

                    // A missing key leaves Key empty, so the comparison below fails.
                    XmlNode key = _licenseKey.SelectSingleNode("key");
                    try
                    {
                        Key = key.InnerText.Trim();
                    }
                    catch
                    {
                        Key = "";
                    }

                    reader.Close();
                }

                // Recomputes the signature from the values just loaded. SignData on this provider
                // uses PKCS#1 v1.5, which gives the same output for the same data and key, so
                // equal strings mean the fields match what was signed.
                return Key == CalculateKey();
            }
            catch (Exception)
            {
                // Any error, including a missing file or bad XML, is reported as an invalid
                // license.
                return false;
            }
        }

        /// <summary>
        /// Returns the Base64 signature of the current field values without storing it; Load
        /// compares Key against this.
        /// </summary>
        public string CalculateKey( )
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportCspBlob(_privateKey);

            return Convert.ToBase64String(rsa.SignData(SignatureData, _sha1Provider));
        }

        /// <summary>
        /// Stores the same signature CalculateKey would give into key and saves the whole document,
        /// so Load on the saved file compares equal as long as no value changes.
        /// </summary>
        public void Generate(string licenseFile)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportCspBlob(_privateKey);
            Key = Convert.ToBase64String(rsa.SignData(SignatureData, _sha1Provider));
            SaveAsXml(licenseFile);
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Concatenates the lower-case hex form of MyHashCode for each trimmed child text of
        /// product, then creator, then components, and returns it as UTF-8 bytes. Values are not
        /// separated, so hashes 0xab and 0xc produce "abc".
        /// </summary>
        private byte[] SignatureData
        {
            get
            {
                StringBuilder stringBuilder = new StringBuilder( );
              
                foreach ( XmlNode item in _product )
                {
                    // ToString("x") adds no padding. Negative hashes print in their eight-digit
                    // two's-complement form, so -1 gives ffffffff.
                    stringBuilder.Append( MyHashCode( item.InnerText.Trim() ).ToString("x" ) );
                }
                foreach ( XmlNode item in _creator )
                {
                    stringBuilder.Append( MyHashCode( item.InnerText.Trim() ).ToString("x" ) );
                }
                foreach ( XmlNode item in _components )
                {
                    stringBuilder.Append( MyHashCode( item.InnerText.Trim() ).ToString("x" ) );
                }

                return Encoding.UTF8.GetBytes(stringBuilder.ToString());
            }
        }

        /// <summary>
        /// Hashes characters at even positions into hash1 and odd positions into hash2. Each step
        /// multiplies by 33 through a shift and add, then XORs in the character code. Arithmetic
        /// wraps on overflow in the default unchecked context.
        /// </summary>
        public int MyHashCode(string value)
        {
            int i = 0;
            int v = 0;
            int hash1 = 5381;
            int hash2 = hash1;

            while (i < value.Length)
            {
                char ch = value[i];
                v = (int)ch;

                hash1 = ((hash1 << 5) + hash1) ^ v;
                // Stops after the final character of an odd-length string, which only affects
                // hash1. For "A", hash1 = (5381 * 33) ^ 65 = 177573 ^ 65 = 177636, and hash2 stays
                // at 5381.
                if ((i == value.Length - 1))
                {
                    break;
                }

                v = (int)value[i + 1];
                // A NUL at an odd position ends hashing early, so characters after it are ignored.
                if (v == 0)
                {
                    break;
                }

                hash2 = ((hash2 << 5) + hash2) ^ v;
                i += 2;
            }

            // Combines the two halves. The product wraps, so the result can be any int, including
            // a negative one.
            return hash1 + (hash2 * 1566083941);
        }

        public void SaveAsXml( string path )
        {
            using (XmlTextWriter writer = new XmlTextWriter(path, Encoding.UTF8))
            {
                writer.Formatting = Formatting.Indented;
                writer.Indentation = 4;
                // Writes the constructor's document in UTF-8 with four-space indenting; this
                // includes values set through the properties after Load.
                _xmlLicenseFile.WriteTo(writer);
                writer.Close();
            }
        }

        #endregion
    }
}
