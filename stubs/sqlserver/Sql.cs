// SQL Server stand-in: runs T-SQL batches on PostgreSQL, rewriting only the T-SQL forms that the
// mailing back end sends. Procedures are kept as T-SQL text in standin_procedures and run on call.
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

public class Result
{
    public string[] Names;
    public Type[] Types;
    public List<object[]> Rows;
    public int Count;
}

public class SqlError : Exception
{
    public SqlError(string message) : base(message) { }
}

public class Catalogs
{
    const string Prelude = @"CREATE TABLE standin_procedures(name text PRIMARY KEY, body text);
CREATE FUNCTION standin_identity() RETURNS bigint LANGUAGE plpgsql AS
  'BEGIN RETURN lastval(); EXCEPTION WHEN object_not_in_prerequisite_state THEN RETURN NULL; END';
CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);
UPDATE pg_cast SET castcontext = 'i' WHERE castsource = 'int4'::regtype AND casttarget = 'bool'::regtype;";
    readonly string server;

    public Catalogs(string server) { this.server = server; }

    public NpgsqlConnection Open(string db)
    {
        var c = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(server) { Database = db, Pooling = false }.ConnectionString);
        c.Open();
        return c;
    }

    /// Creates the database if it is missing; with a schema, made anew whenever the schema has changed.
    public void Ensure(string db, string schema = null)
    {
        lock (this)
        {
            var stamp = schema == null ? null : StableStamp(Prelude + schema);
            using var admin = Open("postgres");
            var cmd = new NpgsqlCommand("SELECT coalesce(shobj_description(oid, 'pg_database'), '') FROM pg_database WHERE datname = $1", admin);
            cmd.Parameters.Add(new NpgsqlParameter { Value = db });
            var found = (string)cmd.ExecuteScalar();
            if (found != null && (schema == null || found == stamp))
                return;
            new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{db}\" WITH (FORCE)", admin).ExecuteNonQuery();
            new NpgsqlCommand($"CREATE DATABASE \"{db}\"", admin).ExecuteNonQuery();
            using var conn = Open(db);
            new NpgsqlCommand(Prelude, conn).ExecuteNonQuery();
            if (schema == null)
                return;
            var executor = new Executor(conn);
            foreach (var batch in Regex.Split(schema, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                executor.Batch(batch, new Dictionary<string, NpgsqlParameter>());
            new NpgsqlCommand($"COMMENT ON DATABASE \"{db}\" IS '{stamp}'", admin).ExecuteNonQuery();
        }
    }

    static string StableStamp(string text) =>
        Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(text)));
}

public class Executor
{
    const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    readonly NpgsqlConnection conn;

    public Executor(NpgsqlConnection conn) { this.conn = conn; }

    /// Runs a T-SQL batch; each statement gives a result set or a row count.
    public List<Result> Batch(string tsql, Dictionary<string, NpgsqlParameter> prms)
    {
        var literals = new List<string>();
        var masked = Mask(tsql, literals).Trim();
        var results = new List<Result>();
        var m = Regex.Match(masked, @"^create\s+proc(?:edure)?\s+(?:dbo\.)?(\w+)(.*?)\bas\b\s*(?:begin\b(.*)\bend\s*;?|(.*))$", I);
        if (m.Success)
        {
            Run("INSERT INTO standin_procedures VALUES ($1, $2) ON CONFLICT (name) DO UPDATE SET body = excluded.body",
                Text(m.Groups[1].Value.ToLower()), Text(Unmask(m.Groups[3].Value + m.Groups[4].Value, literals)));
            return results;
        }
        m = Regex.Match(masked, @"^create\s+function\s+(?:dbo\.)?(\w+)\s*\((.*?)\)\s*returns\s+(.+?)\s+as\s+begin\s+return\s*(.*?)\s*;?\s*end\s*;?$", I);
        if (m.Success)
        {
            var args = Regex.Replace(m.Groups[2].Value, @"@(\w+)", "$1");
            var body = Regex.Replace(m.Groups[4].Value, @"@(\w+)", "$1");
            masked = $"CREATE OR REPLACE FUNCTION {m.Groups[1].Value}({args}) RETURNS {m.Groups[3].Value} LANGUAGE sql AS $standin$ SELECT {body} $standin$";
        }
        m = Regex.Match(masked, @"^(?:exec(?:ute)?\s+)?(?:dbo\.)?(\w+)\s*;?$", I);
        var procedure = m.Success ? Procedure(m.Groups[1].Value) : null;
        if (procedure != null)
            return Batch(procedure, prms);
        foreach (var statement in masked.Split(';'))
        {
            if (statement.Trim().Length == 0)
                continue;
            var used = new List<string>();
            var sql = Regex.Replace(Rewrite(statement), @"@(\w+)", p =>
            {
                var name = p.Groups[1].Value.ToLower();
                if (!used.Contains(name))
                    used.Add(name);
                return "$" + (used.IndexOf(name) + 1);
            });
            results.Add(Run(Unmask(sql, literals), used.Select(n => prms.TryGetValue(n, out var p) ? p
                : throw new SqlError($"Must declare the scalar variable \"@{n}\".")).ToArray()));
        }
        return results;
    }

