/*
 * Talks to a RevQ web service in two ways. The instance methods that take username, password and
 * organization arguments go through a WebService wrapper: add named parameters, invoke an
 * operation, then map the result data set, status string and message into a
 * RevQWebServiceResponse. The parameterless TestCredentials and the single-argument
 * GetReportsDataService instead POST the stored UserName, Password and DSN as JSON to Server and
 * deserialize the JSON reply. Construction and the static Open both install a process-wide
 * certificate validation callback.
 */
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Net;
using System.Text;
using NorvaVel.Reports.Core.Models.RevQ;

namespace NorvaVel.Reports.Core.Models.Connections
{
    public class RevQ
    {

        private string m_Database;

        public string Database
        {
            get
            {
                return m_Database;
            }

            set
            {
                m_Database = value;
            }
        }

        private string m_Server;

        public string Server
        {
            get
            {
                return m_Server;
            }

            set
            {
                m_Server = value;
            }
        }

        private string m_UserName;

        public string UserName
        {
            get
            {
                return m_UserName;
            }

            set
            {
                m_UserName = value;
            }
        }

        private string m_Password;

        public string Password
        {
            get
            {
                return m_Password;
            }

            set
            {
                m_Password = value;
            }
        }

        private bool m_Trusted;

        public bool Trusted
        {
            get
            {
                return m_Trusted;
            }

            set
            {
                m_Trusted = value;
            }
        }

        private string m_ConnectionString;

        public string ConnectionString
        {
            get
            {
                return m_ConnectionString;
            }

            set
            {
                m_ConnectionString = value;
            }
        }

        private string m_Port;

        public string Port
        {
            get
            {
                return m_Port;
            }

            set
            {
                m_Port = value;
            }
        }

        private string m_DSN;

        public string DSN
        {
            get
            {
                return m_DSN;
            }

            set
            {
                m_DSN = value;
            }
        }

        private bool m_PrefixSchema;

        public bool PrefixSchema
        {
            get
            {
                return m_PrefixSchema;
            }

            set
            {
                m_PrefixSchema = value;
            }
        }

        private bool m_TLSSSL;

        public bool TLSSSL
        {
            get
            {
                return m_TLSSSL;
            }

            set
            {
                m_TLSSSL = value;
            }
        }

        private string m_DataServiceConnector;

        public string DataServiceConnector
        {
            get
            {
                return m_DataServiceConnector;
            }

            set
            {
                m_DataServiceConnector = value;
            }
        }

        private bool m_UseDataServiceConnector;

        public bool UseDataServiceConnector
        {
            get
            {
                return m_UseDataServiceConnector;
            }

            set
            {
                m_UseDataServiceConnector = value;
            }
        }

        /// <summary>
        /// Wrapper used by the argument-based calls. It starts with an empty endpoint and is
        /// replaced by ChangeUrl.
        /// </summary>
        private WebService RevQAPI { get; set; }
        
        /// <summary>
        /// ServicePointManager.ServerCertificateValidationCallback is static, so this affects every
        /// HTTPS request in the process, not just this object. The callback accepts a certificate
        /// only when SslPolicyErrors is None.
        /// </summary>
        public RevQ()
        {
            ServicePointManager.ServerCertificateValidationCallback =
            new System.Net.Security.RemoteCertificateValidationCallback(
            (senderX, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None; });

            RevQAPI = new WebService("");
        }

        /// <summary>
        /// Creates a fresh WebService, so parameters added to the old one are not carried over.
        /// Call it before the wrapper methods so that they target the intended endpoint.
        /// </summary>
        public void ChangeUrl(string webserviceEndpoint)
        {
            RevQAPI = new WebService(webserviceEndpoint);
        }

        /// <summary>
        /// Follows the wrapper's order: PreInvoke, AddParameter for each value, Invoke, PosInvoke,
        /// and only then reads the results.
        /// </summary>
        public RevQWebServiceResponse TestCredentials(string username, string password, string organizationName)
        {
            RevQAPI.PreInvoke();
            RevQAPI.AddParameter("username", username);
            RevQAPI.AddParameter("password", password);
            RevQAPI.AddParameter("organizationName", organizationName);

            // PosInvoke sits in finally, so it runs even when Invoke throws. The exception then
            // propagates and no response is built.
            try
            {
                RevQAPI.Invoke("TestCredentials");
            }
            finally
            {
                RevQAPI.PosInvoke();
            }
            RevQWebServiceResponse RevQWebServiceResponse = new RevQWebServiceResponse();
            RevQWebServiceResponse.Dataset = RevQAPI.ResultDataSet;
            // The text must match one of the three cases exactly, tags included. For any other
            // text, such as the same status with surrounding whitespace, Status is left
            // unassigned.
            switch (RevQAPI.ResultString.ToString())
            {
                case "<Status>Success</Status>":
                    RevQWebServiceResponse.Status = RevQStatusCode.Success;
                    break;
                case "<Status>Fail</Status>":
                    RevQWebServiceResponse.Status = RevQStatusCode.Fail;
                    break;
                case "<Status>Warning</Status>":
                    RevQWebServiceResponse.Status = RevQStatusCode.Warning;
                    break;
            }
            // The message is copied whatever the status turned out to be.
            RevQWebServiceResponse.Message = RevQAPI.ResultMessage;
            return RevQWebServiceResponse;
        }

