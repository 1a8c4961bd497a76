using Cyvevio.DirScan.Models;
using Microsoft.Data.SqlClient;

namespace Cyvevio.DirScan.Services.Erp;

/// <summary>수호천사 SQL Server에 읽기 전용으로 접속한다.</summary>
public sealed class SuhoDatabase
{
    private readonly SuhoConnection _connection;

    public SuhoDatabase(SuhoConnection connection) { _connection = connection; }

    /// <summary>인스턴스 이름이 있으면 서버·포트 대신 쓴다.</summary>
    public static string DataSource(SuhoConnection c) =>
        !string.IsNullOrWhiteSpace(c.Instance) ? c.Instance : c.Port is int port ? $"{c.Server},{port}" : c.Server;

    /// <summary>
    /// 사용자가 없으면 Windows 로그인. 현장 서버에 맞춰 암호화 없이 인증서를 믿고, 짧게 기다린다.
    /// </summary>
    internal static string ConnectionString(SuhoConnection c)
    {
        var b = new SqlConnectionStringBuilder
        {
            DataSource = DataSource(c),
            Encrypt = SqlConnectionEncryptOption.Optional,
            TrustServerCertificate = true,
            ConnectTimeout = 5,
        };
        if (!string.IsNullOrWhiteSpace(c.User)) { b.UserID = c.User; b.Password = c.Password ?? ""; }
        else b.IntegratedSecurity = true;
        if (!string.IsNullOrWhiteSpace(c.Database)) b.InitialCatalog = c.Database;
        return b.ConnectionString;
    }

    private async Task<SqlConnection> OpenAsync()
    {
        var conn = new SqlConnection(ConnectionString(_connection));
        try { await conn.OpenAsync(); }
        catch { await conn.DisposeAsync(); throw; }
        return conn;
    }

    public async Task TestAsync()
    {
        await using var conn = await OpenAsync();
        await using var cmd = new SqlCommand("SELECT 1", conn);
        await cmd.ExecuteScalarAsync();
    }

    /// <summary>사용자 데이터베이스(시스템 DB 1~4 제외) 이름들.</summary>
    public async Task<List<string>> ListDatabasesAsync()
    {
        await using var conn = await OpenAsync();
        await using var cmd = new SqlCommand("SELECT name FROM sys.databases WHERE database_id > 4 ORDER BY name", conn);
        await using var reader = await cmd.ExecuteReaderAsync();
        var names = new List<string>();
        while (await reader.ReadAsync()) names.Add(reader.GetString(0));
        return names;
    }

    /// <summary>테이블 전체, 또는 since가 있으면 watermark 열이 그 이후인 행만.</summary>
    public async Task<List<Dictionary<string, object?>>> ReadTableAsync(string table, string? watermarkColumn, string? since)
    {
        await using var conn = await OpenAsync();
        await using var cmd = new SqlCommand("SELECT * FROM " + Quote(table), conn);
        if (since is not null && !string.IsNullOrEmpty(watermarkColumn))
        {
            cmd.CommandText += " WHERE " + Quote(watermarkColumn) + " >= @since";
            cmd.Parameters.AddWithValue("@since", since);
        }
        await using var reader = await cmd.ExecuteReaderAsync();
        var rows = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync())
        {
            var row = new Dictionary<string, object?>(reader.FieldCount);
            for (var i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    private static string Quote(string name) => "[" + name.Replace("]", "]]") + "]";
}
