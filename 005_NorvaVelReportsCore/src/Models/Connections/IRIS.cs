/*
 * Holds connection settings for an InterSystems IRIS database and turns them into an open
 * IRISConnection with reusable fill commands and data adapters. It also forwards requests to an
 * HTTP data service connector. Callers set the properties, call Open, use CmdFill and DAFill (and
 * the summary pair once its command has a connection), then call Close. Open rewrites Server and
 * Port in place, so afterwards these properties hold the split host and port. The DataService
 * methods all build a StandardParameters object, POST it as JSON to the connector base address
 * plus an operation path, and deserialize the reply into StandardQueryResult; they take
 * credentials as arguments and never touch the database connection.
 */
using InterSystems.Data.IRISClient;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using System;
using System.Data.Common;
using System.IO;
using System.Net;
using System.Text;
using NorvaVel.Reports.Core.Models.DataService;

namespace NorvaVel.Reports.Core.Models.Connections
{
    public class IRIS
    {
        /// <summary>
        /// Main fill command. Before Open it has no connection; Open replaces it with one bound to
        /// Connection and an empty CommandText that callers fill in.
        /// </summary>
        public IRISCommand CmdFill;
        /// <summary>
        /// After Open its select command is CmdFill, so filling through it runs whatever text
        /// CmdFill holds at that moment.
        /// </summary>
        public IRISDataAdapter DAFill;
        /// <summary>
        /// Second command and adapter pair. Open gives this command no connection, so a caller has
        /// to attach one before executing it.
        /// </summary>
        public IRISCommand CmdFillSummary;
        public IRISDataAdapter DAFillSummary;
        /// <summary>
        /// Null until Open creates it. Close dereferences it without a check, so calling Close
        /// before Open throws NullReferenceException.
        /// </summary>
        public IRISConnection Connection;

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

        /// <summary>
        /// Rebuilt from the other properties by every Open call, so a value assigned here
        /// beforehand is overwritten and never used to connect.
        /// </summary>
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

            /// <summary>
            /// Base address for the DataService methods. Each method appends a path such as
            /// "/OpenConnection" directly, so a trailing slash here produces a double slash in the
            /// request address.
            /// </summary>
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
        /// Creates unconnected placeholder commands and adapters so the public fields are not null
        /// before Open; Open discards them and creates new ones.
        /// </summary>
        public IRIS()
        {

            CmdFill = new IRISCommand();
            DAFill = new IRISDataAdapter();
            CmdFillSummary = new IRISCommand();
            DAFillSummary = new IRISDataAdapter();

        }


        /// <summary>
        /// Builds the connection string from the current properties, opens a new IRISConnection,
        /// then recreates both command and adapter pairs. Any previous Connection object is simply
        /// replaced, so Close acts only on the newest one.
        /// </summary>
        public void Open()
        {
            Connection = new IRISConnection();

            // Strings.InStr returns a 1-based position, or 0 when there is no colon (also when
            // Server is null), so this branch runs only for a "host:port" value.
            if (Strings.InStr(m_Server, ":") != 0)
            {
                // For "name:51773" this gives Server "name" and Port "51773", overriding any Port
                // set before. Empty pieces are dropped, so the value needs text after the colon
                // for parts[1] to exist. A third piece, as in "a:1:2", is ignored.
                string[] parts = m_Server.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                m_Server = parts[0];
                m_Port = parts[1];
            }

            // When Server has no colon and no Port was set, the port falls back to 1972.
            if (String.IsNullOrEmpty(m_Port))
            {
                m_Port = "1972";
            }
            // The builder quotes the password and user name, so a quote, ";" or "=" in them stays
            // one value; the other values are joined as they are, so a semicolon inside the
            // namespace would start a new key in the string. Pooling is off, so every Open makes a
            // new physical session.
            DbConnectionStringBuilder credentials = new DbConnectionStringBuilder() { { "Password", m_Password }, { "User ID", m_UserName } };
            // SSL comes from bool.ToString, so it is written as "True" or "False", and the
            // namespace is taken from Database. The builder's quoted Password and User ID pairs
            // sit between SSL and Pooling=False.
            m_ConnectionString = "Server=" + m_Server + "; Port=" + m_Port + ";Namespace=" + m_Database + "; SSL=" + m_TLSSSL.ToString() + "; " + credentials.ConnectionString + ";Pooling=False;";

            Connection.ConnectionString = m_ConnectionString;
            Connection.Open();

            // Bound to the just-opened Connection with empty text; callers set CommandText before
            // filling through DAFill.
            CmdFill = new IRISCommand("", Connection);
            CmdFill.CommandTimeout = 0;
            DAFill = new IRISDataAdapter(CmdFill);

            // Unlike CmdFill, this command gets no connection here.
            CmdFillSummary = new IRISCommand();
            CmdFillSummary.CommandTimeout = 0;
            DAFillSummary = new IRISDataAdapter(CmdFillSummary);

        }

        /// <summary>
        /// Open must have run first, because Connection is used without a null check. The
        /// connection is closed only when its state is Open, and ClearPool and Dispose follow in
        /// either case.
        /// </summary>
        public void Close()
        {
            if (Connection.State == System.Data.ConnectionState.Open)
            {
                Connection.Close();
            }
            Connection.ClearPool();
            Connection.Dispose();
        }


