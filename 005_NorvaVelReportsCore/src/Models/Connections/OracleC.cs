/*
 * Connects to an Oracle database through the managed ODP.NET client. Open builds a connection
 * string with OracleConnectionStringBuilder, opens an OracleConnection, creates a bound fill
 * command and adapter pair and an unbound summary pair, and then sets the session date format.
 * Close closes and disposes the connection. Server is passed as the builder's DataSource as it
 * stands, with no host:port splitting as in the other connection classes.
 */
using System.Data;
using System.Data.Common;
using Microsoft.VisualBasic;
using Oracle.ManagedDataAccess.Client;

namespace NorvaVel.Reports.Core.Models.Connections
{
    public class OracleC
    {
        public OracleCommand CmdFill;
        public OracleDataAdapter DAFill;
        public OracleCommand CmdFillSummary;
        public OracleDataAdapter DAFillSummary;
        public OracleConnection Connection;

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

        public OracleC()
        {

            CmdFill = new OracleCommand();
            DAFill = new OracleDataAdapter();
            CmdFillSummary = new OracleCommand();
            DAFillSummary = new OracleDataAdapter();

        }

        public void Open()
        {
            Connection = new OracleConnection();

            // The builder quotes values where needed, so a ";" or "=" in the password stays part
            // of it. ConnectionTimeout is in seconds.
            OracleConnectionStringBuilder csb = new OracleConnectionStringBuilder()
            {
                ConnectionTimeout = 30,
                UserID = m_UserName,
                Password = m_Password,
                DataSource = m_Server
            };

            // Read back from the builder, so ConnectionString shows the exact text used to
            // connect.
            m_ConnectionString = csb.ConnectionString;
            Connection.ConnectionString = m_ConnectionString;
            Connection.Open();

            CmdFill = new OracleCommand("", Connection);
            // A CommandTimeout of 0 removes the time limit on commands run through CmdFill.
            CmdFill.CommandTimeout = 0;
            DAFill = new OracleDataAdapter(CmdFill);

            // No connection is assigned to this command here.
            CmdFillSummary = new OracleCommand();
            CmdFillSummary.CommandTimeout = 0;
            DAFillSummary = new OracleDataAdapter(CmdFillSummary);

            // Set NLS_DATE_FORMAT to YYYY-MM-DD (suppresses time component in date results)
            SetNLSFormat();
        }

        /// <summary>
        /// Runs ALTER SESSION on the already open Connection, so it has to come after
        /// Connection.Open. The setting lasts only for this session, which is why Open runs it on
        /// each new connection. If the statement fails, the exception leaves Open with the
        /// connection still open.
        /// </summary>
        private void SetNLSFormat()
        {
            string sql;
            OracleCommand nls = new OracleCommand();

            sql = "ALTER SESSION SET NLS_DATE_FORMAT = 'YYYY-MM-DD'";

            nls.Connection = this.Connection;
            nls.CommandText = sql;
            nls.ExecuteNonQuery();
        }

        /// <summary>
        /// Open must have run first, because Connection is not checked for null. The connection is
        /// closed only when its state is Open, then disposed.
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
