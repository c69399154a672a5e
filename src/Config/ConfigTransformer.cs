/*
 * Merges a config file with its configSource sections, applies each transform file to it in the
 * order given, and writes the result back to the main file and its section files. The merged DOM
 * is copied into an XmlTransformableDocument through a node reader, and that transformed document
 * replaces the merger's before saving.
 */
using System.Collections.Generic;
using System.IO;
using ZalteVik.Common;
using ZalteVik.Locations;
using Microsoft.Web.XmlTransform;

namespace ZalteVik.Config
{
    public class ConfigTransformer : IUpdateExecuter
    {
        private string _configSourcePath;
        public ConfigTransformer(string configSourcePath)
        {
            _configSourcePath = configSourcePath;
        }

        public void Execute(IEnumerable<IFileInfo> files)
        {
            ConfigMerger cm = new ConfigMerger(_configSourcePath);
            cm.LoadConfigSourceFiles();

            XmlTransformableDocument xmlTransformableDocument = new XmlTransformableDocument();

            using (var nodeReader = new System.Xml.XmlNodeReader(cm.WebConfig))
            {
                // Whitespace preservation is set before Load so the merged formatting survives the
                // transforms.
                xmlTransformableDocument.PreserveWhitespace = true;
                xmlTransformableDocument.Load(nodeReader);
            }


            foreach (var file in files)
            {
                ConsoleOutput.Instance.WriteLineInfo("Processing {0}", file.FullName);

                using (Stream stream = file.OpenRead())
                {
                    XmlTransformation xmlTransform = new XmlTransformation(stream, null);
                    xmlTransform.Apply(xmlTransformableDocument);
                }
            }

            cm.WebConfig = xmlTransformableDocument;
            cm.SaveConfigSourceFiles();           
        }
    }
}
