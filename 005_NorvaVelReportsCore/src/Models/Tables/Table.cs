/*
 * Plain data models for the tables a report draws on: a Table carries its fields, its links to
 * other tables, its position and size on a layout, plus optional VoV and command-table settings.
 * TableLink defines value equality, so links can be compared or deduplicated in lists and
 * hash-based collections.
 */
using System;
using System.Collections.Generic;

namespace NorvaVel.Reports.Core.Models.Tables
{
    public class Field
    {
        public string FieldName { get; set; }
        public int DataTypeIndex { get; set; }
        public bool IsIndex { get; set; }
        public bool IsKey { get; set; }
    }
    public class Table
    {
        public string TableName { get; set; }
        public string TableAlias { get; set; }
        public string TablePrefix { get; set; }
        public List<TableLink> Links { get; set; }
        public List<Field> Fields { get; set; }
        public int Left { get; set; }
        public int Top { get; set; }
        public int Height { get; set; }
        public int Width { get; set; }

        // For VoV
        public string VoVName { get; set; }
        public string Connection { get; set; }

        // For Custom SQL Commands
        public bool CommandTable { get; set; }
        public string CommandText { get; set; }
        public bool ReplaceFieldNames { get; set; }
    }
    public class TableLink
    {
        public string Type { get; set; }
        public string SourceTable { get; set; }
        public string DestinationTable { get; set; }
        public string DestinationField { get; set; }
        public string SourceField { get; set; }
        public string LegacyStatement { get; set; }
        public string Operand { get; set; }
        /// <summary>
        /// Two links are equal when source table, source field, destination table, destination
        /// field and Type all match; LegacyStatement and Operand are ignored, so links that differ
        /// only there count as the same link.
        /// </summary>
        public override bool Equals(object obj)
        {
            var link = (TableLink)obj;
            return SourceTable == link.SourceTable
                && SourceField == link.SourceField
                && DestinationTable == link.DestinationTable
                && DestinationField == link.DestinationField
                && Type == link.Type;
        }
        /// <summary>
        /// XORs the hashes of the same five members Equals compares, so equal links always hash
        /// alike; swapping source and destination values gives the same hash without being equal.
        /// </summary>
        public override int GetHashCode()
        {
            return SourceTable.GetHashCode()
                ^ SourceField.GetHashCode()
                ^ DestinationTable.GetHashCode()
                ^ DestinationField.GetHashCode()
                ^ Type.GetHashCode();
        }
    }
}
