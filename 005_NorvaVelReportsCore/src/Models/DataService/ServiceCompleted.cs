/*
 * Serializable record describing one completed item: creation time, name, ID, connection profile,
 * URL, type, export type, a downloadable flag and the file content held as a byte array.
 */
using Newtonsoft.Json;
using System;
using System.Text.Json.Serialization;

namespace NorvaVel.Reports.Core.Models.DataService
{
    [Serializable]
    public class ServiceCompleted
    {
        public DateTime CreationDate { get; set; }
        public string Name { get; set; }
        public string ID { get; set; }
        public string ConnectionProfile { get; set; }
        public string URL { get; set; }
        public string Type { get; set; }
        public bool IsDownloadable { get; set; }
        public byte[] File { get; set; }
        public string ExportType { get; set; }
    }
}
