/*
 * Wraps a Snowflake connection together with two command and data-adapter pairs for filling data.
 * A caller sets Server, Database, UserName and Password, then calls Open, which derives the
 * account name from the server, builds and opens the connection and recreates all four command
 * objects. Queries run through CmdFill and DAFill or through CmdFillSummary and DAFillSummary, and
 * Close ends the session. Open rewrites Server, Port and ConnectionString, so they read
 * differently afterwards.
 */
using System;
using System.Data.Common;
using Microsoft.VisualBasic;
using Snowflake.Data.Client;

namespace NorvaVel.Reports.Core.Models.Connections
{
    public class SnowflakeCon
    {
        /// <summary>
        /// After Open this command is bound to Connection but has no text; set CommandText before
        /// DAFill runs it.
        /// </summary>
        public SnowflakeDbCommand CmdFill;

        public SnowflakeDbDataAdapter DAFill;

        /// <summary>
        /// Open creates this command without a connection, so a caller must attach one before
        /// DAFillSummary can execute it.
        /// </summary>
        public SnowflakeDbCommand CmdFillSummary;

        public SnowflakeDbDataAdapter DAFillSummary;

        /// <summary>
        /// Stays null until Open runs.
        /// </summary>
        public SnowflakeDbConnection Connection;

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
        /// Placeholders so the fields are not null before Open, which replaces every one of them.
        /// </summary>
        public SnowflakeCon()
        {
            this.CmdFill = new SnowflakeDbCommand();
            this.DAFill = new SnowflakeDbDataAdapter();
            this.CmdFillSummary = new SnowflakeDbCommand();
            this.DAFillSummary = new SnowflakeDbDataAdapter();
        }

        public void Open()
        {
            this.Connection = new SnowflakeDbConnection();
            // A host:port server is split, so "host:443" becomes Server "host" and Port "443".
            // Server keeps only the host, so a repeated Open sees no colon. Strings.InStr returns
            // 0 for a null or empty server.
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

            // The account is the server in upper case with the Snowflake host suffix removed, so a
            // server "abc" followed by that suffix gives ACCOUNT "ABC". Server must not be null
            // here, because ToUpper is called on it. Replace is case-sensitive, which is why the
            // text is upper-cased first.
            string upper = this.m_Server.ToUpper().Replace(".SNOWFLAKECOMPUTING.COM", "");
            // Values are quoted where needed, so a value containing ";" or "=" stays one value.
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder["ACCOUNT"] = upper;
            builder["DB"] = this.m_Database;
            builder["USER"] = this.m_UserName;
            builder["PASSWORD"] = this.m_Password;
            // HOST keeps the server exactly as given, suffix and case included, while ACCOUNT
            // holds the stripped form.
            builder["HOST"] = this.m_Server;
            // Overwrites any ConnectionString the caller set before Open.
            this.m_ConnectionString = builder.ConnectionString;
            this.Connection.ConnectionString = this.m_ConnectionString;
            this.Connection.Open();
            // A CommandTimeout of 0 means no time limit in ADO.NET, so long queries are not cut
            // off by the client.
            this.CmdFill = new SnowflakeDbCommand(this.Connection)
            {
                CommandTimeout = 0
            };
            this.DAFill = new SnowflakeDbDataAdapter(this.CmdFill);
            this.CmdFillSummary = new SnowflakeDbCommand()
            {
                CommandTimeout = 0
            };
            this.DAFillSummary = new SnowflakeDbDataAdapter(this.CmdFillSummary);
        }

        /// <summary>
        /// Open must have run first, because Connection is null until then. The connection is
        /// closed only when it is open, then disposed in every case.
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