        /// <summary>
        /// Same wrapper sequence with an added query parameter. It also copies the wrapper's
        /// PostString into SoapString.
        /// </summary>
        public RevQWebServiceResponse GetReportsDataService(string username, string password, string organizationName, string query)
        {
            RevQAPI.PreInvoke();
            RevQAPI.AddParameter("username", username);
            RevQAPI.AddParameter("password", password);
            RevQAPI.AddParameter("organizationName", organizationName);
            RevQAPI.AddParameter("query", query);

            try
            {
                RevQAPI.Invoke("GetReportsDataService");
            }
            finally
            {
                RevQAPI.PosInvoke();
            }
            RevQWebServiceResponse RevQWebServiceResponse = new RevQWebServiceResponse();
            RevQWebServiceResponse.Dataset = RevQAPI.ResultDataSet;
            RevQWebServiceResponse.SoapString = RevQAPI.PostString;
            switch (RevQAPI.ResultString.ToString())
            {
                case "<Status>Success</Status>":
                    RevQWebServiceResponse.Status = RevQStatusCode.Success;
                    break;
                case "<Status>Fail</Status>":
                    RevQWebServiceResponse.Status = RevQStatusCode.Fail;
                    break;
                case "<Status>Warning</Status>":
                    RevQWebServiceResponse.Status = RevQStatusCode.Warning;
                    break;
            }
            RevQWebServiceResponse.Message = RevQAPI.ResultMessage;
            return RevQWebServiceResponse;
        }

        
        #region "Web Service Wrapper"

        /// <summary>
        /// Static and touches no instance state. It only installs the same process-wide callback
        /// that the constructor sets.
        /// </summary>
        public static void Open()
        {
            ServicePointManager.ServerCertificateValidationCallback =
            new System.Net.Security.RemoteCertificateValidationCallback(
            (senderX, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None; });
        }

 
        /// <summary>
        /// Uses the stored properties: Server is the base address with "?op=TestCredentials"
        /// appended as a query string, and DSN is the organization name. The password is sent as
        /// stored, without the quote doubling that the IRIS connector calls apply.
        /// </summary>
        public RevQWebServiceResponse TestCredentials()
        {

            WebRequest request = WebRequest.Create(m_Server + "?op=TestCredentials");

            RevQParameters rp = new RevQParameters();
            rp.Username = m_UserName;
            rp.Password = m_Password;
            rp.OrganizationName = m_DSN;


            // ContentLength is the UTF-8 byte count of the indented JSON, not its character count.
            string json = JsonConvert.SerializeObject(rp, Formatting.Indented);
            request.Method = "POST";
            byte[] byteArray = Encoding.UTF8.GetBytes(json);
            request.ContentType = "application/json; charset=utf-8";
            request.ContentLength = byteArray.Length;
            Stream dataStream = request.GetRequestStream();
            dataStream.Write(byteArray, 0, byteArray.Length);
            dataStream.Close();
            // GetResponse throws WebException on an HTTP error status, so nothing is deserialized
            // in that case.
            WebResponse response = request.GetResponse();
            Stream stream = response.GetResponseStream();
            StreamReader reader = new StreamReader(stream);
            string returnValue = reader.ReadToEnd();
            reader.Close();
            stream.Close();
            response.Close();

            // The reply must be JSON that maps onto RevQWebServiceResponse. Its fields are filled
            // by property name, not by the status-tag matching used in the wrapper methods.
            RevQWebServiceResponse results = JsonConvert.DeserializeObject<RevQWebServiceResponse>(returnValue);

            return results;

        }

        /// <summary>
        /// Here the operation is a path segment, "/GetReportsDataService", appended to Server, and
        /// the query text is sent as given.
        /// </summary>
        public RevQWebServiceResponse GetReportsDataService(string query)
        {

            WebRequest request = WebRequest.Create(m_Server + "/GetReportsDataService");

            RevQParameters rp = new RevQParameters();
            rp.Username = m_UserName;
            rp.Password = m_Password;
            rp.OrganizationName = m_DSN;
            rp.Query = query;

            string json = JsonConvert.SerializeObject(rp, Formatting.Indented);
            request.Method = "POST";
            byte[] byteArray = Encoding.UTF8.GetBytes(json);
            request.ContentType = "application/json; charset=utf-8";
            request.ContentLength = byteArray.Length;
            Stream dataStream = request.GetRequestStream();
            dataStream.Write(byteArray, 0, byteArray.Length);
            dataStream.Close();
            WebResponse response = request.GetResponse();
            Stream stream = response.GetResponseStream();
            StreamReader reader = new StreamReader(stream);
            string returnValue = reader.ReadToEnd();
            reader.Close();
            stream.Close();
            response.Close();

            RevQWebServiceResponse results = JsonConvert.DeserializeObject<RevQWebServiceResponse>(returnValue);

            return results;

        }
        #endregion

        /// <summary>
        /// RevQ ODBC connections are unnecessary and slow. Instead simply query the web service
        /// directly. This method is only here to enforce that minor standard, however
        /// it too is useless as the connection is not required and this method does nothing.
        /// </summary>
        public void Close()
        {

        }
    }
}
