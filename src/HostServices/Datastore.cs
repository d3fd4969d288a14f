using System;
using System.Data;
using System.IO;
using Mono.Data.Sqlite;

namespace HostServices
{
    /// <summary>
    /// the project's database file
    /// </summary>
    public class DatastoreSpec
    {
        public string FileName { get; set; }

        /// <summary>
        /// with false the datastore lets go of the file: no connection of this program stays on it
        /// </summary>
        public void MoveDB(bool keepOpen)
        {
            if (!keepOpen) SqliteConnection.ClearAllPools();
        }
    }

    public class ExnDataStores
    {
        public DatastoreSpec Proj { get; set; }
    }

    /// <summary>
    /// connections to the spec's SQLite file; a new file gets the schema
    /// </summary>
    public class Datastore
    {
        private readonly DatastoreSpec m_Spec;
        private bool m_SchemaReady = false;

        /// <summary>
        /// prefix of a unicode string literal; SQLite takes none
        /// </summary>
        public string StrProthema { get { return ""; } }

        public Datastore(DatastoreSpec spec)
        {
            m_Spec = spec;
        }

        public SqliteConnection Open()
        {
            SqliteConnection cn = new SqliteConnection("Data Source=" + m_Spec.FileName + ";BinaryGUID=False");
            cn.Open();
            if (!m_SchemaReady)
            {
                using (StreamReader r = new StreamReader(typeof(Datastore).Assembly.GetManifestResourceStream("HostServices.Schema.sql")))
                using (SqliteCommand cmd = new SqliteCommand(r.ReadToEnd(), cn))
                    cmd.ExecuteNonQuery();
                m_SchemaReady = true;
            }
            return cn;
        }

        public static SqliteCommand Command(SqliteConnection cn, string sql, object[] prms)
        {
            SqliteCommand cmd = new SqliteCommand(sql, cn);
            for (int i = 0; i < prms.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, prms[i] ?? DBNull.Value);
            return cmd;
        }

        /// <summary>
        /// runs sql with its values as parameters @p0, @p1...
        /// </summary>
        public int Execute(string sql, params object[] prms)
        {
            using (SqliteConnection cn = Open())
            using (SqliteCommand cmd = Command(cn, sql, prms))
                return cmd.ExecuteNonQuery();
        }

        public DataTable Query(string sql, params object[] prms)
        {
            DataTable dt = new DataTable();
            using (SqliteConnection cn = Open())
            using (SqliteDataAdapter da = new SqliteDataAdapter(Command(cn, sql, prms)))
                da.Fill(dt);
            return dt;
        }
    }
}
