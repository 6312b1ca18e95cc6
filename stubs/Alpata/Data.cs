// Stand-in for the maker's data library (Alpata.Data), which no registry serves. It runs the
// same SQL on SQLite through Dapper in place of SQL Server; the connection type is not used.
using System.Text.RegularExpressions;
using Alpata.Helper;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Alpata.Data
{
    public enum ConnectionType
    {
        SqlServer = 0,
        MSSQL = SqlServer
    }

    public class TSqlExec
    {
        public string Command { get; set; } = "";
        public object? Item { get; set; }
    }

    public interface INoSqlService
    {
        Task<string> GetString(string key, string field);
    }

    /// <summary>Reads the NoSQL store's values from the configuration section NoSql:{key}:{field}.</summary>
    public class NoSqlService : INoSqlService
    {
        private readonly IConfiguration _configuration;

        public NoSqlService(IConfiguration configuration) => _configuration = configuration;

        public Task<string> GetString(string key, string field) => Task.FromResult(_configuration[$"NoSql:{key}:{field}"] ?? "");
    }

    public class TSqlContext
    {
        private readonly string _connectionString;

        // SQL Server reads a uniqueidentifier as a Guid; SQLite keeps it as text.
        static TSqlContext() => SqlMapper.AddTypeHandler(new GuidTextHandler());

        private class GuidTextHandler : SqlMapper.TypeHandler<Guid>
        {
            public override Guid Parse(object value) => Guid.Parse(value.ToString()!);

            public override void SetValue(System.Data.IDbDataParameter parameter, Guid value) => parameter.Value = value.ToString();
        }

        public TSqlContext(string connectionString, ConnectionType type = ConnectionType.SqlServer) => _connectionString = connectionString;

        public TSqlContext(DbContext context) : this(context.Database.GetConnectionString()!) { }

        private SqliteConnection NewConnection() => new SqliteConnection(_connectionString);

        // SQLite knows no table hints, so T-SQL's WITH(NOLOCK) is dropped.
        private static string ToSqlite(string sql) => Regex.Replace(sql, @"WITH\s*\(\s*NOLOCK\s*\)", "", RegexOptions.IgnoreCase);

        public async Task<T?> FirstAsync<T>(object filter)
        {
            var where = string.Join(" AND ", filter.GetType().GetProperties().Select(p => $"{p.Name}=@{p.Name}"));
            using var connection = NewConnection();
            return await connection.QueryFirstOrDefaultAsync<T>($"SELECT * FROM Tbl{typeof(T).Name} WHERE {where} LIMIT 1", filter);
        }

        public async Task<IEnumerable<T>> QueryAsync<T>(string sql, object? param = null)
        {
            using var connection = NewConnection();
            return await connection.QueryAsync<T>(ToSqlite(sql), param);
        }

        public async Task<int> ExecuteAsync(string sql)
        {
            using var connection = NewConnection();
            return await connection.ExecuteAsync(ToSqlite(sql));
        }

        public async Task<int> ExecuteAsync(List<TSqlExec> commands, bool useTransaction = true)
        {
            using var connection = NewConnection();
            connection.Open();
            using var transaction = useTransaction ? connection.BeginTransaction() : null;
            var affected = 0;
            foreach (var command in commands)
                affected += await connection.ExecuteAsync(ToSqlite(command.Command), command.Item, transaction);
            transaction?.Commit();
            return affected;
        }

        public async Task<int> UpdateAsync<T>(T entity) where T : notnull
        {
            using var connection = NewConnection();
            return await connection.ExecuteAsync(entity.TakeUpdateCommand(), entity);
        }
    }
}
