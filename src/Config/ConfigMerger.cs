/*
 * Expands configSource references into one in-memory XML document and later splits it back out.
 * LoadConfigSourceFiles swaps each such top-level element for the root of its referenced file.
 * WebConfig may then be edited or replaced. SaveConfigSourceFiles then writes each such element to
 * its file and leaves behind an empty element holding only configSource. Saving without loading
 * first would write each unexpanded element over its file. File writes are retried on IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace ZalteVik.Config
{
    public class ConfigMerger
    {
        private const string _configSource = "configSource";
        private FileInfo _webConfigFileInfo;
        private XmlDocument _xmlWebConfig;

        public ConfigMerger(string webConfigPath)
        {
            _webConfigFileInfo = new FileInfo(webConfigPath);
            // Preserving whitespace keeps the original formatting when the document is written
            // back.
            _xmlWebConfig = new XmlDocument() { PreserveWhitespace = true };
            _xmlWebConfig.Load(webConfigPath);
        }

        public XmlDocument WebConfig
        {
            get { return _xmlWebConfig; }
            set { _xmlWebConfig = value; }
        }

        public void LoadConfigSourceFiles()
        {
            // Only direct children of the root are checked, so nested elements with configSource
            // are left as they are.
            for (int i = 0; i < _xmlWebConfig.DocumentElement.ChildNodes.Count; i++)
            {
                // The node is swapped out of the list during the loop; the swap is one for one, so
                // later indices stay valid.
                var node = _xmlWebConfig.DocumentElement.ChildNodes[i];
                if (node.Attributes != null && node.Attributes[_configSource] != null)
                {
                    // The file is resolved against the config file's folder with a backslash; when
                    // it is missing, the element is kept unexpanded.
                    var configSourceFile = new FileInfo(_webConfigFileInfo.Directory.FullName + "\\" + node.Attributes[_configSource].Value);
                    if (configSourceFile.Exists)
                    {
                        this.ReplaceConfigSourceElementsFromFile(configSourceFile.FullName, _xmlWebConfig, node);
                    }
                }
            }
        }

        public void SaveConfigSourceFiles()
        {
            bool clearNameSpaces = false;
            for (int i = 0; i < _xmlWebConfig.DocumentElement.ChildNodes.Count; i++)
            {
                var node = _xmlWebConfig.DocumentElement.ChildNodes[i];
                if (node.Attributes != null && node.Attributes[_configSource] != null)
                {
                    var configSourceFile = new FileInfo(_webConfigFileInfo.Directory.FullName + "\\" + node.Attributes[_configSource].Value);
                    // Order matters: the section file is written from the node's current content
                    // before Restore empties it.
                    SaveSourceConfig(node, configSourceFile);
                    RestoreConfigSourceElementsInWebConfig(node);
                 
                    //when redirect is used in the web.config file the xml structure 
                    //gets corrupt if the nodes are saved to a external file
                    //the solution is to clear out all the namespaces to prevent it form
                    //getting save to the external source config files

                    if (!string.IsNullOrEmpty(node.NamespaceURI))
                    {
                        clearNameSpaces = true;
                    }
                }
            }

            this.SaveWebConfig(clearNameSpaces);
        }

        private void SaveWebConfig(bool clearNameSpaces)
        {
            if (!clearNameSpaces)
            {
                ExecuteWithRetry(() => _xmlWebConfig.Save(_webConfigFileInfo.FullName));
                return;
            }

            // The DOM is saved to memory and reloaded as an XDocument so namespaces can be
            // stripped before writing.
            using (MemoryStream ms = new MemoryStream())
            {
                _xmlWebConfig.Save(ms);
                ms.Seek(0, SeekOrigin.Begin);

                var webConfigXDocument = this.ClearNameSpaces(ms);
                ExecuteWithRetry(() =>
                {
                    // Truncate opens the existing file and clears it; it fails if the file does
                    // not exist.
                    using (var file = _webConfigFileInfo.Open(FileMode.Truncate, FileAccess.Write, FileShare.Read))
                    {
                        webConfigXDocument.Save(file);
                    }
                });
            }
        }
        
        private void SaveSourceConfig(XmlNode node, FileInfo fiConfigSource)
        {
            ExecuteWithRetry(() =>
            {
                using (FileStream fs = fiConfigSource.Open(FileMode.Create, FileAccess.Write, FileShare.Write))
                {
                    this.ReplaceAndSaveConfigSourceDocuments(fs, node);
                }
            });
        }

        /// <summary>
        /// clears namespaces
        /// </summary>
        private XDocument ClearNameSpaces(Stream stream)
        {
            // Replacements are collected first and applied after the query finishes, so the tree
            // is not changed while Descendants is enumerated.
            var removeList = new List<Tuple<XElement, XElement>>();
            var xdoc = XDocument.Load(stream);
            var descendants =
                from node in xdoc.Descendants()
                 where node.Attributes().Any(a => a.Name.LocalName.Equals(_configSource))
                select node;

            foreach (var node in descendants)
            {
                var xmlns = node.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals("xmlns"));
                if (xmlns != null)
                {
                    // The rebuilt element keeps only the local name and configSource, so the xmlns
                    // and any other attributes or content are dropped.
                    XElement newElement = new XElement(node.Name.LocalName, node.Attribute(_configSource));
                    removeList.Add(new Tuple<XElement, XElement>(node, newElement));
                }
            }

            foreach (var tuple in removeList)
            {
                tuple.Item1.ReplaceWith(tuple.Item2);
            }

            return xdoc;
        }
        
        private void ReplaceConfigSourceElementsFromFile(string configSourceFile, XmlDocument webConfig, XmlNode hostNode)
        {
            // The attribute is copied into the main document first, because the replacement below
            // detaches the host node.
            XmlAttribute attr = ImportAttributeToXmlDocument(webConfig, hostNode.Attributes[_configSource]);

            XmlDocument xmlConfigSource = new XmlDocument();
            xmlConfigSource.Load(configSourceFile);

            // The source file's root replaces the host, then configSource is added back so a later
            // save knows where to write it.
            XmlNode node = ReplaceChildNode(webConfig, xmlConfigSource.DocumentElement, hostNode);
            node.Attributes.Append(attr);
        }

        private void ReplaceAndSaveConfigSourceDocuments(Stream fileStream, XmlNode hostNode)
        {
            XmlDocument xmlConfigSource = new XmlDocument();
            // The expanded host element is reparsed as a standalone document that becomes the
            // section file's content.
            xmlConfigSource.LoadXml(hostNode.OuterXml);

            foreach (XmlAttribute attr in hostNode.Attributes)
            {
                xmlConfigSource.DocumentElement.Attributes.Append(ImportAttributeToXmlDocument(xmlConfigSource, attr));
            }

            //remove the configSource attribute before saving the file
            xmlConfigSource.DocumentElement.Attributes.Remove(xmlConfigSource.DocumentElement.Attributes[_configSource]);

            xmlConfigSource.Save(fileStream);
        }
        
        private void RestoreConfigSourceElementsInWebConfig(XmlNode hostNode)
        {
            // Empties the host: every child is removed, then every attribute except configSource,
            // and the element is made self-closing.
            while (hostNode.FirstChild != null)
            {
                hostNode.RemoveChild(hostNode.FirstChild);
            }

            //remove attributes from Web.Config
            List<XmlAttribute> attrs = new List<XmlAttribute>();
            // Attributes are listed first and removed afterwards, since removing them inside this
            // foreach would change the collection being iterated.
            foreach (XmlAttribute attr in hostNode.Attributes)
            {
                if (!attr.Name.Equals(_configSource))
                {
                    attrs.Add(attr);
                }
            }

            foreach (XmlAttribute a in attrs)
            {
                hostNode.Attributes.Remove(a);
            }

            // make the node 'close' by setting IsEmpty to true
            (hostNode as XmlElement).IsEmpty = true;
        }
                
        private XmlAttribute ImportAttributeToXmlDocument(XmlDocument xmlDoc, XmlAttribute attribute)
        {
            XmlAttribute attr = xmlDoc.CreateAttribute(attribute.Name);
            attr.Value = attribute.Value;
            return attr;
        }

        private XmlNode ReplaceChildNode(XmlDocument xmlDoc, XmlNode nodeSource, XmlNode nodeTarget)
        {
            // A deep import copies the subtree into xmlDoc, since a node from another document
            // cannot be inserted directly.
            XmlNode node = xmlDoc.ImportNode(nodeSource, true);
            nodeTarget.ParentNode.ReplaceChild(node, nodeTarget);
            return node;
        }

        /// <summary>
        /// Runs the action up to numberOfRetries times, retrying only on IOException and rethrowing
        /// it on the last try. With the default of 3: fail, wait 1000 ms, fail, wait 2000 ms, fail
        /// and throw.
        /// </summary>
        private void ExecuteWithRetry(Action method, int numberOfRetries = 3)
        {
            for (int i = 0; i < numberOfRetries; i++)
            {
                try
                {
                    method();
                    break;
                }
                catch (IOException)
                {
                    if(i ==  numberOfRetries - 1){
                        throw;
                    }

                    Thread.Sleep(1000 * (i + 1));
                    continue;
                }
            }
        }
    }
}
