/*
 * Builds the request body sent to the service as a dataset-style XML string. A Parameters block
 * carries fsp_action and fsp_cmd from the config, followed by any extra globals. Next comes an
 * input dataset named by the service, whose single row holds the search parameters with the
 * watermark value merged in. Last is a command dataset, fsp_ds_cmd, with a fixed column schema and
 * one row giving the SQL id and paging. Col is internal and writes the same Col shape that the
 * parser reads back.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Cyvevio.DirScan.Services.Erp.PlatformXml
{
    public static class PlatformXmlRequestWriter
    {
        private static readonly XNamespace Ns = "http://www.tobesoft.com/platform/dataset";

        public static string Write(DionysosServiceConfig cfg, DionysosService svc,
                                   string since, int pageNo, int pageSize,
                                   IReadOnlyDictionary<string, string>? globals = null)
        {
            XElement Column(string id, string type, int size) =>
                new XElement(Ns + "Column",
                    new XAttribute("id", id),
                    new XAttribute("type", type),
                    new XAttribute("size", size));

            // The service's dictionary is copied first, so setting the watermark never changes the
            // shared service object.
            var searchParams = new Dictionary<string, string>(svc.SearchParams);
            // The watermark overrides any search parameter of the same name. For example,
            // SearchParams {from:"x"} with WatermarkParam "from" and since "S" sends from="S".
            if (!string.IsNullOrEmpty(svc.WatermarkParam))
                searchParams[svc.WatermarkParam] = since;

            XElement dsInCols = new XElement(Ns + "ColumnInfo");
            XElement dsInRow = new XElement(Ns + "Row");
            // Each parameter becomes a string column of size 256 plus a cell in the one input row,
            // in the dictionary's enumeration order.
            foreach (KeyValuePair<string, string> kv in searchParams)
            {
                dsInCols.Add(Column(kv.Key, "string", 256));
                dsInRow.Add(Col(kv.Key, kv.Value));
            }

            // The schema declares 23 columns, but the row below fills only 8 of them, so the
            // remaining columns are sent with no Col element.
            XElement cmd = new XElement(Ns + "ColumnInfo",
                Column("TX_NAME", "string", 100),
                Column("TYPE", "string", 10),
                Column("SQL_ID", "string", 200),
                Column("KEY_SQL_ID", "string", 200),
                Column("KEY_INCREMENT", "int", 10),
                Column("CALLBACK_SQL_ID", "string", 200),
                Column("INSERT_SQL_ID", "string", 200),
                Column("UPDATE_SQL_ID", "string", 200),
                Column("DELETE_SQL_ID", "string", 200),
                Column("SAVE_FLAG_COLUMN", "string", 200),
                Column("USE_INPUT", "string", 1),
                Column("USE_ORDER", "string", 1),
                Column("KEY_ZERO_LEN", "int", 10),
                Column("BIZ_NAME", "string", 100),
                Column("PAGE_NO", "int", 10),
                Column("PAGE_SIZE", "int", 10),
                Column("READ_ALL", "string", 1),
                Column("EXEC_TYPE", "string", 2),
                Column("EXEC", "string", 1),
                Column("FAIL", "string", 1),
                Column("FAIL_MSG", "string", 200),
                Column("EXEC_CNT", "int", 1),
                Column("MSG", "string", 200));

            // Integer values such as pageNo go through Col, which writes them as text using
            // ToString.
            XElement cmdRow = new XElement(Ns + "Row",
                Col("TYPE", "N"),
                Col("SQL_ID", svc.SqlId),
                Col("KEY_INCREMENT", 0),
                Col("KEY_ZERO_LEN", 0),
                Col("PAGE_NO", pageNo),
                Col("PAGE_SIZE", pageSize),
                Col("READ_ALL", "N"),
                Col("EXEC_TYPE", "B"));

            XElement paramsEl = new XElement(Ns + "Parameters",
                new XElement(Ns + "Parameter",
                    new XAttribute("id", "fsp_action"),
                    new XAttribute("type", "string"),
                    cfg.FspAction),
                new XElement(Ns + "Parameter",
                    new XAttribute("id", "fsp_cmd"),
                    new XAttribute("type", "string"),
                    cfg.FspCmd));

            // Globals come after fsp_action and fsp_cmd, and a null value is written as empty
            // text.
            if (globals != null)
            {
                foreach (KeyValuePair<string, string> kv in globals)
                {
                    paramsEl.Add(new XElement(Ns + "Parameter",
                        new XAttribute("id", kv.Key),
                        new XAttribute("type", "string"),
                        kv.Value ?? ""));
                }
            }

            // The input dataset comes before fsp_ds_cmd, and the root carries a fixed ver of
            // "5000".
            XElement root = new XElement(Ns + "Root",
                new XAttribute("ver", "5000"),
                paramsEl,
                new XElement(Ns + "Dataset",
                    new XAttribute("id", svc.InDatasetName),
                    dsInCols,
                    new XElement(Ns + "Rows", dsInRow)),
                new XElement(Ns + "Dataset",
                    new XAttribute("id", "fsp_ds_cmd"),
                    cmd,
                    new XElement(Ns + "Rows", cmdRow)));

            // XElement.ToString leaves out the XML declaration, so it is added by hand here, and
            // DisableFormatting keeps the body unindented on a single line.
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                   Environment.NewLine +
                   root.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// A null value gives an empty element rather than a missing one.
        /// </summary>
        internal static XElement Col(string id, object? val) =>
            new XElement(Ns + "Col", new XAttribute("id", id), val?.ToString() ?? "");
    }
}
