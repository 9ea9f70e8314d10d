/*
 * Reads and writes a license file that holds an XML image of registry keys, with every byte
 * XOR-masked by its position in the file. ReadCFG unmasks the file through DecryptCFG, parses it,
 * and uses ReadLicenseXML and FindLicDataNode to turn each product and version key into an
 * OOLicense. WriteCFG builds the same key nesting from a list and masks it again. Both sides must
 * keep the same shape: product keys four levels deep, with values at the end of a first-child
 * chain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using MelsaRa.Shared.WinRE;

namespace MelsaRa.BuildPE.Core
{
    public static class RegMan
    {
        /// <summary>
        /// The file is a series of records, each a 4-byte little-endian length N followed by N+1
        /// bytes; the extra byte is the zero that WriteCFG appends. A byte at file offset i is
        /// XORed with 2*i mod 255, so offset 5 uses 10 and offset 130 uses 5. Zeros become
        /// newlines, and a length that runs past the end of the file throws, which ReadCFG catches.
        /// </summary>
        private static string DecryptCFG(string cfgFile)
        {
            string result = string.Empty;

            byte[] bs = File.ReadAllBytes(cfgFile);
            for (long i = 0; i < bs.Length;)
            {
                byte[] length = new byte[4];
                for (int j = 0; j < 4; j++)
                {
                    length[j] = (byte)(bs[i] ^ ((byte)255 & (byte)(2 * i % 255)));
                    i++;
                }
                byte[] data = new byte[(((((length[0]) | (length[1] << 8)) | (length[2] << 16)) | (length[3] << 24)) + 1)];
                for (int j = 0; j < data.Length; j++)
                {
                    data[j] = (byte)(bs[i] ^ ((byte)255 & (byte)(2 * i % 255)));
                    i++;
                }

                result += ByteArrayToString(data).Replace("\0", Environment.NewLine);
            }
            return result;
        }

        private static List<OOLicense> ReadLicenseXML(XmlDocument xmlDoc)
        {
            List<OOLicense> licenses = new List<OOLicense>();

            // Each product sits under the three fixed keys that WriteCFG writes, and only its
            // first child is read, as the version.
            foreach (XmlNode product in xmlDoc.SelectNodes("/registry/regkey/regkey/regkey/regkey"))
            {
                OOLicense ooLicense = default(OOLicense);
                ooLicense.Product = product.Attributes["name"].Value;
                ooLicense.Version = product.FirstChild.Attributes["name"].Value;

                string path = string.Empty;
                // FindLicDataNode collects the key names between the version key and its values
                // into path and returns their depth, which the loop below uses to descend. For
                // version, then Lic, then Data, then the values, this gives Lic\Data\ and level 2;
                // values directly under the version key give an empty path and level 0.
                int level = FindLicDataNode(product.FirstChild.FirstChild, ref path);

                ooLicense.SubKey = path;

                XmlNode node = product.FirstChild;
                for (int i = 0; i < level; i++)
                    node = node.FirstChild;

                // Only Company, SerialNo and User are read; other values are ignored, and a
                // missing one keeps its default.
                foreach (XmlNode n in node.ChildNodes)
                {
                    switch (n.Attributes["name"].Value)
                    {
                        case "Company":
                            ooLicense.Company = n.Attributes["value"].Value;
                            break;
                        case "SerialNo":
                            ooLicense.SerialNo = n.Attributes["value"].Value;
                            break;
                        case "User":
                            ooLicense.User = n.Attributes["value"].Value;
                            break;
                    }
                }

                licenses.Add(ooLicense);
            }
            return licenses;
        }
        public static List<OOLicense> ReadCFG(string cfgFile)
        {
            List<OOLicense> result = new List<OOLicense>();
            // Any failure, such as a short file, malformed XML or a missing attribute, is logged
            // and returns an empty list instead of throwing.
            try
            {
                if (File.Exists(cfgFile))
                {
                    XmlDocument xmlDoc = new XmlDocument();

                    string xmlString = DecryptCFG(cfgFile);

                    xmlDoc.LoadXml(xmlString);

                    result = ReadLicenseXML(xmlDoc);
                }
                else
                    LogClass.WriteToLog(cfgFile + " does not exists. 0 Licenses readed.");
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
                LogClass.WriteToLog(cfgFile + " hat eine Exception verursacht. 0 Licenses readed.");
            }
            return result;
        }

        /// <summary>
        /// Follows first children only. A regval ends the walk at 0. Otherwise the key adds its
        /// name and a backslash to path and counts as one level, so a key with no children still
        /// counts 1.
        /// </summary>
        private static int FindLicDataNode(XmlNode n, ref string path)
        {
            if (n.Name == "regval")
            {
                return 0;
            }
            else
            {
                path = path + n.Attributes["name"].Value + "\\";
                if (n.HasChildNodes && n.FirstChild.Name != "regval")
                {
                    return 1 + FindLicDataNode(n.FirstChild, ref path);
                }
                return 1;
            }
        }

        public static void WriteCFG(string cfgFile, List<OOLicense> licenses)
        {
            StringBuilder sb = new StringBuilder();

            using (XmlWriter writer = XmlWriter.Create(sb))
            {
                writer.WriteProcessingInstruction("xml", "version='1.0' encoding='UTF-8'");
                //root
                writer.WriteStartElement("registry");

                //Path
                writer.WriteStartElement("regkey");
                writer.WriteAttributeString("name", "HKEY_LOCAL_MACHINE");
                writer.WriteStartElement("regkey");
                writer.WriteAttributeString("name", "SOFTWARE");
                writer.WriteStartElement("regkey");
                writer.WriteAttributeString("name", "O&O");

                foreach (OOLicense license in licenses)
                {
                    writer.WriteStartElement("regkey");
                    writer.WriteAttributeString("name", license.Product);
                    writer.WriteStartElement("regkey");
                    writer.WriteAttributeString("name", license.Version);

                    int numberOfOpenTags = 0;
                    if (!string.IsNullOrEmpty(license.SubKey))
                    {
                        // Empty entries are dropped, so the trailing backslash that
                        // FindLicDataNode leaves on SubKey creates no nameless key.
                        // numberOfOpenTags lets exactly these keys be closed below.
                        string[] pathParts = license.SubKey.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string pathPart in pathParts)
                        {
                            writer.WriteStartElement("regkey");
                            writer.WriteAttributeString("name", pathPart);
                            numberOfOpenTags++;
                        }
                    }

                    writer.WriteStartElement("regval");
                    writer.WriteAttributeString("name", "Company");
                    writer.WriteAttributeString("value", license.Company);
                    writer.WriteEndElement();

                    writer.WriteStartElement("regval");
                    writer.WriteAttributeString("name", "SerialNo");
                    writer.WriteAttributeString("value", license.SerialNo);
                    writer.WriteEndElement();

                    writer.WriteStartElement("regval");
                    writer.WriteAttributeString("name", "User");
                    writer.WriteAttributeString("value", license.User);
                    writer.WriteEndElement();

                    //close
                    for (int i = 0; i < numberOfOpenTags; i++)
                    {
                        writer.WriteEndElement();
                    }

                    // Closes the version key and then the product key.
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }

                // Closes the three fixed keys and the registry root.
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();

                writer.Flush();
                writer.Close();
            }

            string xmlString = sb.ToString();

            // FileMode.Create replaces any existing file, and a single record is written.
            using (FileStream fs = new FileStream(cfgFile, FileMode.Create))
            using (BinaryWriter w = new BinaryWriter(fs))
            {
                // This is the absolute file offset that drives the mask. It runs on from the
                // length prefix into the payload without resetting.
                long count = 0;


                byte[] lengthArray = new byte[4];
                // The prefix stores the character count without the zero added below, which is why
                // DecryptCFG reads length+1 bytes. For example, 300 gives 2C 01 00 00, which is
                // masked with 0, 2, 4 and 6 into 2C 03 04 06.
                int length = xmlString.Length;
                lengthArray[3] = (byte)(length >> 24);
                lengthArray[2] = (byte)((length & 0x00ff0000) >> 16);
                lengthArray[1] = (byte)((length & 0x0000ff00) >> 8);
                lengthArray[0] = (byte)(length & 0x000000ff);

                for (int i = 0; i < 4; i++)
                {
                    w.Write((byte)(lengthArray[i] ^ ((byte)(255) & (byte)(2 * count % 255))));
                    count++;
                }

                xmlString += "\0";

                byte[] bytes = StringToByteArray(xmlString);
                foreach (byte b in bytes)
                {
                    w.Write((byte)(b ^ ((byte)(255) & (byte)(2 * count % 255))));
                    count++;
                }

                w.Flush();
                w.Close();
                fs.Close();
            }
        }

        /// <summary>
        /// Uses ASCII, so characters outside that range do not survive a round trip through
        /// ByteArrayToString.
        /// </summary>
        private static byte[] StringToByteArray(string str)
        {
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            return encoding.GetBytes(str);
        }

        private static string ByteArrayToString(byte[] arr)
        {
            System.Text.ASCIIEncoding enc = new System.Text.ASCIIEncoding();
            return enc.GetString(arr);
        }
    }
}
