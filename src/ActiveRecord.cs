/*
 * Wraps one SQL Server connection in a fluent query builder. Filter, ordering and grouping calls
 * store SQL fragments and parameter values in instance fields. A terminal method (a Get overload,
 * Add, Update, Delete, an aggregate, Query, Procedure or Function) then assembles the command
 * text, binds the parameters and runs it. Reading methods leave an open data reader that ToList,
 * ToRow, ToSingle or ToDataTable convert into objects, a value or a table, and Clean resets the
 * builder afterwards. Objects map to columns through reflection over their fields, matched
 * case-insensitively after removing backing-field decoration and a leading underscore. By default
 * each operation opens and closes the connection itself; after Open the connection and any
 * transaction stay open until Close.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Mailing
{
    /// <summary>
    /// One instance holds one connection, at most one pending reader and one set of clause
    /// builders, so calls on it must be sequential: build a query, run it, convert or finish it,
    /// then start the next.
    /// </summary>
    public class ActiveRecord
    {
        /// <summary>
        /// Created in the constructor and reused for the lifetime of the instance; opened and
        /// closed according to fastMode.
        /// </summary>
        private System.Data.SqlClient.SqlConnection SQLCon;
        /// <summary>
        /// Reader left by Query, Procedure and the Get overloads for the To* converters to consume.
        /// Query and Procedure close it themselves when the result has no rows, and the converters
        /// detect that through IsClosed.
        /// </summary>
        private System.Data.SqlClient.SqlDataReader dr;
        /// <summary>
        /// Set by BeginTransaction; while it is non-null, every command built here is attached to
        /// it.
        /// </summary>
        private System.Data.SqlClient.SqlTransaction SQLTrans;
        /// <summary>
        /// Main command text being built. Select, From and the joins append to it, and Clean
        /// replaces it with an empty builder.
        /// </summary>
        private StringBuilder query = new StringBuilder();
        /// <summary>
        /// WHERE fragment. It starts as a single space, so a length above one means a condition
        /// already exists: the first condition writes ' WHERE ', later ones ' AND ' or ' OR '.
        /// </summary>
        private StringBuilder whQuery = new StringBuilder(" ");
        /// <summary>
        /// Parameter names (wh1, wh2, wh3_0 ...) for string values in the WHERE fragment, parallel
        /// to whValues by index. Every query method binds each name as '@' + name with the value at
        /// the same position.
        /// </summary>
        private List<string> whColumns = new List<string>();
        private List<string> whValues = new List<string>();
        /// <summary>
        /// GROUP BY fragment, seeded with a space like whQuery, so a length of one means empty.
        /// </summary>
        private StringBuilder gpQuery = new StringBuilder(" ");
        /// <summary>
        /// ORDER BY fragment, seeded with a space. The paged Get overloads treat a length of one as
        /// no ordering and refuse to run.
        /// </summary>
        private StringBuilder obQuery = new StringBuilder(" ");
        /// <summary>
        /// Field whitelist from Fields, compared case-insensitively with cleaned field names. When
        /// set, only these fields take part in inserts, updates and row mapping.
        /// </summary>
        private string[] rfields;
        /// <summary>
        /// Field blacklist from NotFields. It is used only when rfields is null, and the two cannot
        /// both be set when a lookup runs.
        /// </summary>
        private string[] nfields;
        /// <summary>
        /// True means each operation opens the connection itself and closes it when finished. Open
        /// sets this to false to keep the connection open; Close sets it back.
        /// </summary>
        private bool fastMode = true;
        /// <summary>
        /// Identity value from the most recent single-object Add or AddByParameters; it stays
        /// unchanged when the insert reports no identity.
        /// </summary>
        private Int32 lastIdValue;

        public ActiveRecord()
        {
            // Reads the 'maildb' entry of the application configuration. If that entry is absent,
            // the indexer returns null and this line throws. The connection is not opened here.
            SQLCon = new System.Data.SqlClient.SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["maildb"].ConnectionString);
        }

        /// <summary>
        /// Exposes the identity captured after single-row inserts; callers can also set it.
        /// </summary>
        public Int32 last_id
        {
            get { return this.lastIdValue; }
            set { this.lastIdValue = value; }
        }

        /// <summary>
        /// Reflection filter for object mapping: public and non-public, instance and static fields
        /// declared on the runtime type itself. Fields inherited from a base class are therefore
        /// neither read nor written.
        /// </summary>
        private System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly;

        /******************
         * Connection Part
         ******************/
        public void Open()
        {
            // With fast mode off, operations skip FastOpen and their own Close, so the connection
            // and any transaction survive between calls.
            this.fastMode = false;
            // The state check makes a repeated Open harmless.
            if (this.SQLCon.State != ConnectionState.Open)
                this.SQLCon.Open();
        }

        /// <summary>
        /// Opens without checking State. In fast mode a new operation must therefore not start
        /// while an earlier reader still holds the connection open; finish each Get, Query or
        /// Procedure with a To* converter first.
        /// </summary>
        private void FastOpen()
        {
            this.SQLCon.Open();
        }

        public void Close()
        {
            // Restores fast mode so later operations manage the connection themselves again.
            this.fastMode = true;
            if (this.SQLCon.State == ConnectionState.Open)
                this.SQLCon.Close();
            // Clears any clauses and field lists left by an unfinished build. The reader,
            // transaction and last_id are not touched.
            this.Clean();
        }

        /// <summary>
        /// Needs an already open connection, so call Open first. From then on every command is
        /// enlisted in this transaction.
        /// </summary>
        public void BeginTransaction()
        {
            this.SQLTrans = this.SQLCon.BeginTransaction();
        }

        /// <summary>
        /// Commits the transaction started by BeginTransaction; if none was started, SQLTrans is
        /// null and this throws.
        /// </summary>
        public void EndTransaction()
        {
            this.SQLTrans.Commit();
        }

        /// <summary>
        /// Undoes every command run since BeginTransaction; like EndTransaction, it needs a
        /// transaction to have been started.
        /// </summary>
        public void RollBack()
        {
            this.SQLTrans.Rollback();
        }
        /********************
         * End Connection Part
         ********************/

        /********************
         * Manual Querys Part
         ********************/
        public ActiveRecord Query(string query, params System.Data.SqlClient.SqlParameter[] parameters)
        {
            // Runs raw SQL with caller-supplied parameters and keeps the reader for a To* call. In
            // fast mode the connection is opened here and closed later, either below when nothing
            // came back or by the converter.
            if (this.fastMode)
                this.FastOpen();
            System.Data.SqlClient.SqlCommand dCmd = new System.Data.SqlClient.SqlCommand(query, this.SQLCon);
            foreach (System.Data.SqlClient.SqlParameter parameter in parameters)
            {
                dCmd.Parameters.Add(parameter);
            }
            // Enlisting is required because SqlClient rejects a command on a connection with a
            // pending local transaction unless the command carries that transaction.
            if (this.SQLTrans != null)
                dCmd.Transaction = this.SQLTrans;
            this.dr = dCmd.ExecuteReader();
            // With no rows, the reader is closed and the state cleared at once. A following ToList
            // then returns an empty list, ToRow a default object and ToSingle null, each seeing
            // IsClosed.
            if (!this.dr.HasRows)
            {
                this.dr.Close();
                this.dr.Dispose();
                this.Clean();
                // Only in fast mode; after Open the connection stays open for the next call.
                if (this.fastMode)
                    this.Close();
            }
            return this;
        }

        public ActiveRecord Procedure(string procedure, params System.Data.SqlClient.SqlParameter[] parameters)
        {
            // The procedure name becomes the command text, and CommandType.StoredProcedure makes
            // the provider call it with the parameter collection as its arguments.
            if (this.fastMode)
                this.FastOpen();
            this.query.Append(procedure);
            System.Data.SqlClient.SqlCommand dCmd = new System.Data.SqlClient.SqlCommand(this.query.ToString(), this.SQLCon);
            dCmd.CommandType = CommandType.StoredProcedure;
            foreach (System.Data.SqlClient.SqlParameter parameter in parameters)
            {
                // Callers pass names without '@'. It is prepended on the caller's own SqlParameter
                // objects, so 'id' becomes '@id'.
                parameter.ParameterName = "@" + parameter.ParameterName;
                dCmd.Parameters.Add(parameter);
            }
            if (this.SQLTrans != null)
                dCmd.Transaction = this.SQLTrans;
            this.dr = dCmd.ExecuteReader();
            // Same no-row handling as Query: the converters later see a closed reader.
            if (!this.dr.HasRows)
            {
                this.dr.Close();
                this.dr.Dispose();
                this.Clean();
                if (this.fastMode)
                    this.Close();
            }
            return this;
        }

        public object Function(string function, params System.Data.SqlClient.SqlParameter[] parameters)
        {
            // Calls a scalar function in the dbo schema and returns its value directly, leaving no
            // reader behind. Parameter names are given without '@'.
            List<string> ps = new List<string>();
            object res = null;
            if (this.fastMode)
                this.FastOpen();
            // '?' is a placeholder, filled below with the parameter list.
            this.query.Append("SELECT dbo." + function + "(?)");
            foreach (System.Data.SqlClient.SqlParameter parameter in parameters)
            {
                ps.Add("@" + parameter.ParameterName);
            }
            // Example: Function("f", a parameter named a, one named b) turns the text into SELECT
            // dbo.f(@a,@b). With no parameters it becomes SELECT dbo.f().
            this.query.Replace("?", string.Join(",", ps));
            System.Data.SqlClient.SqlCommand dCmd = new System.Data.SqlClient.SqlCommand(this.query.ToString(), this.SQLCon);
            dCmd.CommandType = CommandType.Text;
            foreach (System.Data.SqlClient.SqlParameter parameter in parameters)
            {
                // Renames each parameter to match the '@' names written into the text.
                parameter.ParameterName = "@" + parameter.ParameterName;
                dCmd.Parameters.Add(parameter);
            }
            if (this.SQLTrans != null)
                dCmd.Transaction = this.SQLTrans;
            this.dr = dCmd.ExecuteReader();
            // Returns the first column of the first row: null when no row came back, DBNull.Value
            // when the function returned NULL.
            if (this.dr.HasRows) { this.dr.Read(); res = this.dr[0]; }
            // The reader is always closed here, so nothing is left for a converter.
            this.dr.Close();
            this.dr.Dispose();
            this.Clean();
            if (this.fastMode)
                this.Close();
            return res;
        }
        /************************
         * End Manual Querys Part
         ************************/
        /*******************
         * Get Querys Part
         ******************/
        public ActiveRecord Select(string fields)
        {
            // {P_START} and {ROW_NUMBER} are markers. Get() removes them, and Get(pi, pf) replaces
            // them with the paging wrapper and the row number column, so Select must come before
            // From and the joins.
            this.query.Append("{P_START}SELECT {ROW_NUMBER} " + fields);
            return this;
        }

        public ActiveRecord From(string table)
        {
            // Appended as given: the table text, like the join relations, is literal SQL.
            this.query.Append(" FROM " + table);
            return this;
        }

        public ActiveRecord InnerJoin(string table, string relations)
        {
            this.query.Append(" INNER JOIN " + table + " ON " + relations);
            return this;
        }

        public ActiveRecord LeftJoin(string table, string relations)
        {
            this.query.Append(" LEFT JOIN " + table + " ON " + relations);
            return this;
        }

        public ActiveRecord RightJoin(string table, string relations)
        {
            // Same as the other joins; SQL keywords are case-insensitive, so 'Right' works.
            this.query.Append(" Right JOIN " + table + " ON " + relations);
            return this;
        }

        public ActiveRecord Get()
        {
            // Executes the Select/From/join chain followed by the WHERE, GROUP BY and ORDER BY
            // fragments. Example: Select("id,name"), From("users"), Where("name", "x"),
            // OrderBy("id") runs SELECT id,name FROM users WHERE name= @wh1 ORDER BY id (extra
            // spaces aside), with @wh1 bound to x.
            if (this.fastMode)
                this.FastOpen();
            // Without paging, both markers are simply removed.
            this.query.Replace("{ROW_NUMBER}", "");
            this.query.Replace("{P_START}", "");
            this.query.Append(" " + whQuery.ToString() + " " + gpQuery.ToString() + " " + obQuery.ToString());
            System.Data.SqlClient.SqlCommand dCmd = new System.Data.SqlClient.SqlCommand(query.ToString(), this.SQLCon);
            if (this.SQLTrans != null)
                dCmd.Transaction = this.SQLTrans;
            // Only string-valued conditions have entries here; numeric Where and In values were
            // written into the text as literals.
            foreach (string column in whColumns)
            {
                dCmd.Parameters.AddWithValue("@" + column, whValues[whColumns.IndexOf(column)]);
            }
            // The reader is not checked for rows here; the To* converter handles empty results
            // and, in fast mode, closes the connection.
            this.dr = dCmd.ExecuteReader();
            return this;
        }

        public ActiveRecord Get(int pi, int pf)
        {
            if (this.fastMode)
                this.FastOpen();
            // ROW_NUMBER needs an ORDER BY, so an obQuery holding only its seed space is rejected
            // before anything runs.
            if (this.obQuery.Length <= 1)
                throw new Exception("This method should be accompanied by an order by");
            // The ORDER BY is used only inside OVER to number the rows; it is not appended after
            // the outer query.
            this.query.Replace("{ROW_NUMBER}", "ROW_NUMBER() OVER (" + this.obQuery.ToString() + ") row,");
            this.query.Replace("{P_START}", "SELECT * FROM (");
            this.query.Append(" " + whQuery.ToString() + " " + gpQuery.ToString());
            // pi and pf are inclusive 1-based row numbers. Example: Select("id"), From("t"),
            // OrderBy("id"), Get(11, 20) runs SELECT * FROM (SELECT ROW_NUMBER() OVER ( ORDER BY
            // id) row, id FROM t ) alias WHERE row BETWEEN 11 AND 20, the second page of ten. The
            // result carries the extra column row.
            this.query.Append(") alias WHERE row BETWEEN " + pi.ToString() + " AND " + pf.ToString());
            System.Data.SqlClient.SqlCommand dCmd = new System.Data.SqlClient.SqlCommand(query.ToString(), this.SQLCon);
            if (this.SQLTrans != null)
                dCmd.Transaction = this.SQLTrans;
            foreach (string column in whColumns)
            {
                dCmd.Parameters.AddWithValue("@" + column, whValues[whColumns.IndexOf(column)]);
            }
            this.dr = dCmd.ExecuteReader();
            return this;
        }

        public ActiveRecord Get(string table, int pi, int pf)
        {
            if (this.fastMode)
                this.FastOpen();
            if (this.obQuery.Length <= 1)
                throw new Exception("This method should be accompanied by an order by");
            // Same paging as Get(pi, pf) but over all columns of one table. It does not use
            // Select/From, so the query builder must be empty when it is called.
            this.query.Append("SELECT * FROM (");
            // whQuery begins with a space, so it can follow the table name directly.
            this.query.Append("SELECT *,ROW_NUMBER() OVER (" + obQuery.ToString() + ") row FROM " + table + whQuery.ToString() + " " + gpQuery.ToString());
            this.query.Append(") alias WHERE row BETWEEN " + pi.ToString() + " AND " + pf.ToString());
            System.Data.SqlClient.SqlCommand dCmd = new System.Data.SqlClient.SqlCommand(query.ToString(), this.SQLCon);
            if (this.SQLTrans != null)
                dCmd.Transaction = this.SQLTrans;
            foreach (string column in whColumns)
            {
                dCmd.Parameters.AddWithValue("@" + column, whValues[whColumns.IndexOf(column)]);
            }
            this.dr = dCmd.ExecuteReader();
            return this;
        }

        public ActiveRecord Get(string table)
        {
            if (this.fastMode)
                this.FastOpen();
            // All columns of one table plus the stored clauses. Example: Get("users") after
            // Where("id", 3) runs SELECT * FROM users WHERE id=3.
            this.query.Append("SELECT * FROM " + table + whQuery.ToString() + " " + gpQuery.ToString() + " " + obQuery.ToString());
            System.Data.SqlClient.SqlCommand dCmd = new System.Data.SqlClient.SqlCommand(query.ToString(), this.SQLCon);
            if (this.SQLTrans != null)
                dCmd.Transaction = this.SQLTrans;
            foreach (string column in whColumns)
            {
                dCmd.Parameters.AddWithValue("@" + column, whValues[whColumns.IndexOf(column)]);
            }
            this.dr = dCmd.ExecuteReader();
            return this;
        }

        public ActiveRecord Get(string table, int top)
        {
            if (this.fastMode)
                this.FastOpen();
            // top is an int, so it is written into the text directly. Get("t", 5) returns at most
            // five rows, taken in ORDER BY order when one was set.
            this.query.Append("SELECT TOP " + top + " * FROM " + table + whQuery.ToString() + " " + gpQuery.ToString() + " " + obQuery.ToString());
            System.Data.SqlClient.SqlCommand dCmd = new System.Data.SqlClient.SqlCommand(query.ToString(), this.SQLCon);
            if (this.SQLTrans != null)
                dCmd.Transaction = this.SQLTrans;
            foreach (string column in whColumns)
            {
                dCmd.Parameters.AddWithValue("@" + column, whValues[whColumns.IndexOf(column)]);
            }
            this.dr = dCmd.ExecuteReader();
            return this;
        }
        /**********************
         * End Get Querys Part
         **********************/
        /**********************
         * INSERT/UPDATE Part
         *********************/
        // Add Method By Object
        public void Add<T>(string table, T t)
        {
            // Reflects over the object's fields to build a parameterised INSERT, runs it and
            // records the new identity in last_id.
            List<string> values = new List<string>();
            List<string> fields = new List<string>();
            string field = "";
            foreach (var info in t.GetType().GetFields(flags))
            {
                // Only fields whose runtime type name contains int, decimal, double, string or
                // boolean (ignoring case) are mapped, such as Int32, Int64, String and Boolean.
                // DateTime fields and nullable fields, whose type name is Nullable`1, are skipped.
                if (info.FieldType.Name.ToLower().Contains("int") || info.FieldType.Name.ToLower().Contains("decimal") || info.FieldType.Name.ToLower().Contains("double") || info.FieldType.Name.ToLower().Contains("string") || info.FieldType.Name.ToLower().Contains("boolean"))
                {
                    field = CleanField(info.Name.ToString());
                    // An integer field named id after cleaning is left out, so the database
                    // generates it; a string id is still inserted.
                    if (field != "id" || !info.FieldType.Name.ToLower().Contains("int"))
                    {
                        // Null fields are omitted, so those columns take their database defaults.
                        if (info.GetValue(t) != null)
                        {
                            // rfields takes precedence over nfields; with neither set, every
                            // mapped field is inserted.
                            if (this.rfields != null)
                            {
                                if (this.SearchInFields(field))
                                {
                                    fields.Add(field);
                                    // Values are converted to strings and bound as such, leaving
                                    // the server to convert them to the column types.
                                    values.Add(info.GetValue(t).ToString());
                                }
                            }
                            else if (this.nfields != null)
                            {
                                if (this.SearchNotInFields(field))
                                {
                                    fields.Add(field);
                                    values.Add(info.GetValue(t).ToString());
                                }
                            }
                            else
                            {
                                fields.Add(field);
                                values.Add(info.GetValue(t).ToString());
                            }
                        }
                    }
                }
            }
            if (this.fastMode)
                this.FastOpen();
            // '?' and '#' are placeholders for the column and parameter lists. SELECT @@IDENTITY
            // in the same batch returns the last identity generated in this session.
            this.query.Append("INSERT INTO " + table + " (?) VALUES (#);");
            this.query.Append("SELECT @@IDENTITY;");
            this.query.Replace("?", string.Join(",", fields));
            // Example: fields name and age give INSERT INTO t (name,age) VALUES
            // (@name,@age);SELECT @@IDENTITY;
            this.query.Replace("#", "@" + string.Join(",@", fields));
            System.Data.SqlClient.SqlCommand dCmd = new System.Data.SqlClient.SqlCommand(query.ToString(), this.SQLCon);
            if (this.SQLTrans != null)
                dCmd.Transaction = this.SQLTrans;
            foreach (string column in fields)
            {
                dCmd.Parameters.AddWithValue("@" + column, values[fields.IndexOf(column)]);
            }
            // When @@IDENTITY is NULL the scalar is DBNull, whose string form is empty, so last_id
            // keeps its previous value.
            string lastId = dCmd.ExecuteScalar().ToString();
            if (lastId != "") { this.last_id = Convert.ToInt32(lastId); } 
            this.Clean();
            if (this.fastMode)
                this.Close();
        }

        // Add Method with List 
        public void Add<T>(string table, List<T> list)
        {
            // Inserts each list item with its own INSERT command over one connection; no identity
            // is captured.
            List<string> values = new List<string>();
            List<string> fields = new List<string>();
            string field = "";
            // Opened once for the whole list; in fast mode it is closed after the last item.
            if (this.fastMode)
                this.FastOpen();
            // An empty list runs no command but still clears state and, in fast mode, closes the
            // connection.
            foreach (T t in list)
            {
                foreach (var info in t.GetType().GetFields(flags))
                {
                    // Same field selection as the single-object Add: supported type names, integer
                    // id excluded, nulls skipped, Fields/NotFields applied.
                    if (info.FieldType.Name.ToLower().Contains("int") || info.FieldType.Name.ToLower().Contains("decimal") || info.FieldType.Name.ToLower().Contains("double") || info.FieldType.Name.ToLower().Contains("string") || info.FieldType.Name.ToLower().Contains("boolean"))
                    {
                        field = CleanField(info.Name.ToString());
                        if (field != "id" || !info.FieldType.Name.ToLower().Contains("int"))
                        {
                            if (info.GetValue(t) != null)
                            {
                                if (this.rfields != null)
                                {
                                    if (this.SearchInFields(field))
                                    {
                                        fields.Add(field);
                                        values.Add(info.GetValue(t).ToString());
                                    }
                                }
                                else if (this.nfields != null)
                                {
                                    if (this.SearchNotInFields(field))
                                    {
                                        fields.Add(field);
                                        values.Add(info.GetValue(t).ToString());
                                    }
                                }
                                else
                                {
                                    fields.Add(field);
                                    values.Add(info.GetValue(t).ToString());
                                }
                            }
                        }
                    }
                }
                // The placeholders are filled per item because each item can have a different set
                // of non-null fields.
                this.query.Append("INSERT INTO " + table + " (?) VALUES (#);");
                this.query.Replace("?", string.Join(",", fields));
                this.query.Replace("#", "@" + string.Join(",@", fields));
                System.Data.SqlClient.SqlCommand dCmd = new System.Data.SqlClient.SqlCommand(query.ToString(), this.SQLCon);
                if (this.SQLTrans != null)
                    dCmd.Transaction = this.SQLTrans;
                foreach (string column in fields)
                {
                    dCmd.Parameters.AddWithValue("@" + column, values[fields.IndexOf(column)]);
                }
                dCmd.ExecuteNonQuery();
                // The lists and the query builder are reset per item so the next INSERT starts
                // empty; the WHERE state is cleared only by Clean after the loop.
                values.Clear();
                fields.Clear();
                this.query = new StringBuilder();
            }
            this.Clean();
            if (this.fastMode)
                this.Close();
        }

        // Add Method By Parameters
        public void AddByParameters(string table, params System.Data.SqlClient.SqlParameter[] parameters)
        {
            // Inserts one row from named parameters instead of an object. Parameter names are the
            // column names, given without '@'.
            List<string> values = new List<string>();
            List<string> fields = new List<string>();
            string field = "";
            string name = "";
            foreach (System.Data.SqlClient.SqlParameter parameter in parameters)
            {
                name = parameter.ParameterName;
                fields.Add(name);
                // Each value goes through ToString and is rebound with AddWithValue, so the
                // caller's parameter types and sizes are not carried over. A parameter whose Value
                // is null throws here.
                values.Add(parameter.Value.ToString());
                field += name + " = @" + name + ",";
            }
            if (field.Length > 0) field = field.Substring(0, field.Length - 1);
            if (this.fastMode)
                this.FastOpen();
            this.query.Append("INSERT INTO " + table + " (?) VALUES (#);");
            // The identity is read as in Add<T> and stored in last_id when present.
            this.query.Append("SELECT @@IDENTITY;");
            this.query.Replace("?", string.Join(",", fields));
            this.query.Replace("#", "@" + string.Join(",@", fields));
            System.Data.SqlClient.SqlCommand dCmd = new System.Data.SqlClient.SqlCommand(query.ToString(), this.SQLCon);
            if (this.SQLTrans != null)
                dCmd.Transaction = this.SQLTrans;
            foreach (string column in fields)
            {
                dCmd.Parameters.AddWithValue("@" + column, values[fields.IndexOf(column)]);
            }
            string lastId = dCmd.ExecuteScalar().ToString();
            if (lastId != "") { this.last_id = Convert.ToInt32(lastId); }
            this.Clean();
            if (this.fastMode)
                this.Close();
        }

        // Update Method By Objects
        public void Update<T>(string table, T t)
        {
            // Builds UPDATE table SET col = @col, ... from the object's mappable, non-null fields,
            // followed by the stored WHERE fragment.
            List<string> values = new List<string>();
            List<string> fields = new List<string>();
            string field = "";
            string setter = "";
            foreach (var info in t.GetType().GetFields(flags))
            {
                if (info.FieldType.Name.ToLower().Contains("int") || info.FieldType.Name.ToLower().Contains("decimal") || info.FieldType.Name.ToLower().Contains("double") || info.FieldType.Name.ToLower().Contains("string") || info.FieldType.Name.ToLower().Contains("boolean"))
                {
                    field = CleanField(info.Name.ToString());
                    // Any field named id is excluded from SET whatever its type, unlike in Add, so
                    // the key column is not overwritten.
                    if (field != "id")
                    {
                        if (info.GetValue(t) != null)
                        {
                            if (this.rfields != null)
                            {
                                if (this.SearchInFields(field))
                                {
                                    fields.Add(field);
                                    values.Add(info.GetValue(t).ToString());
                                    // setter gains one 'field = @field,' per included field; the
                                    // trailing comma is cut below.
                                    setter += field + " = @" + field + ",";
                                }
                            }
                            else if (this.nfields != null)
                            {
                                if (this.SearchNotInFields(field))
                                {
                                    fields.Add(field);
                                    values.Add(info.GetValue(t).ToString());
                                    setter += field + " = @" + field + ",";
                                }
                            }
                            else
                            {
                                fields.Add(field);
                                values.Add(info.GetValue(t).ToString());
                                setter += field + " = @" + field + ",";
                            }
                        }
                    }
                }
            }
            // Example: fields name and age give name = @name,age = @age. With no included fields
            // the SET list stays empty.
            if (setter.Length > 0) setter = setter.Substring(0, setter.Length - 1);
            if (this.fastMode)
                this.FastOpen();
            // Without any Where call, whQuery is only its seed space and the statement updates
            // every row of the table, so call the Where methods before Update.
            this.query.Append("UPDATE " + table + " SET #" + whQuery.ToString());
            this.query.Replace("#", setter);
            System.Data.SqlClient.SqlCommand dCmd = new System.Data.SqlClient.SqlCommand(query.ToString(), this.SQLCon);
            if (this.SQLTrans != null)
                dCmd.Transaction = this.SQLTrans;
            foreach (string column in fields)
            {
                dCmd.Parameters.AddWithValue("@" + column, values[fields.IndexOf(column)]);
            }
            // The SET values and the string WHERE values are bound to the same command.
            foreach (string column in whColumns)
            {
                dCmd.Parameters.AddWithValue("@" + column, whValues[whColumns.IndexOf(column)]);
            }
            dCmd.ExecuteNonQuery();
            this.Clean();
            if (this.fastMode)
                this.Close();
        }

        // Update Method By Parameters
        public void UpdateByParameters(string table, params System.Data.SqlClient.SqlParameter[] parameters)
        {
            // Same as Update<T>, but the SET list comes from parameter names and values, and no id
            // field is filtered out.
            List<string> values = new List<string>();
            List<string> fields = new List<string>();
            string field = "";
            string setter = "";
            string name = "";
            foreach (System.Data.SqlClient.SqlParameter parameter in parameters)
            {
                name = parameter.ParameterName;
                fields.Add(name);
                values.Add(parameter.Value.ToString());
                // Example: parameters named status and name give status = @status,name = @name.
                setter += name + " = @" + name + ",";
            }
            if (setter.Length > 0) setter = setter.Substring(0, setter.Length - 1);
            if (this.fastMode)
                this.FastOpen();
            this.query.Append("UPDATE " + table + " SET #" + whQuery.ToString());
            this.query.Replace("#", setter);
            System.Data.SqlClient.SqlCommand dCmd = new System.Data.SqlClient.SqlCommand(query.ToString(), this.SQLCon);
            if (this.SQLTrans != null)
                dCmd.Transaction = this.SQLTrans;
            foreach (string column in fields)
            {
                dCmd.Parameters.AddWithValue("@" + column, values[fields.IndexOf(column)]);
            }
            foreach (string column in whColumns)
            {
                dCmd.Parameters.AddWithValue("@" + column, whValues[whColumns.IndexOf(column)]);
            }
            dCmd.ExecuteNonQuery();
            this.Clean();
            if (this.fastMode)
                this.Close();
        }
        /**************************
         * End INSERT/UPDATE Part
         *************************/
        /************************
         * Aggregate Querys Part
         ***********************/
        public object Scalar(string table, string field)
        {
            // Returns the first column of the first matching row, using the WHERE and GROUP BY
            // fragments; ORDER BY is not applied here.
            if (this.fastMode)
                this.FastOpen();
            this.query.Append("SELECT TOP 1 " + field + " FROM " + table + whQuery.ToString() + " " + gpQuery.ToString());
            System.Data.SqlClient.SqlCommand dCmd = new System.Data.SqlClient.SqlCommand(query.ToString(), this.SQLCon);
            if (this.SQLTrans != null)
                dCmd.Transaction = this.SQLTrans;
            foreach (string column in whColumns)
            {
                dCmd.Parameters.AddWithValue("@" + column, whValues[whColumns.IndexOf(column)]);
            }
            Object result = dCmd.ExecuteScalar(); 
            // ExecuteScalar gives null when no row matches, and that is turned into an empty
            // string. A NULL column value comes back as DBNull.Value instead.
            if (result == null)
            {
                result = ""; 
            }
            this.Clean();
            if (this.fastMode)
                this.Close();
            return result;
        }

        public double AVG(string table, string field)
        {
            if (this.fastMode)
                this.FastOpen();
            // AVG, SUM, MAX and MIN share this shape: one aggregate over field with the WHERE and
            // GROUP BY fragments, and the result converted to double.
            this.query.Append("SELECT AVG(" + field + ") FROM " + table + whQuery.ToString() + " " + gpQuery.ToString());
            System.Data.SqlClient.SqlCommand dCmd = new System.Data.SqlClient.SqlCommand(query.ToString(), this.SQLCon);
            if (this.SQLTrans != null)
                dCmd.Transaction = this.SQLTrans;
            foreach (string column in whColumns)
            {
                dCmd.Parameters.AddWithValue("@" + column, whValues[whColumns.IndexOf(column)]);
            }
            // An aggregate over no rows is NULL, i.e. DBNull, whose string form is empty, and that
            // case returns 0. With a GROUP BY, only the first group's value is read.
            string result = dCmd.ExecuteScalar().ToString();
            this.Clean();
            if (this.fastMode)
                this.Close();
            return (result != "") ? Convert.ToDouble(result) : 0;
        }

        public double SUM(string table, string field)
        {
            if (this.fastMode)
                this.FastOpen();
            this.query.Append("SELECT SUM(" + field + ") FROM " + table + whQuery.ToString() + " " + gpQuery.ToString());
            System.Data.SqlClient.SqlCommand dCmd = new System.Data.SqlClient.SqlCommand(query.ToString(), this.SQLCon);
            if (this.SQLTrans != null)
                dCmd.Transaction = this.SQLTrans;
            foreach (string column in whColumns)
            {
                dCmd.Parameters.AddWithValue("@" + column, whValues[whColumns.IndexOf(column)]);
            }
            // The empty-result case maps to 0 as in AVG, so no matching rows and a sum of zero
            // give the same result.
            string result = dCmd.ExecuteScalar().ToString();
            this.Clean();
            if (this.fastMode)
                this.Close();
            return (result != "") ? Convert.ToDouble(result) : 0;
        }

        public double MAX(string table, string field)
        {
            if (this.fastMode)
                this.FastOpen();
            this.query.Append("SELECT MAX(" + field + ") FROM " + table + whQuery.ToString() + " " + gpQuery.ToString());
            System.Data.SqlClient.SqlCommand dCmd = new System.Data.SqlClient.SqlCommand(query.ToString(), this.SQLCon);
            if (this.SQLTrans != null)
                dCmd.Transaction = this.SQLTrans;
            foreach (string column in whColumns)
            {
                dCmd.Parameters.AddWithValue("@" + column, whValues[whColumns.IndexOf(column)]);
            }
            string result = dCmd.ExecuteScalar().ToString();
            this.Clean();
            if (this.fastMode)
                this.Close();
            return (result != "") ? Convert.ToDouble(result) : 0;
        }

        public double MIN(string table, string field)
        {
            if (this.fastMode)
                this.FastOpen();
            this.query.Append("SELECT MIN(" + field + ") FROM " + table + whQuery.ToString() + " " + gpQuery.ToString());
            System.Data.SqlClient.SqlCommand dCmd = new System.Data.SqlClient.SqlCommand(query.ToString(), this.SQLCon);
            if (this.SQLTrans != null)
                dCmd.Transaction = this.SQLTrans;
            foreach (string column in whColumns)
            {
                dCmd.Parameters.AddWithValue("@" + column, whValues[whColumns.IndexOf(column)]);
            }
            // Same NULL-to-0 and double parsing as MAX.
            string result = dCmd.ExecuteScalar().ToString();
            this.Clean();
            if (this.fastMode)
                this.Close();
            return (result != "") ? Convert.ToDouble(result) : 0;
        }

        public int Count(string table)
        {
            if (this.fastMode)
                this.FastOpen();
            // COUNT(*) of the filtered rows; with a GROUP BY, ExecuteScalar reads only the first
            // group's count.
            this.query.Append("SELECT COUNT(*) FROM " + table + whQuery.ToString() + " " + gpQuery.ToString());
            System.Data.SqlClient.SqlCommand dCmd = new System.Data.SqlClient.SqlCommand(query.ToString(), this.SQLCon);
            if (this.SQLTrans != null)
                dCmd.Transaction = this.SQLTrans;
            foreach (string column in whColumns)
            {
                dCmd.Parameters.AddWithValue("@" + column, whValues[whColumns.IndexOf(column)]);
            }
            // Convert.ToInt32 turns a null scalar, as from a grouped query with no rows, into 0.
            int result = Convert.ToInt32(dCmd.ExecuteScalar());
            this.Clean();
            if (this.fastMode)
                this.Close();
            return result;
        }
        /***********************
         * End Aggregate Q Part
         **********************/
        /***********************
         * Delete Querys Part
         ***********************/
        public bool Delete(string table)
        {
            if (this.fastMode)
                this.FastOpen();
            // Deletes the rows matching the WHERE fragment. Without any Where call the statement
            // has no WHERE and removes every row.
            this.query.Append("DELETE FROM " + table + whQuery.ToString());
            System.Data.SqlClient.SqlCommand dCmd = new System.Data.SqlClient.SqlCommand(this.query.ToString(), this.SQLCon);
            if (this.SQLTrans != null)
                dCmd.Transaction = this.SQLTrans;
            foreach (string column in whColumns)
            {
                dCmd.Parameters.AddWithValue("@" + column, this.whValues[this.whColumns.IndexOf(column)]);
            }
            // True when at least one row was affected.
            bool result = (dCmd.ExecuteNonQuery() > 0);
            this.Clean();
            if (this.fastMode)
                this.Close();
            return result;
        }
        /***********************
         * End Delete Querys Part
         ***********************/
        /***********************
         * Table Fields Part
         **********************/
        public void Fields(string fields)
        {
            // Takes comma-separated names, compared ignoring case but not trimmed, so 'a, b'
            // yields ' b', which matches no field. The list lasts until the next Clean, i.e. for
            // one operation.
            this.rfields = fields.Split(',');
        }

        private bool SearchInFields(string field)
        {
            // Setting both lists is rejected the first time a lookup runs.
            if (this.nfields != null) throw new Exception("You can not include fields having exclude fields");
            foreach (string tfield in this.rfields)
            {
                // Returns true on the first case-insensitive match and false when the field is not
                // listed.
                if (field.ToLower() == tfield.ToLower()) return true;
            }
            return false;
        }

        public void NotFields(string fields)
        {
            // Same splitting rules as Fields; the names listed here are left out instead of kept.
            this.nfields = fields.Split(',');
        }

        private bool SearchNotInFields(string field)
        {
            if (this.rfields != null) throw new Exception("You can not exclude fields having including fields");
            foreach (string nfield in this.nfields)
            {
                // False as soon as the field is in the exclusion list, true otherwise.
                if (field.ToLower() == nfield.ToLower()) return false;
            }
            return true;
        }
        /*************************
         * End Table Fields Part
         ************************/

        /**********************
         * Wheres Clausules
         *********************/
        public void Where(string column, double value)
        {
            // If the column text already contains a comparison operator it is used as given;
            // otherwise '=' is added. Where("price", 2.5) gives price=2.5, and Where("price>",
            // 2.5) gives price>2.5.
            column = (column.Contains("=") || column.Contains("<>") || column.Contains("!=")
            || column.Contains(">") || column.Contains("<") || column.Contains(">=")) ? column : column + "=";
            // Numbers are inlined, and InvariantCulture keeps the decimal separator a '.' whatever
            // the thread culture.
            this.whQuery.Append(((this.whQuery.Length > 1) ? " AND " : " WHERE ") + column + value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public void Where(string column, Int32 value)
        {
            column = (column.Contains("=") || column.Contains("<>") || column.Contains("!=")
            || column.Contains(">") || column.Contains("<") || column.Contains(">=")) ? column : column + "=";
            // Int32 values are inlined too; only string values become parameters.
            this.whQuery.Append(((this.whQuery.Length > 1) ? " AND " : " WHERE ") + column + value);
        }

        public void Where(string column, string value)
        {
            column = (column.Contains("=") || column.Contains("<>") || column.Contains("!=")
            || column.Contains(">") || column.Contains("<") || column.Contains(">=")) ? column : column + "=";
            // Parameter names follow the count of names so far: the first string condition is
            // @wh1, the next @wh2. In/NotIn entries also count, which keeps names distinct.
            string name = "wh" + (whColumns.Count + 1);
            // Example: Where("name", "ann") then Where("city", "x") gives WHERE name= @wh1 AND
            // city= @wh2.
            this.whQuery.Append(((this.whQuery.Length > 1) ? " AND " : " WHERE ") + column + " @" + name);
            this.whColumns.Add(name);
            this.whValues.Add(value);
        }

        /// <summary>
        /// Appends raw SQL as a condition; an empty string adds nothing.
        /// </summary>
        public void Where(string sql)
        {
            if (sql.Length > 0)
            {
                this.whQuery.Append(((this.whQuery.Length > 1) ? " AND " : " WHERE ") + sql);
            }
        }

        public void WhereOR(string sql)
        {
            if (sql.Length > 0)
            {
                // OR joins with everything before it, and SQL binds AND tighter, so Where(a),
                // WhereOR(b), Where(c) means a OR (b AND c). Put grouped conditions in one raw
                // Where when another grouping is needed.
                this.whQuery.Append(((this.whQuery.Length > 1) ? " OR " : " WHERE ") + sql);
            }
        }

        public void WhereOR(string column, double value)
        {
            // Same operator detection and inlining as Where, joined with OR.
            column = (column.Contains("=") || column.Contains("<>") || column.Contains("!=")
            || column.Contains(">") || column.Contains("<") || column.Contains(">=")) ? column : column + "=";
            this.whQuery.Append(((this.whQuery.Length > 1) ? " OR " : " WHERE ") + column + value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public void WhereOR(string column, Int32 value)
        {
            column = (column.Contains("=") || column.Contains("<>") || column.Contains("!=")
            || column.Contains(">") || column.Contains("<") || column.Contains(">=")) ? column : column + "=";
            this.whQuery.Append(((this.whQuery.Length > 1) ? " OR " : " WHERE ") + column + value);
        }

        public void WhereOR(string column, string value)
        {
            column = (column.Contains("=") || column.Contains("<>") || column.Contains("!=")
            || column.Contains(">") || column.Contains("<") || column.Contains(">=")) ? column : column + "=";
            // Shares the wh numbering with the AND variants.
            string name = "wh" + (whColumns.Count + 1);
            this.whQuery.Append(((this.whQuery.Length > 1) ? " OR " : " WHERE ") + column + " @" + name);
            this.whColumns.Add(name);
            this.whValues.Add(value);
        }

        public void Like(string column, string value)
        {
            // Wraps the value in % on both sides for a contains match; any % or _ inside the value
            // keeps its LIKE meaning.
            string name = "wh" + (whColumns.Count + 1);
            this.whQuery.Append(((this.whQuery.Length > 1) ? " AND " : " WHERE ") + column + " LIKE @" + name);
            this.whColumns.Add(name);
            this.whValues.Add("%" + value + "%");
        }
        public void Like(string column, string value,string type)
        {
            // type 'begin' gives value% (starts with) and 'end' gives %value (ends with); the
            // comparison ignores case here, and any other type throws.
            string name = "wh" + (whColumns.Count + 1); 
            this.whQuery.Append(((this.whQuery.Length > 1) ? " AND " : " WHERE ") + column + " LIKE @" + name);
            this.whColumns.Add(name);
            if (type.ToLower() == "begin") { whValues.Add(value+ "%"); }
            else if (type.ToLower() == "end") { whValues.Add("%"+value); }
            else{ throw new Exception("This type is not supported by Like"); }         
        }

        public void LikeOR(string column, string value)
        {
            string name = "wh" + (whColumns.Count + 1);
            this.whQuery.Append(((this.whQuery.Length > 1) ? " OR " : " WHERE ") + column + " LIKE @" + name);
            this.whColumns.Add(name);
            this.whValues.Add("%" + value + "%");
        }

        public void LikeOR(string column, string value, string type)
        {
            // Unlike Like, type is compared without lowering its case, so only lowercase 'begin'
            // and 'end' are accepted.
            string name = "wh" + (whColumns.Count + 1);
            this.whQuery.Append(((this.whQuery.Length > 1) ? " OR " : " WHERE ") + column + " LIKE @" + name);
            this.whColumns.Add(name);
            if (type == "begin") { whValues.Add(value + "%"); }
            else if (type == "end") { whValues.Add("%" + value); }
            else { throw new Exception("This type is not supported by Like"); }
        }

        public void In(string column, params string[] values)
        {
            // Each value gets its own parameter under a shared prefix. With two earlier names,
            // In("c", "a", "b") uses wh3_0 and wh3_1 and writes c IN (@wh3_0,@wh3_1).
            string name = "wh" + (whColumns.Count + 1) + "_";
            List<string> names = Enumerable.Range(0, values.Length).Select(i => name + i).ToList();
            this.whQuery.Append(((this.whQuery.Length > 1) ? " AND " : " WHERE ") + column + " IN (@" + string.Join(",@", names) + ")");
            this.whColumns.AddRange(names);
            this.whValues.AddRange(values);
        }

        public void In(string column, params Int32[] values)
        {
            // Integers are written into the list as literals: In("id", 1, 2, 3) gives id IN
            // (1,2,3), and no parameters are added.
            this.whQuery.Append(((this.whQuery.Length > 1) ? " AND " : " WHERE ") + column + " IN (" + string.Join<Int32>(",", values) + ")");
        }

        public void In(string column, params double[] values)
        {
            // Doubles are inlined in invariant culture, so 1.5 is written with a point and not a
            // comma.
            this.whQuery.Append(((this.whQuery.Length > 1) ? " AND " : " WHERE ") + column + " IN (" + string.Join(",", values.Select(value => value.ToString(System.Globalization.CultureInfo.InvariantCulture))) + ")");
        }

        public void NotIn(string column, params string[] values)
        {
            // Same parameter naming as the string In, with NOT IN.
            string name = "wh" + (whColumns.Count + 1) + "_";
            List<string> names = Enumerable.Range(0, values.Length).Select(i => name + i).ToList();
            this.whQuery.Append(((this.whQuery.Length > 1) ? " AND " : " WHERE ") + column + " NOT IN (@" + string.Join(",@", names) + ")");
            this.whColumns.AddRange(names);
            this.whValues.AddRange(values);
        }

        public void NotIn(string column, params Int32[] values)
        {
            this.whQuery.Append(((this.whQuery.Length > 1) ? " AND " : " WHERE ") + column + " NOT IN (" + string.Join<Int32>(",", values) + ")");
        }

        public void NotIn(string column, params double[] values)
        {
            this.whQuery.Append(((this.whQuery.Length > 1) ? " AND " : " WHERE ") + column + " NOT IN (" + string.Join(",", values.Select(value => value.ToString(System.Globalization.CultureInfo.InvariantCulture))) + ")");
        }

        public void OrderByRandom()
        {
            // NEWID() yields a new GUID per row, so ordering by it shuffles the rows; after
            // another OrderBy it only breaks ties.
            if (this.obQuery.Length > 1)
            {
                this.obQuery.Append(", NEWID()");
            }
            else
            {
                this.obQuery.Append("ORDER BY NEWID()");
            }
        }

        public void OrderBy(string column)
        {
            // The first call writes ORDER BY and later calls add ', column', so keys apply in call
            // order; column may include ASC or DESC.
            if (this.obQuery.Length > 1)
            {
                this.obQuery.Append(", " + column);
            }
            else
            {
                this.obQuery.Append("ORDER BY " + column);
            }
        }

        public void GroupBy(string column)
        {
            if (this.gpQuery.Length > 1)
            {
                this.gpQuery.Append(", " + column);
            }
            else
            {
                // The trailing space separates the clause from what follows; later columns are
                // appended with a leading comma.
                this.gpQuery.Append("GROUP BY " + column + " ");
            }
        }
        /**********************
         * End Wheres Clausule
         *********************/
        /***********************
         * Convert Data Part
         ***********************/
        public List<T> ToList<T>()
        {
            // Turns every row of the pending reader into a new T, copying columns into fields
            // whose cleaned names match a column name ignoring case. It then closes the reader and
            // resets state. T needs a public parameterless constructor for
            // Activator.CreateInstance.
            List<T> data = new List<T>();
            string field = "";
            // A reader already closed by Query or Procedure on an empty result gives an empty list
            // here. dr must have been set by an earlier query, since it is null on a fresh
            // instance.
            if (!this.dr.IsClosed)
            {
                if (this.dr.HasRows)
                {
                    while (dr.Read())
                    {
                        T t = (T)Activator.CreateInstance(typeof(T));
                        // Fields without a matching column keep their default values, and columns
                        // without a matching field are ignored.
                        foreach (var info in t.GetType().GetFields(flags))
                        {
                            field = CleanField(info.Name.ToString());
                            for (int i = 0; i < this.dr.FieldCount; i++)
                            {
                                // Example: a property Name has the backing field
                                // <Name>k__BackingField, which cleans to name and matches a column
                                // NAME or name.
                                if (field == this.dr.GetName(i).ToLower())
                                {
                                    // The Fields or NotFields lists, if set before the query, also
                                    // restrict which columns are copied.
                                    if (this.rfields != null)
                                    {
                                        if (this.SearchInFields(field))
                                        {
                                            if (info.FieldType.Name.ToLower().Contains("int") || info.FieldType.Name.ToLower().Contains("decimal") || info.FieldType.Name.ToLower().Contains("double") || info.FieldType.Name.ToLower().Contains("string") || info.FieldType.Name.ToLower().Contains("boolean"))
                                            {
                                                // NULL columns are skipped, so the field keeps its
                                                // default.
                                                if (this.dr[field]!=System.DBNull.Value)
                                                {
                                                    if (info.FieldType.Name.ToLower().Contains("string"))
                                                    {
                                                        // String fields accept any column type through
                                                        // ToString.
                                                        info.SetValue(t,this.dr[field].ToString());
                                                    }
                                                    else
                                                    {
                                                        // Other fields receive the raw column value, so its
                                                        // CLR type must equal the field type, e.g. an int
                                                        // column into an Int32 field. A bigint or numeric
                                                        // column going into an Int32 field makes SetValue
                                                        // throw.
                                                        info.SetValue(t, this.dr[field]);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else if (this.nfields != null)
                                    {
                                        if (this.SearchNotInFields(field))
                                        {
                                            if (info.FieldType.Name.ToLower().Contains("int") || info.FieldType.Name.ToLower().Contains("decimal") || info.FieldType.Name.ToLower().Contains("double") || info.FieldType.Name.ToLower().Contains("string") || info.FieldType.Name.ToLower().Contains("boolean"))
                                            {
                                                if (this.dr[field] != System.DBNull.Value)
                                                {
                                                    if (info.FieldType.Name.ToLower().Contains("string"))
                                                    {
                                                        info.SetValue(t, this.dr[field].ToString());
                                                    }
                                                    else
                                                    {
                                                        info.SetValue(t, this.dr[field]);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else if (info.FieldType.Name.ToLower().Contains("int") || info.FieldType.Name.ToLower().Contains("decimal") || info.FieldType.Name.ToLower().Contains("double") || info.FieldType.Name.ToLower().Contains("string") || info.FieldType.Name.ToLower().Contains("boolean"))
                                    {
                                        if (this.dr[field] != System.DBNull.Value)
                                         {
                                            if (info.FieldType.Name.ToLower().Contains("string"))
                                            {
                                                info.SetValue(t, this.dr[field].ToString());
                                            }
                                            else
                                            {
                                                info.SetValue(t, this.dr[field]);
                                            }
                                        }
                                    }
                                    // Stops at the first column bearing the field's name.
                                    break;
                                }
                            }
                        }
                        data.Add(t);
                    }
                }
                // The reader is closed here, so a second conversion call on the same result finds
                // IsClosed and returns an empty list.
                this.dr.Close();
                this.dr.Dispose();
            }
            this.Clean();
            if (this.fastMode)
                this.Close();
            return data;
        }

        public T ToRow<T>()
        {
            // Maps only the first row, with the same matching and filtering as ToList. With no
            // rows or a closed reader it returns a freshly constructed T with default field
            // values.
            T t = (T)Activator.CreateInstance(typeof(T));
            string field = "";
            if (!this.dr.IsClosed)
            {
                if (this.dr.HasRows)
                {
                    // Only one Read, so later rows are never mapped and are discarded when the
                    // reader closes.
                    this.dr.Read();
                    foreach (var info in t.GetType().GetFields(flags))
                    {
                        field = CleanField(info.Name.ToString());
                        for (int i = 0; i < this.dr.FieldCount; i++)
                        {
                            if (field == this.dr.GetName(i).ToLower())
                            {
                                if (this.rfields != null)
                                {
                                    if (this.SearchInFields(field))
                                    {
                                        if (info.FieldType.Name.ToLower().Contains("int") || info.FieldType.Name.ToLower().Contains("decimal") || info.FieldType.Name.ToLower().Contains("double") || info.FieldType.Name.ToLower().Contains("string") || info.FieldType.Name.ToLower().Contains("boolean"))
                                        {
                                            if (this.dr[field] != System.DBNull.Value)
                                            {
                                                if (info.FieldType.Name.ToLower().Contains("string"))
                                                {
                                                    info.SetValue(t, this.dr[field].ToString());
                                                }
                                                else
                                                {
                                                    info.SetValue(t, this.dr[field]);
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (this.nfields != null)
                                {
                                    if (this.SearchNotInFields(field))
                                    {
                                        if (info.FieldType.Name.ToLower().Contains("int") || info.FieldType.Name.ToLower().Contains("decimal") || info.FieldType.Name.ToLower().Contains("double") || info.FieldType.Name.ToLower().Contains("string") || info.FieldType.Name.ToLower().Contains("boolean"))
                                        {
                                            if (this.dr[field] != System.DBNull.Value)
                                            {
                                                if (info.FieldType.Name.ToLower().Contains("string"))
                                                {
                                                    info.SetValue(t, this.dr[field].ToString());
                                                }
                                                else
                                                {
                                                    info.SetValue(t, this.dr[field]);
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (info.FieldType.Name.ToLower().Contains("int") || info.FieldType.Name.ToLower().Contains("decimal") || info.FieldType.Name.ToLower().Contains("double") || info.FieldType.Name.ToLower().Contains("string") || info.FieldType.Name.ToLower().Contains("boolean"))
                                {
                                    if (this.dr[field] != System.DBNull.Value)
                                    {
                                        if (info.FieldType.Name.ToLower().Contains("string"))
                                        {
                                            info.SetValue(t, this.dr[field].ToString());
                                        }
                                        else
                                        {
                                            info.SetValue(t, this.dr[field]);
                                        }
                                    }
                                }
                                break;
                            }
                        }
                    }
                }
                this.dr.Close();
                this.dr.Dispose();
            }
            this.Clean();
            if (this.fastMode)
                this.Close();
            return t;
        }

        public object ToSingle()
        {
            // First column of the first row: null when the result was empty or already closed,
            // DBNull.Value when that cell is NULL.
            object result = null;
            if (!this.dr.IsClosed)
            {
                if (this.dr.HasRows)
                {
                    this.dr.Read();
                    result = this.dr[0];
                }
                this.dr.Close();
                this.dr.Dispose();
            }
            this.Clean();
            if (this.fastMode)
                this.Close();
            return result;
        }

        public System.Data.DataTable ToDataTable()
        {
            // Load reads every remaining row and column into the table. An empty result skips Load
            // and yields a table with no columns or rows.
            System.Data.DataTable result = new System.Data.DataTable();
            if (!this.dr.IsClosed)
            {
                if (this.dr.HasRows)
                {
                    result.Load(this.dr);
                }
                this.dr.Close();
                this.dr.Dispose();
            }
            this.Clean();
            if (this.fastMode)
                this.Close();
            return result;
        }
        /******************
         * End Convert Data
         *****************/
        private void Clean()
        {
            // Resets every builder field to its initial value, including the seed spaces that the
            // 'length > 1' checks rely on. The connection, reader, transaction, fastMode and
            // last_id are left alone.
            this.query = new StringBuilder();
            this.whQuery = new StringBuilder(" ");
            this.whColumns = new List<string>();
            this.whValues = new List<string>();
            this.obQuery = new StringBuilder(" ");
            this.gpQuery = new StringBuilder(" ");
            this.rfields = null;
            this.nfields = null;
        }

        private string CleanField(string f)
        {
            // Auto-property backing fields are named like <Email>k__BackingField; removing the
            // angle brackets and the suffix leaves Email.
            f = f.Replace("<", "").Replace(">k__BackingField","");
            // A single leading underscore is dropped, so _email and Email both become email; the
            // result is lowercased to compare with lowercased column names.
            if (f.Substring(0,1)=="_")
            {
                f = f.Substring(1, f.Length - 1);
            }
            return f.ToLower();
        }
    }
}
