using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Caldelia.Core.Portfolio;

/// <summary>
/// The trade ledger and the last known cash balance, kept in one SQLite file. Tables are created
/// when missing.
/// </summary>
public sealed class PortfolioStore
{
    /// <summary>
    /// Query reads columns by position, so this order must match its ordinals 0 to 10.
    /// </summary>
    private const string TradeColumns =
        "id, symbol, side, quantity, price, timestamp_utc, mode, broker_order_id, decision_reason, decision_expected_return_pct, created_by";

    private readonly string _connectionString;

    public PortfolioStore(string databasePath)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
        // IF NOT EXISTS lets this run on every construction. It never alters an existing table, so
        // a new column needs its own migration.
        Execute("""
            CREATE TABLE IF NOT EXISTS trades (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                symbol TEXT NOT NULL,
                side TEXT NOT NULL,
                quantity REAL NOT NULL,
                price REAL NOT NULL,
                timestamp_utc TEXT NOT NULL,
                mode TEXT NOT NULL,
                broker_order_id TEXT,
                decision_reason TEXT,
                decision_expected_return_pct REAL,
                created_by TEXT);
            CREATE TABLE IF NOT EXISTS balances (name TEXT PRIMARY KEY, amount REAL NOT NULL);
            """);
    }

    public void RecordTrade(
        string symbol,
        string side,
        double quantity,
        double price,
        TradeMode mode,
        string? brokerOrderId,
        string? decisionReason,
        double? decisionExpectedReturnPct,
        TradeCreatedBy createdBy)
    {
        // Mode and created_by are stored as enum names. Query compares mode with
        // nameof(TradeMode.Paper), so renaming that member misreads existing rows. The timestamp
        // is taken at insert, not from the caller.
        Execute(
            "INSERT INTO trades (symbol, side, quantity, price, timestamp_utc, mode, broker_order_id, decision_reason, decision_expected_return_pct, created_by) VALUES ($symbol, $side, $quantity, $price, $ts, $mode, $brokerOrderId, $reason, $expectedReturn, $createdBy)",
            ("$symbol", symbol),
            ("$side", side),
            ("$quantity", quantity),
            ("$price", price),
            ("$ts", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)),
            ("$mode", mode.ToString()),
            ("$brokerOrderId", brokerOrderId),
            ("$reason", decisionReason),
            ("$expectedReturn", decisionExpectedReturnPct),
            ("$createdBy", createdBy.ToString()));
    }

    /// <summary>
    /// Nets the symbol's trades in time order: a BUY adds and re-averages the price, a SELL
    /// reduces the quantity. A flat (or oversold) position gives 0 and 0.
    /// </summary>
    public (double qty, double avgPrice) GetPosition(string symbol)
    {
        double qty = 0d, avg = 0d;
        // Ids autoincrement, so this replays trades in insertion order.
        foreach (var t in Query("WHERE symbol = $symbol ORDER BY id", ("$symbol", symbol)))
        {
            // Side is matched ignoring case, and any other value is skipped.
            if (t.Side.Equals("BUY", StringComparison.OrdinalIgnoreCase))
            {
                // Buying 2 at 100 and then 1 at 130 gives (200 + 130) / 3 = 110.
                avg = (qty * avg + t.Quantity * t.Price) / (qty + t.Quantity);
                qty += t.Quantity;
            }
            else if (t.Side.Equals("SELL", StringComparison.OrdinalIgnoreCase))
            {
                // A partial sell keeps the average price.
                qty -= t.Quantity;
                if (qty <= 0d)
                    (qty, avg) = (0d, 0d);
            }
        }
        return (qty, avg);
    }

    /// <summary>Newest first.</summary>
    public List<TradeRow> GetRecentTrades(int limit) => Query("ORDER BY id DESC LIMIT $limit", ("$limit", limit));

    /// <summary>
    /// Null when the table is empty.
    /// </summary>
    public TradeRow? GetLastTrade() => GetRecentTrades(1).FirstOrDefault();

    public void SetCash(double cash) =>
        Execute("INSERT INTO balances (name, amount) VALUES ('cash', $amount) ON CONFLICT(name) DO UPDATE SET amount = excluded.amount", ("$amount", cash));

    /// <summary>0 until SetCash has been called.</summary>
    public double GetCash()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT amount FROM balances WHERE name = 'cash'";
        // With no cash row ExecuteScalar returns null, which falls through to 0.
        return cmd.ExecuteScalar() is double cash ? cash : 0d;
    }

    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }

    private void Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    private List<TradeRow> Query(string clause, params (string Name, object Value)[] parameters)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The clause is pasted into the SQL as it stands, so values must go through parameters.
        cmd.CommandText = $"SELECT {TradeColumns} FROM trades {clause}";
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value);

        var rows = new List<TradeRow>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var mode = reader.GetString(6);
            // Timestamps written with "O" parse back with RoundtripKind, so they keep Utc kind.
            rows.Add(new TradeRow(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetDouble(3),
                reader.GetDouble(4),
                DateTime.Parse(reader.GetString(5), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                mode,
                mode == nameof(TradeMode.Paper),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetString(8),
                reader.IsDBNull(9) ? null : reader.GetDouble(9),
                reader.IsDBNull(10) ? null : reader.GetString(10)));
        }
        return rows;
    }
}