    /// Runs a stored procedure of standin_procedures with the named parameters.
    public List<Result> Call(string name, Dictionary<string, NpgsqlParameter> prms)
    {
        var proc = Procedure(name) ?? throw new SqlError($"Could not find stored procedure '{name}'.");
        return Batch(proc, prms);
    }

    string Procedure(string name)
    {
        var r = Run("SELECT body FROM standin_procedures WHERE name = $1", Text(name.ToLower()));
        return r.Rows.Count == 0 ? null : (string)r.Rows[0][0];
    }

    static NpgsqlParameter Text(string value) => new NpgsqlParameter { Value = value, NpgsqlDbType = NpgsqlDbType.Text };

    Result Run(string sql, params NpgsqlParameter[] prms)
    {
        using var cmd = new NpgsqlCommand(sql, conn);
        foreach (var p in prms)
            cmd.Parameters.Add(p.Clone());
        try
        {
            using var rd = cmd.ExecuteReader();
            var result = new Result { Count = rd.RecordsAffected };
            if (rd.FieldCount == 0)
                return result;
            result.Names = Enumerable.Range(0, rd.FieldCount).Select(rd.GetName).ToArray();
            result.Types = Enumerable.Range(0, rd.FieldCount).Select(rd.GetFieldType).ToArray();
            result.Rows = new List<object[]>();
            while (rd.Read())
            {
                var row = new object[rd.FieldCount];
                rd.GetValues(row);
                result.Rows.Add(row);
            }
            result.Count = result.Rows.Count;
            return result;
        }
        catch (PostgresException ex)
        {
            throw new SqlError(ex.MessageText);
        }
        catch (Exception ex) when (ex is InvalidCastException || ex is NotSupportedException)
        {
            throw new SqlError(ex.Message);
        }
    }

    /// The T-SQL forms of this project that PostgreSQL reads otherwise.
    static string Rewrite(string s)
    {
        s = Regex.Replace(s, @"\[([^\]]+)\]", n => "\"" + n.Groups[1].Value.ToLower() + "\"");
        s = Regex.Replace(s, @"(\w)#", "$1_");
        s = Regex.Replace(s, @"\bisnull\s*\(", "coalesce(", I);
        s = Regex.Replace(s, @"@@identity\b", "standin_identity()", I);
        s = Regex.Replace(s, @"\bdbo\.", "", I);
        s = Regex.Replace(s, @"\bgetdate\s*\(\s*\)", "localtimestamp", I);
        s = Regex.Replace(s, @"\bnewid\s*\(\s*\)", "gen_random_uuid()", I);
        s = Regex.Replace(s, @"\brow\b(?!\s*\()", "\"row\"", I);
        s = Regex.Replace(s, @"\bn?varchar\s*\(\s*max\s*\)|\bntext\b", "text", I);
        s = Regex.Replace(s, @"\bvarbinary\s*\(\s*(max|\d+)\s*\)|\bimage\b", "bytea", I);
        s = Regex.Replace(s, @"\bn(varchar|char)\b", "$1", I);
        s = Regex.Replace(s, @"\b(small)?datetime2?\b", "timestamp", I);
        s = Regex.Replace(s, @"\bbit\b", "boolean", I);
        s = Regex.Replace(s, @"\btinyint\b", "smallint", I);
        s = Regex.Replace(s, @"\bidentity\s*\(\s*\d+\s*,\s*\d+\s*\)", "generated by default as identity", I);
        Match m;
        while ((m = Regex.Match(s, @"\bconvert\s*\(", I)).Success)
        {
            int depth = 0, comma = -1, i = m.Index + m.Length;
            for (; i < s.Length; i++)
            {
                if (s[i] == '(') depth++;
                else if (s[i] == ',' && depth == 0 && comma < 0) comma = i;
                else if (s[i] == ')' && depth-- == 0) break;
            }
            var type = s.Substring(m.Index + m.Length, comma - m.Index - m.Length);
            s = s.Substring(0, m.Index) + "cast(" + s.Substring(comma + 1, i - comma - 1) + " as " + type + ")" + s.Substring(i + 1);
        }
        m = Regex.Match(s, @"\bselect\s+top\s*\(?\s*(\d+)\s*\)?", I);
        if (m.Success)
            s = s.Substring(0, m.Index) + "select " + s.Substring(m.Index + m.Length) + " limit " + m.Groups[1].Value;
        return s;
    }

    /// Puts each string literal aside (as \u0001n\u0002) and drops comments, so rewriting leaves them be.
    static string Mask(string sql, List<string> literals)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < sql.Length; i++)
        {
            if (sql[i] == '\'')
            {
                int j = i + 1;
                while (j < sql.Length && !(sql[j] == '\'' && (j + 1 >= sql.Length || sql[j + 1] != '\'')))
                    j += sql[j] == '\'' ? 2 : 1;
                literals.Add(sql.Substring(i, Math.Min(j, sql.Length - 1) - i + 1));
                sb.Append('\u0001').Append(literals.Count - 1).Append('\u0002');
                i = j;
            }
            else if (sql[i] == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                while (i + 1 < sql.Length && sql[i + 1] != '\n') i++;
            else
                sb.Append(sql[i]);
        }
        return sb.ToString();
    }

    static string Unmask(string sql, List<string> literals) =>
        Regex.Replace(sql, "\u0001(\\d+)\u0002", m => literals[int.Parse(m.Groups[1].Value)]);
}
