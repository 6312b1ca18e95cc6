/*
 * Builds a throwaway SQLite database file in the temp folder from Schema.sql, then points an
 * in-memory configuration and a NoSqlService at it so tests can seed rows and read them back. The
 * main connection and each conference connection all name this same file.
 */
using Alpata.Data;
using Alpata.Helper;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

namespace GalbeLor.EmailServiceProviders.Tests
{
    /// <summary>A new SQLite database made from src/Schema.sql, and the configuration that points the services at it.</summary>
    public class TestDatabase
    {
        /// <summary>
        /// A new GUID per instance gives each test database its own file.
        /// </summary>
        public string ConnectionString { get; } = $"Data Source={Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db")}";

        public IConfiguration Configuration { get; }

        public INoSqlService NoSql { get; }

        public TestDatabase(params Guid[] conferences)
        {
            using var connection = new SqliteConnection(ConnectionString);
            // Schema.sql is read relative to the working directory, and Dapper opens the closed
            // connection for this call.
            connection.Execute(File.ReadAllText("Schema.sql"));
            var settings = new Dictionary<string, string?>
            {
                ["NoSql:DbInfo:0:main"] = ConnectionString,
                ["Alpata.Data:DbSecurity"] = ";Pooling=False",
                ["AzureAD:TenantId"] = "8c6f9a52-2f3e-4d4a-9c1e-5b7d2a1e0f34"
            };
            foreach (var conference in conferences)
                settings[$"NoSql:ConferenceDb:{conference}"] = ConnectionString;
            Configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
            NoSql = new NoSqlService(Configuration);
        }

        public T Insert<T>(T entity) where T : Alpata.Model.General.BaseEntity
        {
            using var connection = new SqliteConnection(ConnectionString);
            // Running last_insert_rowid() in the same command returns the new row's id, which is
            // written back onto the entity.
            entity.Id = connection.ExecuteScalar<long>(DatabaseCommandHelper.TakeInsertCommand(entity) + "; SELECT last_insert_rowid();", entity);
            return entity;
        }

        public T Get<T>(long id)
        {
            using var connection = new SqliteConnection(ConnectionString);
            // The table name is Tbl plus the type name, so Get<Foo> reads TblFoo. QuerySingle
            // throws unless exactly one row matches.
            return connection.QuerySingle<T>($"SELECT * FROM Tbl{typeof(T).Name} WHERE Id=@id", new { id });
        }
    }
}
