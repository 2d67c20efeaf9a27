/*
 * Carries out T-SQL on a SQLite file. Session parses each batch with ScriptDom and runs control
 * flow and variables itself. Each query is rewritten token by token by Translator and handed to
 * SQLite, with the variables bound as upper-case parameters. Procedures, functions and column
 * types go into the static Catalog, which every Session in the process shares.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServer
{
    /// <summary>A result set: column names with the T-SQL type they are sent as, and the rows.</summary>
    public sealed class ResultSet
    {
        public List<string> Names = new List<string>();
        public List<string> Types = new List<string>();
        public List<object[]> Rows = new List<object[]>();
    }

    /// <summary>An error as SQL Server reports it: number, severity (class), state and text.</summary>
    public sealed class SqlError : Exception
    {
        public int Number = 50000, Severity = 16, State = 1;
        public SqlError(string message) : base(message) { }
        public SqlError(int number, string message) : base(message) { Number = number; }
    }

    public sealed class Variable
    {
        public string Type;
        public object Value;
    }

    sealed class ReturnSignal : Exception
    {
        public object Value;
    }

    /// <summary>What the scripts created: procedures, scalar functions and the declared column types.</summary>
    public static class Catalog
    {
        public static readonly Dictionary<string, CreateProcedureStatement> Procedures = new Dictionary<string, CreateProcedureStatement>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, CreateFunctionStatement> Functions = new Dictionary<string, CreateFunctionStatement>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, string> ColumnTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One client connection's view of the database: reads T-SQL with ScriptDom and carries out its
    /// meaning in SQLite, statement by statement.
    /// </summary>
    public sealed class Session : IDisposable
    {
        public readonly SqliteConnection Db;
        public SqliteTransaction Transaction;

        public Session(string path)
        {
            Db = new SqliteConnection("Data Source=" + path + ";Default Timeout=60");
            Db.Open();
            Db.CreateFunction("tsql_add", (object a, object b) => Add(a, b));
            Db.CreateFunction("tsql_convert", (string type, object value, object style) => Convert(type, value, style));
            Db.CreateFunction("tsql_len", (object a) => a == null ? null : (object)(long)System.Convert.ToString(a, CultureInfo.InvariantCulture).TrimEnd(' ').Length);
            Db.CreateFunction("hashbytes", (string algorithm, object value) => Hash(algorithm, value));
            // Matching here is always case-insensitive, whereas SQL Server's CHARINDEX follows the
            // collation. Only the two-argument form is registered.
            Db.CreateFunction("charindex", (string find, string within) => find == null || within == null ? null : (object)(long)(within.IndexOf(find, StringComparison.OrdinalIgnoreCase) + 1));
            foreach (var f in Catalog.Functions.Values) Register(f);
        }

        public void Dispose()
        {
            Transaction?.Dispose();
            Db.Dispose();
        }

        public void Begin()
        {
            if (Transaction == null) Transaction = Db.BeginTransaction(System.Data.IsolationLevel.Serializable, false);
        }

        public void End(bool commit)
        {
            if (Transaction == null) return;
            if (commit) Transaction.Commit(); else Transaction.Rollback();
            Transaction.Dispose();
            Transaction = null;
        }

        // ---- batches and procedures

        /// <summary>Runs a batch of T-SQL; the output holds result sets, row counts (long) and errors.</summary>
        public List<object> RunBatch(string sql, Dictionary<string, Variable> scope)
        {
            var output = new List<object>();
            Guard(output, () =>
            {
                foreach (var batch in Parse(sql).Batches)
                    foreach (var statement in batch.Statements)
                        Run(statement, scope, output);
            });
            return output;
        }

        /// <summary>Runs a stored procedure with the named arguments; OUTPUT parameters come back in outputs.</summary>
        public List<object> RunProcedure(string name, Dictionary<string, Variable> args, Dictionary<string, Variable> outputs)
        {
            var output = new List<object>();
            if (!Catalog.Procedures.TryGetValue(BaseName(name), out var procedure))
            {
                output.Add(new SqlError(2812, "Could not find stored procedure '" + name + "'."));
                return output;
            }
            var scope = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
            Guard(output, () =>
            {
                foreach (ProcedureParameter p in procedure.Parameters)
                {
                    var v = new Variable { Type = TypeText(p.DataType) };
                    if (args.TryGetValue(p.VariableName.Value, out var given)) v.Value = Coerce(v.Type, given.Value);
                    else if (p.Value != null) v.Value = Coerce(v.Type, Eval(p.Value, scope));
                    else throw new SqlError(201, "Procedure or function '" + name + "' expects parameter '" + p.VariableName.Value + "', which was not supplied.");
                    scope[p.VariableName.Value] = v;
                }
                foreach (var statement in procedure.StatementList.Statements) Run(statement, scope, output);
            });
            foreach (ProcedureParameter p in procedure.Parameters)
                if (p.Modifier == ParameterModifier.Output && scope.TryGetValue(p.VariableName.Value, out var v)) outputs[p.VariableName.Value] = v;
            return output;
        }

        /// <summary>Runs statements until RETURN or an error, which ends them and is reported.</summary>
        static void Guard(List<object> output, Action run)
        {
            // Any thrown error ends the rest of the batch or procedure. SQL Server, by contrast,
            // goes on to the next statement after many statement-level errors, such as a key
            // violation, unless XACT_ABORT is on.
            try
            {
                run();
            }
            catch (ReturnSignal) { }
            catch (SqlError e) { output.Add(e); }
            catch (SqliteException e) { output.Add(new SqlError(e.SqliteErrorCode, e.Message)); }
        }

        static TSqlScript Parse(string sql)
        {
            var fragment = new TSql170Parser(true).Parse(new StringReader(sql), out IList<ParseError> errors);
            if (errors.Count > 0) throw new SqlError(102, "Incorrect syntax near line " + errors[0].Line + ": " + errors[0].Message);
            return (TSqlScript)fragment;
        }

        void Run(TSqlStatement statement, Dictionary<string, Variable> scope, List<object> output)
        {
            switch (statement)
            {
                case SelectStatement select when select.QueryExpression is QuerySpecification q && q.SelectElements.Any(e => e is SelectSetVariable):
                    {
                        // SELECT @a = x, @b = y FROM ...: the last row's values are kept.
                        var t = new Translator(this, statement, scope);
                        var elements = q.SelectElements.Cast<SelectSetVariable>().ToList();
                        string sql = "SELECT " + string.Join(", ", elements.Select(e => t.Emit(e.Expression))) + " " + t.Range(elements.Last().LastTokenIndex + 1, q.LastTokenIndex, q);
                        var rs = Query(sql, scope);
                        foreach (var row in rs.Rows)
                            for (int i = 0; i < elements.Count; i++) Assign(scope, elements[i].Variable.Name, row[i]);
                        break;
                    }
                case SelectStatement select:
                    output.Add(Query(new Translator(this, statement, scope).Emit(select), scope));
                    break;
                case InsertStatement _:
                case UpdateStatement _:
                case DeleteStatement _:
                    output.Add((long)Execute(new Translator(this, statement, scope).Emit(statement), scope));
                    break;
                case DeclareVariableStatement declare:
                    foreach (var d in declare.Declarations)
                    {
                        var v = new Variable { Type = TypeText(d.DataType) };
                        if (d.Value != null) v.Value = Coerce(v.Type, Eval(d.Value, scope));
                        scope[d.VariableName.Value] = v;
                    }
                    break;
                case SetVariableStatement set:
                    Assign(scope, set.Variable.Name, Eval(set.Expression, scope));
                    break;
                case IfStatement ifStatement:
                    if (Truth(ifStatement, ifStatement.Predicate, scope)) Run(ifStatement.ThenStatement, scope, output);
                    else if (ifStatement.ElseStatement != null) Run(ifStatement.ElseStatement, scope, output);
                    break;
                case WhileStatement loop:
                    while (Truth(loop, loop.Predicate, scope)) Run(loop.Statement, scope, output);
                    break;
                case BeginEndBlockStatement block:
                    foreach (var s in block.StatementList.Statements) Run(s, scope, output);
                    break;
                case ReturnStatement ret:
                    throw new ReturnSignal { Value = ret.Expression == null ? null : Eval(ret.Expression, scope) };
                case RaiseErrorStatement raise:
                    {
                        string text = System.Convert.ToString(Eval(raise.FirstParameter, scope), CultureInfo.InvariantCulture);
                        foreach (var arg in raise.OptionalParameters)
                        {
                            // Each argument replaces the first % and the single character after
                            // it, so forms that SQL Server reads fully, such as %5d or %%, come
                            // out differently.
                            int at = text.IndexOf('%');
                            if (at < 0 || at + 1 >= text.Length) break;
                            text = text.Substring(0, at) + System.Convert.ToString(Eval(arg, scope), CultureInfo.InvariantCulture) + text.Substring(at + 2);
                        }
                        var error = new SqlError(text)
                        {
                            Severity = System.Convert.ToInt32(Eval(raise.SecondParameter, scope)),
                            State = System.Convert.ToInt32(Eval(raise.ThirdParameter, scope)),
                        };
                        if (error.Severity >= 20) throw error;
                        output.Add(error);
                        break;
                    }
                // SET options are ignored, so SET NOCOUNT ON still leaves row counts in the output
                // and SET XACT_ABORT changes nothing.
                case PredicateSetStatement _:
                    break;
                case CreateTableStatement create:
                    CreateTable(create);
                    break;
                case CreateProcedureStatement procedure:
                    Catalog.Procedures[BaseName(procedure.ProcedureReference.Name.BaseIdentifier.Value)] = procedure;
                    break;
                case CreateFunctionStatement function:
                    Catalog.Functions[function.Name.BaseIdentifier.Value] = function;
                    Register(function);
                    break;
                // Statements not listed above, such as EXEC, BEGIN TRANSACTION or TRY...CATCH,
                // raise error 156 here instead of running.
                default:
                    throw new SqlError(156, "The stand-in does not run " + statement.GetType().Name + ".");
            }
        }

        void CreateTable(CreateTableStatement create)
        {
            var t = new Translator(this, create, null);
            var parts = new List<string>();
            foreach (var c in create.Definition.ColumnDefinitions)
            {
                string type = TypeText(c.DataType);
                Catalog.ColumnTypes[c.ColumnIdentifier.Value] = type;
                string column = "[" + c.ColumnIdentifier.Value + "] " + type.Replace("(MAX)", "");
                if (c.Constraints.OfType<NullableConstraintDefinition>().Any(n => !n.Nullable)) column += " NOT NULL";
                if (c.Constraints.OfType<UniqueConstraintDefinition>().Any(u => u.IsPrimaryKey)) column += " PRIMARY KEY";
                if (c.DefaultConstraint != null) column += " DEFAULT (" + t.Emit(c.DefaultConstraint.Expression) + ")";
                parts.Add(column);
            }
            foreach (var key in create.Definition.TableConstraints.OfType<UniqueConstraintDefinition>().Where(u => u.IsPrimaryKey))
                parts.Add("PRIMARY KEY (" + string.Join(", ", key.Columns.Select(c => "[" + c.Column.MultiPartIdentifier.Identifiers.Last().Value + "]")) + ")");
            Execute("CREATE TABLE [" + create.SchemaObjectName.BaseIdentifier.Value + "] (" + string.Join(", ", parts) + ")", null);
        }

        void Register(CreateFunctionStatement function)
        {
            Db.CreateFunction(function.Name.BaseIdentifier.Value, (object[] args) =>
            {
                var scope = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < function.Parameters.Count; i++)
                {
                    string type = TypeText(function.Parameters[i].DataType);
                    scope[function.Parameters[i].VariableName.Value] = new Variable { Type = type, Value = Coerce(type, i < args.Length ? args[i] : null) };
                }
                try
                {
                    foreach (var s in function.StatementList.Statements) Run(s, scope, new List<object>());
                }
                catch (ReturnSignal r)
                {
                    return r.Value;
                }
                return null;
            });
        }

        static string BaseName(string name)
        {
            return name.Split('.').Last().Trim('[', ']');
        }

        void Assign(Dictionary<string, Variable> scope, string name, object value)
        {
            if (!scope.TryGetValue(name, out var v)) throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".");
            v.Value = Coerce(v.Type, value);
        }

        object Eval(ScalarExpression e, Dictionary<string, Variable> scope)
        {
            var rs = Query("SELECT " + new Translator(this, e, scope).Emit(e), scope);
            return rs.Rows.Count == 0 ? null : rs.Rows[0][0];
        }

        /// <summary>The condition of IF or WHILE: the tokens after the keyword, where EXISTS stands outside the predicate's own.</summary>
        bool Truth(TSqlStatement owner, BooleanExpression e, Dictionary<string, Variable> scope)
        {
            var rs = Query("SELECT CASE WHEN " + new Translator(this, owner, scope).Range(owner.FirstTokenIndex + 1, e.LastTokenIndex, owner) + " THEN 1 ELSE 0 END", scope);
            return System.Convert.ToInt64(rs.Rows[0][0]) == 1;
        }

        // ---- SQLite

        SqliteCommand Command(string sql, Dictionary<string, Variable> scope)
        {
            var command = Db.CreateCommand();
            command.CommandText = sql;
            command.Transaction = Transaction;
            if (scope != null)
                foreach (var v in scope)
                    command.Parameters.AddWithValue("@" + v.Key.TrimStart('@').ToUpperInvariant(), v.Value.Value ?? DBNull.Value);
            return command;
        }

        public int Execute(string sql, Dictionary<string, Variable> scope)
        {
            using (var command = Command(sql, scope)) return command.ExecuteNonQuery();
        }

        public ResultSet Query(string sql, Dictionary<string, Variable> scope)
        {
            var rs = new ResultSet();
            var declared = new List<string>();
            using (var command = Command(sql, scope))
            using (var reader = command.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++) rs.Names.Add(reader.GetName(i));
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    if (rs.Rows.Count == 0) for (int i = 0; i < row.Length; i++) declared.Add(reader.GetDataTypeName(i));
                    rs.Rows.Add(row);
                }
                if (rs.Rows.Count == 0) for (int i = 0; i < reader.FieldCount; i++) declared.Add(reader.GetDataTypeName(i));
            }
            for (int i = 0; i < rs.Names.Count; i++) rs.Types.Add(ResultType(rs, i, declared[i].ToUpperInvariant()));
            return rs;
        }

        /// <summary>
        /// The type a column is sent as: its declared type where SQLite knows it (the scale of a
        /// decimal from the table that declares a column of that name), else from its values.
        /// </summary>
        static string ResultType(ResultSet rs, int i, string declared)
        {
            var values = rs.Rows.Select(r => r[i]).Where(v => v != null).ToList();
            string type;
            if (declared == "INTEGER" || declared == "REAL" || declared == "TEXT" || declared == "BLOB")
            {
                if (values.Any(v => v is string)) type = "NVARCHAR";
                else if (values.Any(v => v is byte[])) type = "VARBINARY";
                else if (values.Any(v => v is double)) type = "FLOAT";
                else if (values.Any(v => v is long l && (l > int.MaxValue || l < int.MinValue))) type = "BIGINT";
                else type = values.Count > 0 ? "INT" : "NVARCHAR";
            }
            else type = SendType(Catalog.ColumnTypes.TryGetValue(rs.Names[i], out var t) && t.Split('(')[0] == declared ? t : declared);
            try
            {
                foreach (var row in rs.Rows) row[i] = Tds.ToClr(type, row[i]);
            }
            catch (FormatException)
            {
                type = "NVARCHAR";
                foreach (var row in rs.Rows) row[i] = Tds.ToClr(type, row[i]);
            }
            return type;
        }

        /// <summary>The TDS type that a value of a declared T-SQL type is sent as; a decimal keeps its scale.</summary>
        public static string SendType(string declared)
        {
            string name = declared.Split('(')[0];
            switch (name)
            {
                case "INT": case "SMALLINT": case "TINYINT": return "INT";
                case "BIGINT": case "BIT": case "DATETIME": case "FLOAT": return name;
                case "SMALLDATETIME": case "DATE": return "DATETIME";
                case "DECIMAL": case "NUMERIC": case "MONEY": return "DECIMAL," + (declared.Contains(',') ? declared.Split(',')[1].TrimEnd(')') : "2");
                case "VARBINARY": case "IMAGE": return "VARBINARY";
                default: return "NVARCHAR";
            }
        }

        // ---- T-SQL's own functions and conversions

        public static string TypeText(DataTypeReference type)
        {
            return type == null ? "SQL_VARIANT" : string.Concat(type.ScriptTokenStream.Skip(type.FirstTokenIndex).Take(type.LastTokenIndex - type.FirstTokenIndex + 1).Select(t => t.Text)).ToUpperInvariant().Replace(" ", "");
        }

        /// <summary>T-SQL's +: strings are joined, numbers added, and a number with a string adds.</summary>
        static object Add(object a, object b)
        {
            if (a == null || b == null) return null;
            if (a is string sa && b is string sb) return sa + sb;
            if (a is long la && b is long lb) return la + lb;
            // Two integers add as 64-bit values, so an INT sum beyond the int range comes back
            // here as a larger number. SQL Server reports such a sum as an arithmetic overflow.
            return ToDouble(a) + ToDouble(b);
        }

        static double ToDouble(object v)
        {
            return v is string s ? double.Parse(s.Trim(), CultureInfo.InvariantCulture) : System.Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }

        public static object Coerce(string type, object value)
        {
            return value == null || type == "SQL_VARIANT" ? value : Convert(type, value, null);
        }

        /// <summary>CONVERT(type, value[, style]) and CAST for the types and the date styles the code uses.</summary>
        public static object Convert(string type, object value, object style)
        {
            if (value == null) return null;
            string name = type.Split('(')[0];
            switch (name)
            {
                case "INT": case "BIGINT": case "SMALLINT": case "TINYINT": case "BIT":
                    if (value is string s) return s.Trim() == "" ? 0L : long.TryParse(s.Trim(), out var l) ? l : (long)double.Parse(s.Trim(), CultureInfo.InvariantCulture);
                    return (long)ToDouble(value);
                case "DECIMAL": case "NUMERIC": case "MONEY": case "FLOAT": case "REAL":
                    // DECIMAL, NUMERIC and MONEY become doubles, so values are neither exact nor
                    // rounded to their scale as in SQL Server. CAST(1.005 AS DECIMAL(10,2)) stays
                    // 1.005 here instead of becoming 1.01.
                    return ToDouble(value);
                case "DATETIME": case "SMALLDATETIME": case "DATE":
                    {
                        var d = ParseDate(value.ToString());
                        return name == "DATE" ? d.ToString("yyyy-MM-dd") : d.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    }
                case "VARBINARY": case "BINARY": case "IMAGE":
                    return value is byte[] ? value : Encoding.UTF8.GetBytes(System.Convert.ToString(value, CultureInfo.InvariantCulture));
                default:
                    {
                        string text;
                        int code = style == null ? -1 : System.Convert.ToInt32(style);
                        // With style 0, SQL Server turns binary into characters, but here the
                        // bytes always become hex text, with 0x added only for style 1.
                        if (value is byte[] bytes) text = (code == 1 ? "0x" : "") + System.Convert.ToHexString(bytes);
                        else if (value is string str && code >= 0 && TryParseDate(str, out var d))
                            text = code == 112 ? d.ToString("yyyyMMdd") : d.ToString("yyyy-MM-dd HH:mm:ss");
                        else text = System.Convert.ToString(value, CultureInfo.InvariantCulture);
                        int open = type.IndexOf('(');
                        // A type without a length is not cut here, whereas SQL Server's CONVERT
                        // and CAST to VARCHAR or CHAR without a length keep 30 characters.
                        if (open > 0 && int.TryParse(type.Substring(open + 1).TrimEnd(')'), out int length) && text.Length > length) text = text.Substring(0, length);
                        return text;
                    }
            }
        }

        static readonly string[] DateFormats = { "yyyyMMdd", "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fff", "yyyyMMdd HH:mm:ss" };

        public static bool TryParseDate(string text, out DateTime date)
        {
            return DateTime.TryParseExact(text.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        public static DateTime ParseDate(string text)
        {
            if (TryParseDate(text, out var date)) return date;
            throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
        }

        static byte[] Hash(string algorithm, object value)
        {
            if (value == null) return null;
            // Only SHA2_256 is accepted, and text is hashed as UTF-8. SQL Server hashes NVARCHAR
            // as UTF-16 and VARCHAR in its code page, so hashes of text can differ.
            byte[] data = value as byte[] ?? Encoding.UTF8.GetBytes(System.Convert.ToString(value, CultureInfo.InvariantCulture));
            if (algorithm.ToUpperInvariant() != "SHA2_256") throw new SqlError("HASHBYTES does not know " + algorithm + ".");
            return SHA256.HashData(data);
        }
    }

    /// <summary>
    /// Writes one T-SQL fragment as SQLite SQL: the tokens as they are, except the nodes SQLite
    /// reads otherwise (alias = expression, TOP, PIVOT, CONVERT, ISNULL, +, schema names), which
    /// are rewritten.
    /// </summary>
    sealed class Translator
    {
        readonly Session session;
        readonly Dictionary<string, Variable> scope;
        readonly IList<TSqlParserToken> tokens;
        readonly Dictionary<int, List<(TSqlFragment Node, int Order)>> starts = new Dictionary<int, List<(TSqlFragment, int)>>();
        readonly Dictionary<TSqlFragment, int> order = new Dictionary<TSqlFragment, int>();
        readonly HashSet<TSqlFragment> rewrites = new HashSet<TSqlFragment>();

        public Translator(Session session, TSqlFragment root, Dictionary<string, Variable> scope)
        {
            this.session = session;
            this.scope = scope;
            tokens = root.ScriptTokenStream;
            root.Accept(new Collector(this));
        }

        sealed class Collector : TSqlFragmentVisitor
        {
            readonly Translator t;
            public Collector(Translator t) { this.t = t; }

            public override void Visit(TSqlFragment node)
            {
                t.order[node] = t.order.Count;
                bool rewrite = node is FunctionCall || node is ConvertCall || node is CastCall || node is TopRowFilter
                    || node is NamedTableReference || node is PivotedTableReference
                    || (node is SelectScalarExpression s && s.ColumnName != null)
                    || (node is QuerySpecification q && q.TopRowFilter != null)
                    || (node is BinaryExpression b && b.BinaryExpressionType == BinaryExpressionType.Add);
                if (!rewrite) return;
                t.rewrites.Add(node);
                if (!t.starts.TryGetValue(node.FirstTokenIndex, out var list)) t.starts[node.FirstTokenIndex] = list = new List<(TSqlFragment, int)>();
                list.Add((node, t.order[node]));
            }
        }

        public string Emit(TSqlFragment f)
        {
            return rewrites.Contains(f) ? Rewrite(f) : Range(f.FirstTokenIndex, f.LastTokenIndex, f);
        }

        /// <summary>The tokens from..to of self, with the rewritten nodes inside it in their place.</summary>
        public string Range(int from, int to, TSqlFragment self)
        {
            int selfOrder = order.TryGetValue(self, out var o) ? o : -1;
            var sb = new StringBuilder();
            for (int i = from; i <= to;)
            {
                TSqlFragment node = null;
                if (starts.TryGetValue(i, out var list))
                    node = list.Where(n => n.Order > selfOrder && n.Node.LastTokenIndex <= to).OrderBy(n => n.Order).Select(n => n.Node).FirstOrDefault();
                if (node != null)
                {
                    sb.Append(Rewrite(node));
                    i = node.LastTokenIndex + 1;
                }
                else
                {
                    sb.Append(Token(tokens[i]));
                    i++;
                }
            }
            return sb.ToString();
        }

        static string Token(TSqlParserToken token)
        {
            switch (token.TokenType)
            {
                case TSqlTokenType.UnicodeStringLiteral: return token.Text.Substring(1);
                case TSqlTokenType.Variable: return token.Text.ToUpperInvariant();
                default: return token.Text;
            }
        }

        string Rewrite(TSqlFragment node)
        {
            switch (node)
            {
                case SelectScalarExpression s:
                    return Emit(s.Expression) + " AS [" + s.ColumnName.Value + "]";
                case TopRowFilter _:
                    return "";
                case QuerySpecification q:
                    // TOP n becomes LIMIT n, so PERCENT and WITH TIES are not honoured: TOP (10)
                    // PERCENT returns 10 rows.
                    return Range(q.FirstTokenIndex, q.LastTokenIndex, q) + " LIMIT " + Emit(q.TopRowFilter.Expression);
                case BinaryExpression b:
                    return "tsql_add(" + Emit(b.FirstExpression) + ", " + Emit(b.SecondExpression) + ")";
                case ConvertCall c:
                    return "tsql_convert('" + Session.TypeText(c.DataType) + "', " + Emit(c.Parameter) + ", " + (c.Style == null ? "NULL" : Emit(c.Style)) + ")";
                case CastCall c:
                    return "tsql_convert('" + Session.TypeText(c.DataType) + "', " + Emit(c.Parameter) + ", NULL)";
                case NamedTableReference t:
                    return "[" + t.SchemaObject.BaseIdentifier.Value + "]" + (t.Alias == null ? "" : " AS [" + t.Alias.Value + "]");
                case PivotedTableReference p:
                    return Pivot(p);
                case FunctionCall f:
                    {
                        var args = f.Parameters.Select(Emit).ToList();
                        string distinct = f.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "";
                        switch (f.FunctionName.Value.ToUpperInvariant())
                        {
                            case "ISNULL": return "ifnull(" + string.Join(", ", args) + ")";
                            case "GETDATE": return "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')";
                            case "LEN": return "tsql_len(" + args[0] + ")";
                            case "SUBSTRING": return "substr(" + string.Join(", ", args) + ")";
                            default: return f.FunctionName.Value + "(" + distinct + string.Join(", ", args) + ")";
                        }
                    }
                default:
                    throw new SqlError("Cannot rewrite " + node.GetType().Name);
            }
        }

        /// <summary>
        /// PIVOT (AGG(value) FOR column IN (a, b)) AS alias: the source grouped by its other
        /// columns, with one AGG(CASE WHEN column = 'a' THEN value END) for each listed value.
        /// </summary>
        string Pivot(PivotedTableReference p)
        {
            string source = Emit(p.TableReference);
            var columns = session.Query("SELECT * FROM " + source + " LIMIT 0", scope).Names;
            string pivot = p.PivotColumn.MultiPartIdentifier.Identifiers.Last().Value;
            string value = p.ValueColumns[0].MultiPartIdentifier.Identifiers.Last().Value;
            string aggregate = p.AggregateFunctionIdentifier.Identifiers.Last().Value;
            var keep = columns.Where(c => !c.Equals(pivot, StringComparison.OrdinalIgnoreCase) && !c.Equals(value, StringComparison.OrdinalIgnoreCase)).Select(c => "[" + c + "]").ToList();
            var spread = p.InColumns.Select(i => aggregate + "(CASE WHEN [" + pivot + "] = '" + i.Value.Replace("'", "''") + "' THEN [" + value + "] END) AS [" + i.Value + "]");
            return "(SELECT " + string.Join(", ", keep.Concat(spread)) + " FROM " + source + (keep.Count > 0 ? " GROUP BY " + string.Join(", ", keep) : "") + ") AS [" + p.Alias.Value + "]";
        }
    }
}
