/*
 * Connects to a MySQL database through MySql.Data. Open builds a connection string from the
 * server, database, user and password properties, opens a MySqlConnection, and creates a command
 * and adapter pair bound to it plus an unbound summary pair. Close closes and disposes the
 * connection, so the call order is: set properties, Open, use the fill objects, Close.
 */
using Microsoft.VisualBasic;
using MySql.Data.MySqlClient;
using System;
using System.Data.Common;
using System.Data;

namespace NorvaVel.Reports.Core.Models.Connections
{
    public class Katabat
    {
        public MySqlCommand CmdFill;
        public MySqlDataAdapter DAFill;
        public MySqlCommand CmdFillSummary;
        public MySqlDataAdapter DAFillSummary;
        /// <summary>
        /// Null until Open creates it. Close dereferences it without a check.
        /// </summary>
        public MySqlConnection Connection;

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

        public Katabat()
        {

            CmdFill = new MySqlCommand();
            DAFill = new MySqlDataAdapter();
            CmdFillSummary = new MySqlCommand();
            DAFillSummary = new MySqlDataAdapter();

        }


        /// <summary>
        /// Each call creates a new MySqlConnection and rewrites Server, Port and ConnectionString
        /// from the current values.
        /// </summary>
        public void Open()
        {
            Connection = new MySqlConnection();

            if (Strings.InStr(m_Server, ":") != 0)
            {
                // For "name:3307" this sets Server to "name" and Port to "3307". The part after
                // the colon must be non-empty, because parts[1] is read directly.
                string[] parts = m_Server.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                m_Server = parts[0];
                m_Port = parts[1];
            }

            // Falls back to the MySQL default port 3306 when neither Server nor Port supplied one.
            if (String.IsNullOrEmpty(m_Port))
            {
                m_Port = "3306";
            }
            // Pooling is left at the driver default. The builder quotes the password and user
            // name, so a ";" or "=" in them stays one value.
            DbConnectionStringBuilder credentials = new DbConnectionStringBuilder() { { "pwd", m_Password }, { "uid", m_UserName } };
            // The builder's pwd and uid pairs sit between the database and the port, and the port
            // comes last, as in "...; port=3306".
            m_ConnectionString = "server=" + m_Server + ";database=" + m_Database + "; " + credentials.ConnectionString + "; port=" + m_Port;

            Connection.ConnectionString = m_ConnectionString;
            Connection.Open();

            CmdFill = new MySqlCommand("", Connection);
            // A CommandTimeout of 0 makes MySqlCommand wait without a time limit.
            CmdFill.CommandTimeout = 0;
            DAFill = new MySqlDataAdapter(CmdFill);

            // The summary command gets no connection here; callers assign one before executing it.
            CmdFillSummary = new MySqlCommand();
            CmdFillSummary.CommandTimeout = 0;
            DAFillSummary = new MySqlDataAdapter(CmdFillSummary);

        }

        /// <summary>
        /// Closes only an open connection, then disposes it. No pool clearing is done here, so with
        /// driver pooling the physical session can go back to the pool.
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
