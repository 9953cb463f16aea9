/*
 * Wraps a Rocket U2 UniVerse connection together with two command and data-adapter pairs for
 * filling data. A caller sets the properties and calls Open, which builds the connection string,
 * opens the connection and recreates all four command objects. The caller then queries through
 * CmdFill and DAFill or through CmdFillSummary and DAFillSummary, and finishes with Close. Open
 * rewrites Server, Port and ConnectionString, and command objects taken before Open are not the
 * ones bound to the connection.
 */
using System;
using System.Data.Odbc;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using U2.Data.Client;

namespace NorvaVel.Reports.Core.Models.Connections
{
    public class RocketU2
    {
        /// <summary>
        /// After Open this command is bound to Connection with empty text, so CommandText must be
        /// set before DAFill uses it.
        /// </summary>
        public U2Command CmdFill;

        public U2DataAdapter DAFill;

        /// <summary>
        /// Open creates this command without a connection, so a caller must assign one before
        /// DAFillSummary can run it.
        /// </summary>
        public U2Command CmdFillSummary;

        public U2DataAdapter DAFillSummary;

        /// <summary>
        /// Stays null until Open runs.
        /// </summary>
        public U2Connection Connection;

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
        /// Placeholders so the fields are not null before Open; Open replaces all four.
        /// </summary>
        public RocketU2()
        {
            this.CmdFill = new U2Command();
            this.DAFill = new U2DataAdapter();
            this.CmdFillSummary = new U2Command();
            this.DAFillSummary = new U2DataAdapter();
        }

        public void Open()
        {
            this.Connection = new U2Connection();
            // A server written as host:port is split, so "host:31438" sets Server to "host" and
            // Port to "31438". Because Server is overwritten, a second Open finds no colon.
            // Strings.InStr returns 0 for a null or empty server.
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
            // With pooling off, each Open gets its own physical connection, and Close releases it
            // instead of returning it to a pool.
            U2ConnectionStringBuilder u2ConnectionStringBuilder = new U2ConnectionStringBuilder()
            {
                UserID = this.m_UserName,
                Password = this.m_Password,
                Server = this.m_Server,
                Database = this.m_Database,
                ServerType = "UNIVERSE",
                Pooling = false
            };
            // Overwrites any ConnectionString the caller set, so that property holds the string
            // that was last opened.
            this.m_ConnectionString = u2ConnectionStringBuilder.ToString();
            this.Connection.ConnectionString = this.m_ConnectionString;
            this.Connection.Open();
            // A CommandTimeout of 0 means no time limit in ADO.NET, so the client never cuts off a
            // long query.
            this.CmdFill = new U2Command("", this.Connection)
            {
                CommandTimeout = 0
            };
            this.DAFill = new U2DataAdapter(this.CmdFill);
            this.CmdFillSummary = new U2Command()
            {
                CommandTimeout = 0
            };
            this.DAFillSummary = new U2DataAdapter(this.CmdFillSummary);
        }

        /// <summary>
        /// Open must have run first, because Connection is null until then. The connection is
        /// closed only when it is open, and it is disposed in every case.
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
