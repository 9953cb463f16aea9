/*
 * Response shape for a web service call: a status, a message, a DataSet and a SOAP text. Each
 * element has an empty XML namespace, so XmlSerializer reads and writes it unqualified.
 */
using System.Data;
using System.Xml;
using System.Xml.Serialization;

namespace NorvaVel.Reports.Core.Models
{
    public class RevQWebServiceResponse
    {
        const string DefaultSoapNamespace = "http://www.revq.com/";

        [XmlElement(Namespace = "")]
        public RevQStatusCode Status { get; set; }

        [XmlElement(Namespace = "")]
        public string Message { get; set; }

        [XmlElement(Namespace = "")]
        public DataSet Dataset { get; set; }

        [XmlElement(Namespace = "")]
        public string SoapString { get; set; }
    }
}
