/*
 * Describes one field used by a report: connection, schema, table, field, kind and custom function
 * text. It renders the field as dotted or quoted names for different SQL forms, writes and reads a
 * "!!"-joined form, and parses a field reference into its parts and kind. The
 * Microsoft.VisualBasic string helpers used here count from 1, unlike .NET string indexes.
 */
using System;
using System.Linq;
using VB = Microsoft.VisualBasic;

namespace NorvaVel.Reports.Core.Models.Views
{
    public class ReportField
    {
        public string Connection { get; set; }
        public string Schema { get; set; }
        public string Table { get; set; }
        public string Field { get; set; }
        public string Type { get; set; }
        public string CustomFunction { get; set; }

        /// <summary>
        /// All members start as empty strings. Value, DBTable and Export compare against or join
        /// these members, so they must not be null.
        /// </summary>
        public ReportField()
        {
            Connection = "";
            Schema = "";
            Table = "";
            Field = "";
            CustomFunction = "";
            Type = "";
        }

        /// <summary>
        /// Uses only the parts that are set: schema.table.field, else table.field, else the bare
        /// field.
        /// </summary>
        public string Value()
        {
            if (Schema != "") return Schema + "." + Table + "." + Field;
            if (Table != "") return Table + "." + Field;
            return Field;
        }
        public string CommandName()
        {
            return Table + "." + Field;
        }

        /// <summary>
        /// Example: dbo, Orders, Id gives "dbo].[Orders].[Id]"; with no schema it gives
        /// "Orders].[Id]"; a field alone gives "[Id]". The bool argument only selects this overload
        /// and is not read.
        /// </summary>
        public string Value(bool DBF)
        {
            if (Schema != "") return Schema + "].[" + Table + "].[" + Field + "]";
            if (Table != "") return Table + "].[" + Field + "]";
            return "[" + Field + "]";
        }

        public string Value(bool DBF, bool MDS)
        {
            return Connection + "].[" + Field + "]";
        }

        public string Value(bool DBF, bool MDS, bool MYSQL)
        {
            return Connection + "`.`" + Field + "`";
        }

        public string OracleValue(bool DBF, bool MDS)
        {
            return Connection + "\".\"" + Field + "\"";
        }

        /// <summary>
        /// Returns the field in backticks with a trailing comma when Con equals Connection, and an
        /// empty string otherwise.
        /// </summary>
        public string Value(bool DBF, bool MDS, bool MYSQL, bool Insert, string Con)
        {
            if (Con == Connection) return "`" + Field + "`,";
            return "";
        }

        /// <summary>
        /// Joins schema, table, field, type and custom function with "!!", turning CRLF line breaks
        /// in the function into &lt;br/&gt;.
        /// </summary>
        public string Export()
        {
            return Schema + "!!" + Table + "!!" + Field + "!!" + Type + "!!" + CustomFunction.Replace("\r\n", "<br/>");
        }
        /// <summary>
        /// Inside this overload Connection refers to the bool argument, so the sixth part is "True"
        /// or "False".
        /// </summary>
        public string Export(bool Connection)
        {
            return Schema + "!!" + Table + "!!" + Field + "!!" + Type + "!!" + CustomFunction.Replace("\r\n", "<br/>") + "!!" + Connection.ToString();
        }

        public void Import(string Value)
        {
            // Text that starts with "@DBF", in any case, is read as "@DBF <function> As <alias>".
            // Example: "@DBF SUM(x) As Total" finds " As " at index 11. Mid takes the first 11
            // characters, and removing "@DBF " leaves CustomFunction "SUM(x)". The field then
            // starts at 1-based position 16, giving "Total".
            if (VB.Strings.InStr(Value.ToUpper(), "@DBF", VB.CompareMethod.Binary) == 1)
            {
                var Pos = 0;
                var ResFunction = "";
                var ResVal = "";
                if (Value.Contains(" As "))
                {
                    Pos = Value.IndexOf(" As ");
                }
                else if (Value.Contains(" as "))
                {
                    Pos = Value.IndexOf(" as ");
                }
                else if (Value.Contains(" AS "))
                {
                    Pos = Value.IndexOf(" AS ");
                }
                else if (Value.Contains(" aS "))
                {
                    Pos = Value.IndexOf(" aS ");
                }

                ResFunction = VB.Strings.Mid(Value, 1, Pos);
                ResVal = VB.Strings.Mid(Value, Pos + 5, Value.Length);
                CustomFunction = ResFunction.Replace("@DBF ", "");
                Field = ResVal;
                Table = "@DBF";
                Type = "Database Function";

                return;
            }
            
            // Other text is split on dots into field, table.field or schema.table.field. The kind
            // then comes from an "@VDMEX." or "@VDM." marker, and is Data Field otherwise.
            var f = VB.Strings.Split(Value, ".");

            // Four or more parts match no case, so schema, table and field keep their earlier
            // values.
            switch (f.Count())
            {
                case 1: { Field = f[0]; break; }
                case 2: { Table = f[0]; Field = f[1]; break; }
                case 3: { Schema = f[0]; Table = f[1]; Field = f[2]; break; }
            }

            if (Value.ToUpper().Contains("@VDMEX."))
            {
                Type = "Expression";
                return;
            }
            if (Value.ToUpper().Contains("@VDM."))
            {
                Type = "Formula";
                return;
            }

            Type = "Data Field";
        }

        /// <summary>
        /// Expects at least seven "!!" parts and takes the third to seventh as schema, table,
        /// field, type and function, turning &lt;br/&gt; back into CRLF. Connection is set from an
        /// eighth part only when there are exactly eight.
        /// </summary>
        public void Read(string Value)
        {
            var v = VB.Strings.Split(Value, "!!");
            Schema = v[2];
            Table = v[3];
            Field = v[4];
            Type = v[5];
            CustomFunction = v[6].Replace("<br/>", "\r\n");

            if (v.Count() == 8)
            {
                Connection = v[7];
            }
        }

        public string DBTable()
        {
            if (Schema != "") return Schema + "." + Table;
            if (Table != "") return Table;
            return Field;
        }

        /// <summary>
        /// A linear scan that returns the first report field whose dotted Value() equals Name, or
        /// null when none does.
        /// </summary>
        public ReportField GetField(ViewInfo Report, string Name)
        {
            foreach (var iField in Report.ReportFields)
            {
                if (Name == iField.Value()) return iField;
            }
            return null;
        }

        /// <summary>
        /// Type is not compared, so fields that differ only in kind are equal. GetHashCode uses the
        /// same five members.
        /// </summary>
        public override bool Equals(object obj)
        {
            var eo = (ReportField)obj;
            if (Field==eo.Field & Table==eo.Table & Schema==eo.Schema & Connection == eo.Connection & CustomFunction==eo.CustomFunction)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            return Field.GetHashCode() ^ Table.GetHashCode() ^ Schema.GetHashCode() ^ Connection.GetHashCode() ^ CustomFunction.GetHashCode();
        }
    }
}
