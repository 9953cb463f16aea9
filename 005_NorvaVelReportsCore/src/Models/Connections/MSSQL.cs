/*
 * Connects to SQL Server through System.Data.SqlClient, using either Windows integrated security
 * or a user name and password, and optionally adding encryption and server-certificate keys. Open
 * turns the properties into a connection string, opens a SqlConnection, and recreates a bound fill
 * command and adapter pair plus an unbound summary pair. Close closes and disposes the connection.
 * Open rewrites Server, Port and ConnectionString, so afterwards these properties show the values
 * actually used.
 */
using Microsoft.VisualBasic;
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace NorvaVel.Reports.Core.Models.Connections
{
    public class MSSQL
    {
        public SqlCommand CmdFill;
        public SqlDataAdapter DAFill;
        public SqlCommand CmdFillSummary;
        public SqlDataAdapter DAFillSummary;
        /// <summary>
        /// Null until Open creates it. Close reads its State without a null check, so Close must
        /// follow Open.
        /// </summary>
        public SqlConnection Connection;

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

        /// <summary>
        /// When true, Open appends Encrypt=Yes after the rest of the string.
        /// </summary>
        private bool m_Encrypted;

        public bool Encrypted
        {
            get
            {
                return m_Encrypted;
            }

            set
            {
                m_Encrypted = value;
            }
        }

        /// <summary>
        /// When false, the key is left out of the string and the driver's own default applies.
        /// </summary>
        private bool m_TrustServerCertificate;

        public bool TrustServerCertificate
        {
            get
            {
                return m_TrustServerCertificate;
            }

            set
            {
                m_TrustServerCertificate = value;
            }
        }

        public MSSQL()
        {
            CmdFill = new SqlCommand();
            DAFill = new SqlDataAdapter();
            CmdFillSummary = new SqlCommand();
            DAFillSummary = new SqlDataAdapter();
        }

        /// <summary>
        /// If Connection.Open throws, Connection is already assigned but not open, and the fill
        /// objects keep their earlier values.
        /// </summary>
        public void Open()
        {
            Connection = new SqlConnection();

            // The port split from "host:port" is stored and put into Data Source as "host,port"
            // below, so the driver connects to that port.
            if (Strings.InStr(m_Server, ":") != 0)
            {
                // The part after the colon must be non-empty, because parts[1] is read directly.
                string[] parts = m_Server.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                m_Server = parts[0];
                m_Port = parts[1];
            }

            // An empty port is normalised to "", and Data Source then carries only the host so
            // the driver's default port applies.
            if (String.IsNullOrEmpty(m_Port))
            {
                m_Port = "";
            }
            // Server "name:1433" gives dataSource "name,1433"; Server "name" with no Port gives
            // just "name".
            string dataSource = String.IsNullOrEmpty(m_Port) ? m_Server : m_Server + "," + m_Port;

            // With m_Trusted set, no user name or password is sent, and SSPI uses the Windows
            // identity of the running process.
            if (m_Trusted == true)
            {
                // Connect Timeout=30 limits how many seconds opening may wait, and Pooling=False
                // makes every Open a new physical session.
                m_ConnectionString = "Data Source=" + dataSource + ";Initial Catalog=" + m_Database + ";Integrated Security=SSPI;Connect Timeout=30;Pooling=False";
            }
            else
            {
                // Persist Security Info=False keeps the password out of the ConnectionString the
                // driver reports once the connection is open. The builder quotes the password and
                // user name, so a ";" or "=" in them stays one value.
                DbConnectionStringBuilder credentials = new DbConnectionStringBuilder() { { "Password", m_Password }, { "User ID", m_UserName } };
                m_ConnectionString = "Persist Security Info=False;Data Source=" + dataSource + ";Initial Catalog=" + m_Database + "; " + credentials.ConnectionString + ";Connect Timeout=30;Pooling=False";
            }

            // Add SSL/TLS encryption parameters
            if (m_Encrypted)
            {
                // Appended after Pooling=False, with its own leading semicolon. With both flags
                // set, the string ends ";Encrypt=Yes;TrustServerCertificate=Yes".
                m_ConnectionString += ";Encrypt=Yes";
            }

            // Add TrustServerCertificate parameter
            if (m_TrustServerCertificate)
            {
                m_ConnectionString += ";TrustServerCertificate=Yes";
            }

            Connection.ConnectionString = m_ConnectionString;
            Connection.Open();

            CmdFill = new SqlCommand("", Connection);
            // A CommandTimeout of 0 makes SqlCommand wait indefinitely, so long report queries are
            // not cut off.
            CmdFill.CommandTimeout = 0;
            DAFill = new SqlDataAdapter(CmdFill);

            // No connection is assigned to this command here.
            CmdFillSummary = new SqlCommand();
            CmdFillSummary.CommandTimeout = 0;
            DAFillSummary = new SqlDataAdapter(CmdFillSummary);

        }

        /// <summary>
        /// Closes only when the state is Open, then disposes. With Pooling=False in the string, the
        /// session ends here.
        /// </summary>
        public void Close()
        {
            if (Connection.State == ConnectionState.Open)
            {
                Connection.Close();
            }
            Connection.Dispose();
        }
    }
}
