/*
 * Turns a dataset-style XML document into named scalar parameters plus a list of datasets, each
 * with a column schema and rows. The byte overload reads through an XmlReader whose settings
 * refuse DTDs, while the string overload parses the text directly. Both hand an XDocument to the
 * private Parse, which does all the extraction. Every value stays a string: a column's declared
 * type and size are recorded but never used to convert cell text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace Cyvevio.DirScan.Services.Erp.PlatformXml
{
    public static class PlatformXmlParser
    {
        public static PlatformXmlResult Parse(byte[] body)
        {
            using var ms = new MemoryStream(body);
            // Prohibit makes a DOCTYPE in the input raise an XmlException instead of being
            // processed, and a null resolver keeps external entities and schemas from being
            // fetched.
            var s = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using var r = XmlReader.Create(ms, s);
            return Parse(XDocument.Load(r));
        }
        public static PlatformXmlResult Parse(string text)
        {
            return Parse(XDocument.Parse(text));
        }
        private static PlatformXmlResult Parse(XDocument doc)
        {
            XElement root = doc.Root ?? throw new FormatException("PlatformXML: <Root> 누락");
            // Child elements are looked up in the root's own namespace, so both namespaced and
            // namespace-free documents match.
            XNamespace ns = root.Name.Namespace;
            var scalars = new Dictionary<string, string>(StringComparer.Ordinal);
            XElement? parameters = root.Element(ns + "Parameters");
            if (parameters != null)
            {
                foreach (XElement p in parameters.Elements(ns + "Parameter"))
                {
                    string? id = (string?)p.Attribute("id");
                    // Parameters whose id is missing or empty are skipped, and if an id repeats
                    // the last value wins.
                    if (!string.IsNullOrEmpty(id)) scalars[id!] = p.Value;
                }
            }
            var datasets = new List<PlatformXmlDataset>();
            foreach (XElement ds in root.Elements(ns + "Dataset"))
            {
                // A dataset without an id is still kept, under the empty name.
                string name = (string?)ds.Attribute("id") ?? "";

                var columns = new List<PlatformXmlColumn>();
                XElement? colInfo = ds.Element(ns + "ColumnInfo");
                if (colInfo != null)
                {
                    foreach (XElement c in colInfo.Elements(ns + "Column"))
                    {
                        string cn = (string?)c.Attribute("id") ?? "";
                        if (cn.Length == 0) continue;
                        string ct = (string?)c.Attribute("type") ?? "string";
                        // A size that is missing or not an integer, such as "abc", becomes 0.
                        int cs = int.TryParse((string?)c.Attribute("size"), out int s) ? s : 0;
                        columns.Add(new PlatformXmlColumn(cn, ct, cs));
                    }
                }

                var rows = new List<Dictionary<string, object?>>();
                XElement? rowsEl = ds.Element(ns + "Rows");
                if (rowsEl != null)
                {
                    foreach (XElement row in rowsEl.Elements(ns + "Row"))
                    {
                        var cols = new Dictionary<string, string>(StringComparer.Ordinal);
                        foreach (XElement col in row.Elements(ns + "Col"))
                        {
                            string? cn = (string?)col.Attribute("id");
                            // Cells are first gathered by id, with the last one winning on a
                            // repeated id, and are then projected onto the declared columns.
                            if (!string.IsNullOrEmpty(cn)) cols[cn!] = col.Value;
                        }

                        // Only declared columns appear in a row. With columns A and B and a row
                        // holding Col A="1" and Col C="x", the result is {A:"1", B:null}, so C is
                        // dropped and the missing B becomes null.
                        var dict = new Dictionary<string, object?>(columns.Count);
                        foreach (PlatformXmlColumn c in columns)
                            dict[c.Name] = cols.TryGetValue(c.Name, out string? v) ? v : null;

                        rows.Add(dict);
                    }
                }

                datasets.Add(new PlatformXmlDataset(name, columns, rows));
            }

            return new PlatformXmlResult(scalars, datasets);
        }
    }
}
