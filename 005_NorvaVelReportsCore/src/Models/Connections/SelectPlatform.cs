/*
 * Wraps an ODBC connection reached through a named DSN, together with two command and data-adapter
 * pairs for filling data. Callers set DSN, UserName and Password, then call Open, which builds the
 * connection string, opens it and recreates all four command objects. Queries run through CmdFill
 * and DAFill or through CmdFillSummary and DAFillSummary, and Close ends the session. Open also
 * rewrites Server, Port and ConnectionString.
 */
using System;
using System.Data.Odbc;
using Microsoft.VisualBasic;

namespace NorvaVel.Reports.Core.Models.Connections
{
    public class SelectPlatform
    {
        /// <summary>
        /// After Open this command is bound to Connection with empty text; the caller fills in
        /// CommandText before DAFill runs it.
        /// </summary>
        public OdbcCommand CmdFill;

        public OdbcDataAdapter DAFill;

        /// <summary>
        /// Open creates this command without a connection, so one must be assigned before
        /// DAFillSummary can use it.
        /// </summary>
        public OdbcCommand CmdFillSummary;

        public OdbcDataAdapter DAFillSummary;

        /// <summary>
        /// Stays null until Open runs.
        /// </summary>
        public OdbcConnection Connection;

        private string m_Database;

        private string m_Server;

        private string m_UserName;

        private string m_Password;

        private bool m_Trusted;

        private string m_ConnectionString;

        private string m_Port;

        private string m_DSN;

        private bool m_PrefixSchema;

        private bool m_TLSSSL;

        public string Database
        {
            get
            {
                return this.m_Database;
            }
            set
            {
                this.m_Database = value;
            }
        }

        public string Server
        {
            get
            {
                return this.m_Server;
            }
            set
            {
                this.m_Server = value;
            }
        }

        public string UserName
        {
            get
            {
                return this.m_UserName;
            }
            set
            {
                this.m_UserName = value;
            }
        }

        public string Password
        {
            get
            {
                return this.m_Password;
            }
            set
            {
                this.m_Password = value;
            }
        }

        public bool Trusted
        {
            get
            {
                return this.m_Trusted;
            }
            set
            {
                this.m_Trusted = value;
            }
        }

        public string ConnectionString
        {
            get
            {
                return this.m_ConnectionString;
            }
            set
            {
                this.m_ConnectionString = value;
            }
        }

        public string Port
        {
            get
            {
                return this.m_Port;
            }
            set
            {
                this.m_Port = value;
            }
        }

        public string DSN
        {
            get
            {
                return this.m_DSN;
            }
            set
            {
                this.m_DSN = value;
            }
        }

        public bool PrefixSchema
        {
            get
            {
                return this.m_PrefixSchema;
            }
            set
            {
                this.m_PrefixSchema = value;
            }
        }

        public bool TLSSSL
        {
            get
            {
                return this.m_TLSSSL;
            }
            set
            {
                this.m_TLSSSL = value;
            }
        }

        /// <summary>
        /// Unconnected placeholders so the fields are not null before Open, which replaces all
        /// four.
        /// </summary>
        public SelectPlatform()
        {
            this.CmdFill = new OdbcCommand();
            this.DAFill = new OdbcDataAdapter();
            this.CmdFillSummary = new OdbcCommand();
            this.DAFillSummary = new OdbcDataAdapter();
        }

        public void Open()
        {
            this.Connection = new OdbcConnection();
            // A host:port server is split, so "host:1521" gives Server "host" and Port "1521".
            // Server is overwritten, so a repeated Open sees no colon. Strings.InStr returns 0 for
            // a null or empty server.
            if (Strings.InStr(this.m_Server, ":", CompareMethod.Binary) != 0)
            {
                string[] strArrays = this.m_Server.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                this.m_Server = strArrays[0];
                this.m_Port = strArrays[1];
            }
            else if (string.IsNullOrEmpty(this.m_Port))
            {
                // A missing port becomes an empty string instead of null.
                this.m_Port = "";
            }

            OdbcConnectionStringBuilder odbcConnectionStringBuilder = new OdbcConnectionStringBuilder();
            // The connection string carries only DSN, UID and PWD, so the driver takes server and
            // database details from the DSN defined on the machine. The builder quotes values that
            // contain separators.
            odbcConnectionStringBuilder["DSN"] = this.m_DSN;
            odbcConnectionStringBuilder["UID"] = this.m_UserName;
            odbcConnectionStringBuilder["PWD"] = this.m_Password;
            // Replaces any ConnectionString the caller set before Open.
            this.m_ConnectionString = odbcConnectionStringBuilder.ToString();
            this.Connection.ConnectionString = this.m_ConnectionString;
            this.Connection.Open();
            // A CommandTimeout of 0 means no time limit in ADO.NET, so the client never aborts a
            // long fill.
            this.CmdFill = new OdbcCommand("", this.Connection)
            {
                CommandTimeout = 0
            };
            this.DAFill = new OdbcDataAdapter(this.CmdFill);
            this.CmdFillSummary = new OdbcCommand()
            {
                CommandTimeout = 0
            };
            this.DAFillSummary = new OdbcDataAdapter(this.CmdFillSummary);
        }

        /// <summary>
        /// Requires a prior Open, because Connection is null until then. The connection is closed
        /// only when it is open, then disposed in either state.
        /// </summary>
        public void Close()
        {
            if (this.Connection.State == System.Data.ConnectionState.Open)
            {
                this.Connection.Close();
            }
            this.Connection.Dispose();
        }
    }
}