        /// <summary>
        /// POSTs the given credentials to the connector's "/OpenConnection" operation and returns
        /// its JSON reply deserialized. The instance's own UserName and Password are not used here.
        /// </summary>
        public StandardQueryResult DataServiceConnectionOpen(string userName, string password)
        {

            WebRequest request = WebRequest.Create(m_DataServiceConnector + "/OpenConnection");

            StandardParameters rp = new StandardParameters();
            rp.Username = userName;
            // Single quotes in the password are doubled for the connector; password must not be
            // null or Replace throws.
            rp.Password = password.Replace("'","''");
            rp.TableName = null;
            rp.TableSchema = null;
            rp.TableType = null;

            // ContentLength is the UTF-8 byte count, not the string length, so non-ASCII text in
            // the JSON (for example "é", which is two bytes) is counted correctly.
            string json = JsonConvert.SerializeObject(rp, Formatting.Indented);
            request.Method = "POST";
            byte[] byteArray = Encoding.UTF8.GetBytes(json);
            request.ContentType = "application/json; charset=utf-8";
            request.ContentLength = byteArray.Length;
            Stream dataStream = request.GetRequestStream();
            dataStream.Write(byteArray, 0, byteArray.Length);
            dataStream.Close();
            // GetResponse throws WebException when the connector answers with an HTTP error
            // status, so failures surface as exceptions rather than as a result object.
            WebResponse response = request.GetResponse();
            Stream stream = response.GetResponseStream();
            StreamReader reader = new StreamReader(stream);
            string returnValue = reader.ReadToEnd();
            reader.Close();
            stream.Close();
            response.Close();

            StandardQueryResult results = JsonConvert.DeserializeObject<StandardQueryResult>(returnValue);

            return results;

        }


        /// <summary>
        /// Same request pattern against "/StandardQuery", carrying Query verbatim; only the
        /// password has its single quotes doubled.
        /// </summary>
        public StandardQueryResult DataServiceStandardQuery(string userName, string password, string Query)
        {

            WebRequest request = WebRequest.Create(m_DataServiceConnector + "/StandardQuery");

            StandardParameters rp = new StandardParameters();
            rp.Username = userName;
            rp.Password = password.Replace("'", "''");
            rp.Query = Query;
            // Here the table fields are empty strings, whereas the other DataService calls send
            // null.
            rp.TableName = "";
            rp.TableSchema = "";
            rp.TableType = "";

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

            StandardQueryResult results = JsonConvert.DeserializeObject<StandardQueryResult>(returnValue);

            return results;

        }


        /// <summary>
        /// Same request pattern against "/ResolveHost", carrying only the credentials.
        /// </summary>
        public StandardQueryResult DataServiceResolveHost(string userName, string password)
        {

            WebRequest request = WebRequest.Create(m_DataServiceConnector + "/ResolveHost");

            StandardParameters rp = new StandardParameters();
            rp.Username = userName;
            rp.Password = password.Replace("'", "''");
            rp.TableName = null;
            rp.TableSchema = null;
            rp.TableType = null;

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

            StandardQueryResult results = JsonConvert.DeserializeObject<StandardQueryResult>(returnValue);

            return results;

        }

        /// <summary>
        /// Same request pattern against "/LoadTables". Of the table fields, only TableType is
        /// filled, and it is passed through unchanged.
        /// </summary>
        public StandardQueryResult DataServiceLoadTables(string userName, string password, string TableType)
        {

            WebRequest request = WebRequest.Create(m_DataServiceConnector + "/LoadTables");

            StandardParameters rp = new StandardParameters();
            rp.Username = userName;
            rp.Password = password.Replace("'", "''");
            rp.TableName = null;
            rp.TableSchema = null;
            rp.TableType = TableType;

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

            StandardQueryResult results = JsonConvert.DeserializeObject<StandardQueryResult>(returnValue);

            return results;

        }

        /// <summary>
        /// Same request pattern against "/LoadTableColumns", forwarding table name, schema and type
        /// as given.
        /// </summary>
        public StandardQueryResult DataServiceLoadTableColumns(string userName, string password, string TableName, string TableSchema, string TableType)
        {

            WebRequest request = WebRequest.Create(m_DataServiceConnector + "/LoadTableColumns");

            StandardParameters rp = new StandardParameters();
            rp.Username = userName;
            rp.Password = password.Replace("'", "''");
            rp.TableName = TableName;
            rp.TableSchema = TableSchema;
            rp.TableType = TableType;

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

            StandardQueryResult results = JsonConvert.DeserializeObject<StandardQueryResult>(returnValue);

            return results;

        }

        /// <summary>
        /// Same request pattern against "/DataSourceInformation", carrying only the credentials.
        /// </summary>
        public StandardQueryResult DataServiceDataSourceInformation(string userName, string password)
        {

            WebRequest request = WebRequest.Create(m_DataServiceConnector + "/DataSourceInformation");

            StandardParameters rp = new StandardParameters();
            rp.Username = userName;
            rp.Password = password.Replace("'", "''");
            rp.TableName = null;
            rp.TableSchema = null;
            rp.TableType = null;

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

            StandardQueryResult results = JsonConvert.DeserializeObject<StandardQueryResult>(returnValue);

            return results;

        }

    }
}
