using System;
using System.IO;
using System.Xml;
using Mono.Data.Sqlite;

namespace Norvivia.Tests
{
    /// <summary>
    /// Builds a fresh SQLite database from db/schema.sql and points every DB node of bin/ConnCfg.xml
    /// (under the test base directory) at it. Tests that use it share that config file, so they
    /// belong to [Collection("Db")].
    /// </summary>
    public static class TestDb
    {
        public static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            string strDir = TestSite.Base;
            while (!File.Exists(Path.Combine(strDir, "db/schema.sql"))) strDir = Path.GetDirectoryName(strDir.TrimEnd('/'));
            return strDir;
        }

        /// <summary>
        /// Returns the path of the new database file. The schema's seeded menu (tbModuleInfo) is left out
        /// unless bMenu: tests that build their own modules start from an empty table.
        /// </summary>
        public static string Create(bool bMenu = false)
        {
            string strBase = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(strBase, "App_Data"));
            string strFile = Path.Combine(strBase, "App_Data", "test-" + Guid.NewGuid().ToString("N") + ".db");
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + strFile + ";Version=3"))
            {
                conn.Open();
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = File.ReadAllText(Path.Combine(Root, "db/schema.sql")) + (bMenu ? "" : "DELETE FROM tbModuleInfo; DELETE FROM sqlite_sequence WHERE name='tbModuleInfo';");
                    cmd.ExecuteNonQuery();
                }
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(Root, "db/ConnCfg.xml"));
            foreach (XmlElement nd in doc.SelectNodes("ROOT/DB")) nd.SetAttribute("file", strFile);
            Directory.CreateDirectory(Path.Combine(strBase, "bin"));
            doc.Save(Path.Combine(strBase, "bin/ConnCfg.xml"));
            return strFile;
        }
    }
}
