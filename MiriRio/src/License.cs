/*
 * Models a small XML licence made of a license element holding product/name, user/name, user/pc
 * and key. The abstract base builds that empty tree and exposes the four texts as properties that
 * edit the nodes directly. LicenseFile fills the tree from a file on disk; LicenseGenerator fills
 * it from arguments, derives the key by hashing the product and user texts, and writes the tree as
 * indented UTF-8 XML. The same three values always yield the same key.
 */
using System.Text;
using System.Xml;

namespace MiriRio
{
    [ClassName("AbstractLicenseFile")]
    internal abstract class AbstractLicenseFile
    {
        protected XmlDocument LicenseDocument { get; set; }
        protected XmlNode LicenseNode { get; set; }
        protected XmlNode ProductNode { get; set; }
        protected XmlNode ProductNameNode { get; set; }
        protected XmlNode UserNode { get; set; }
        protected XmlNode UserNameNode { get; set; }
        protected XmlNode UserPcNode { get; set; }
        protected XmlNode KeyNode { get; set; }
        public string ProductName
        {
            get
            {
                return ProductNameNode.InnerText;
            }
            set
            {
                ProductNameNode.InnerText = value;
            }
        }
        public string UserName
        {
            get
            {
                return UserNameNode.InnerText;
            }
            set
            {
                UserNameNode.InnerText = value;
            }
        }
        public string UserPc
        {
            get
            {
                return UserPcNode.InnerText;
            }
            set
            {
                UserPcNode.InnerText = value;
            }
        }
        public string Key
        {
            get
            {
                return KeyNode.InnerText;
            }
            set
            {
                KeyNode.InnerText = value;
            }
        }
        /// <summary>
        /// Builds the empty tree that every subclass starts from; the node properties point into
        /// this tree.
        /// </summary>
        protected AbstractLicenseFile()
        {
            LicenseDocument = new XmlDocument();
            LicenseNode = LicenseDocument.CreateElement("license");
            LicenseDocument.AppendChild(LicenseNode);
            ProductNode = LicenseDocument.CreateElement("product");
            LicenseNode.AppendChild(ProductNode);
            ProductNameNode = LicenseDocument.CreateElement("name");
            ProductNode.AppendChild(ProductNameNode);
            UserNode = LicenseDocument.CreateElement("user");
            LicenseNode.AppendChild(UserNode);
            UserNameNode = LicenseDocument.CreateElement("name");
            UserNode.AppendChild(UserNameNode);
            UserPcNode = LicenseDocument.CreateElement("pc");
            UserNode.AppendChild(UserPcNode);
            KeyNode = LicenseDocument.CreateElement("key");
            LicenseNode.AppendChild(KeyNode);
        }
    }

    [ClassName("LicenseFile")]
    internal class LicenseFile : AbstractLicenseFile
    {
        /// <summary>
        /// When the file is missing, or any expected element is absent, the empty base tree stays
        /// in place and the properties read as empty strings.
        /// </summary>
        public LicenseFile(string path)
        {
            if (!path.FileExists()) return;
            XmlTextReader reader = new XmlTextReader(path);
            // With a null resolver, the reader does not fetch external entities or DTDs.
            reader.XmlResolver = null;
            // ReadNode reads the first node at the reader's position; files written by
            // LicenseGenerator begin with the license element. LicenseNode is replaced, but the
            // other node properties still point at the base tree.
            LicenseNode = LicenseDocument.ReadNode(reader);
            if (LicenseNode == null) return;
            XmlNode productNode = LicenseNode.SelectSingleNode("product");
            if (productNode == null) return;
            XmlNode productNameNode = productNode.SelectSingleNode("name");
            if (productNameNode == null) return;
            XmlNode userNode = LicenseNode.SelectSingleNode("user");
            if (userNode == null) return;
            XmlNode userNameNode = userNode.SelectSingleNode("name");
            if (userNameNode == null) return;
            XmlNode userPcNode = userNode.SelectSingleNode("pc");
            if (userPcNode == null) return;
            XmlNode keyNode = LicenseNode.SelectSingleNode("key");
            if (keyNode == null) return;
            // The values are copied into the base tree's nodes, so the properties return them.
            ProductName = productNameNode.InnerText;
            UserName = userNameNode.InnerText;
            UserPc = userPcNode.InnerText;
            Key = keyNode.InnerText;
            reader.Close();
        }
    }

    [ClassName("LicenseGenerator")]
    internal class LicenseGenerator : AbstractLicenseFile
    { 
        internal LicenseGenerator(string licenseProductName, string licenseUserName, string licenseUserPc)
            : base()
        {
            // The key stays empty until Generate or GenerateKey runs.
            ProductNameNode.InnerText = licenseProductName;
            UserNameNode.InnerText = licenseUserName;
            UserPcNode.InnerText = licenseUserPc;
        }
        internal void Generate(string licensePath, string licenseProductName, string licenseUserName, string licenseUserPc)
        {
            // Product
            ProductNameNode.InnerText = licenseProductName;
            // User
            UserNameNode.InnerText = licenseUserName;
            // Overwrites the values given to the constructor before saving.
            UserPcNode.InnerText = licenseUserPc;
            // Save
            Generate(licensePath);
        }
        /// <summary>
        /// The key is recomputed just before writing, so the file always carries the key for its
        /// current values; any existing file at licensePath is overwritten.
        /// </summary>
        internal void Generate(string licensePath)
        {
            // Generate key
            GenerateKey();
            // Save
            XmlTextWriter xtw = new XmlTextWriter(licensePath, Encoding.UTF8)
            {
                Formatting = Formatting.Indented,
                Indentation = 4
            };
            LicenseDocument.WriteTo(xtw);
            xtw.Close();
        }
        internal string GenerateKey()
        {
            Key = SignatureData();
            return Key;
        }
        /// <summary>
        /// Walks the product children (name) and then the user children (name, pc) in document
        /// order, appending each hash in unpadded lowercase hex. For example, hashes 0x1a2b and
        /// 0xff give "1a2bff". Key is a direct child of license, so it never feeds its own hash.
        /// </summary>
        private string SignatureData()
        {
            StringBuilder builder = new StringBuilder();
            foreach (XmlNode node in ProductNode)
            {
                builder.Append(MyHashCode(node.InnerText).ToString("x"));
            }
            foreach (XmlNode node in UserNode)
            {
                builder.Append(MyHashCode(node.InnerText).ToString("x"));
            }
            return builder.ToString();
        }
        private int MyHashCode(string value)
        {
            // Two interleaved multiply-by-33-then-xor hashes: characters at even positions feed
            // hs32, those at odd positions feed hs31, and both start from the same seed.
            // Arithmetic wraps on overflow in an unchecked context. For "a", hs32 becomes
            // (5381*33)^97 = 177604 and hs31 keeps its seed.
            int i = 0, j = 0, hs32 = 5381, hs31 = hs32;
            for (; i < value.Length; i += 2) // bit ner i byte så att man skyffla runt lite och därmed få bättre spridning
            {
                char ch = value[i];
                j = ch;
                hs32 = ((hs32 << 5) + hs32) ^ j;
                // Odd-length strings stop after their last even-position character.
                if (i == value.Length - 1) break;
                j = value[i + 1];
                // A NUL character at an odd position ends hashing early.
                if (j == 0) break;
                hs31 = ((hs31 << 5) + hs31) ^ j;
            }
            const int k = 1566083941;
            // Combines the two halves with a fixed multiplier, so swapping the even and odd
            // characters changes the result.
            return hs32 + hs31 * k;
        }
    }
}
