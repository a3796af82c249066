/*
 * Tests DataManager against a TdsServer that each test starts on port 0, with its own database
 * file in a fresh temp directory. The constructor opens a connection and runs Schema.sql from the
 * output directory, and Dispose closes that connection before it stops the server. Rows go in
 * through the Insert helper and are read back through scalar, reader, data set and control-value
 * calls. Permission rows and server-side errors are checked the same way.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using SqlServer;
using TELDAFEN.Infrastructure;
using Xunit;

namespace FlickrViews.Tests
{
    public class DataManagerTests : IDisposable
    {
        private readonly TdsServer m_server;
        private readonly DataManager m_data;

        public DataManagerTests()
        {
            // Port 0 lets the server choose a port, and the connection string below reads the
            // chosen port back from m_server.Port.
            m_server = new TdsServer(0, Path.Combine(InfrastructureTests.TempDir(), "data.db"));
            m_data = new DataManager("Data Source=127.0.0.1," + m_server.Port + ";User ID=sa;Password=none;Encrypt=false");
            m_data.Open();
            m_data.Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")));
        }

        public void Dispose()
        {
            m_data.Close();
            m_server.Dispose();
        }

        private void Insert(string query, params object[] values)
        {
            SqlCommand command = m_data.GetSqlCommandForQuery(query);
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i]);
            command.ExecuteNonQuery();
        }

        [Fact]
        public void RowsGoInAndComeBack()
        {
            Insert("INSERT INTO tbl_Controls (ControlID, ControlValue) VALUES (@p0, @p1)", "Title", "Views");
            Insert("INSERT INTO tbl_Controls (ControlID, ControlValue) VALUES (@p0, @p1)", "Empty", DBNull.Value);

            // The test expects COUNT(*) to come back boxed as a long, so the expected value is
            // written as 2L.
            Assert.Equal(2L, m_data.ExecuteScalar("SELECT COUNT(*) FROM tbl_Controls"));
            using (SqlDataReader reader = m_data.GetReader("SELECT ControlID, ControlValue FROM tbl_Controls ORDER BY ControlID"))
            {
                // Ordinal ordering puts "Empty" before "Title", so the row with the NULL value is
                // read first.
                Assert.True(reader.Read());
                Assert.Equal("Empty", reader.GetString(0));
                Assert.True(reader.IsDBNull(1));
                Assert.True(reader.Read());
                Assert.Equal("Views", reader["ControlValue"]);
                Assert.False(reader.Read());
            }
            DataTable table = m_data.GetDataSet("SELECT * FROM tbl_Controls ORDER BY ControlID").Tables[0];
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal("Title", table.Rows[1]["ControlID"]);

            Assert.Equal("Views", m_data.GetControlValue("Title"));
            // A row whose value is NULL and a key with no row both give an empty string.
            Assert.Equal("", m_data.GetControlValue("Empty"));
            Assert.Equal("", m_data.GetControlValue("Unknown"));
        }

        [Fact]
        public void IsPermittedOnlyForGrantedTypeOfThatUserAndPermission()
        {
            // With no column list the values map to columns by position: an id, the user name, the
            // permission number and a 0/1 granted value. Tracing the rows: anna has 5 granted,
            // anna has 6 with 0 so it is refused, and ben has only 6 so a request for 5 fails.
            const string insert = "INSERT INTO tbl_PermissionsGranted VALUES (@p0, @p1, @p2, @p3)";
            Insert(insert, 1, "anna", 5, 1);
            Insert(insert, 2, "anna", 6, 0);
            Insert(insert, 3, "ben", 6, 1);

            Assert.True(m_data.IsPermitted("anna", 5));
            Assert.False(m_data.IsPermitted("anna", 6));
            Assert.False(m_data.IsPermitted("ben", 5));
        }

        [Fact]
        public void ServerErrorsThrowSqlException()
        {
            SqlCommand procedure = m_data.GetSqlCommandForSP("usp_Missing");
            Assert.Equal(CommandType.StoredProcedure, procedure.CommandType);
            Assert.Contains("usp_Missing", Assert.Throws<SqlException>(() => procedure.ExecuteNonQuery()).Message);

            Assert.Throws<SqlException>(() => m_data.Execute("SELECT * FROM tbl_Missing"));
        }
    }
}
