// Stand-in for Microsoft SQL Server, which can't be had on these machines. It speaks the part of
// TDS 7.4 that SqlClient uses and runs only the statement shapes that this project sends (CREATE
// TABLE, INSERT ... VALUES, SELECT from one table with AND-ed comparisons) on tables kept in memory.
// Every database that a login names starts with the tables of the schema script.
// Start: mono SqlServer.exe PORT PATH-TO-Schema.sql
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

public class SqlServerStandIn
{
    class Table
    {
        public List<string> Names = new List<string>(), Types = new List<string>();
        public List<object[]> Rows = new List<object[]>();
    }

    static readonly Dictionary<string, Dictionary<string, Table>> Databases = new Dictionary<string, Dictionary<string, Table>>(StringComparer.OrdinalIgnoreCase);
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly DateTime Day0 = new DateTime(1900, 1, 1);
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static string SchemaSql = "";

    public static void Main(string[] args)
    {
        Start(int.Parse(args[0]), args[1]);
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + args[0]);
        Thread.Sleep(Timeout.Infinite);
    }

    public static void Start(int Port, string SchemaPath)
    {
        SchemaSql = File.ReadAllText(SchemaPath);
        TcpListener Listener = new TcpListener(IPAddress.Loopback, Port);
        Listener.Start();
        new Thread(() => { while (true) { TcpClient Client = Listener.AcceptTcpClient(); new Thread(() => Serve(Client)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
    }

    static void Serve(TcpClient Client)
    {
        using (Client)
        {
            NetworkStream S = Client.GetStream();
            BinaryReader In = new BinaryReader(S);
            Dictionary<string, Table> Db = null;
            try
            {
                while (true)
                {
                    // A message is one or more packets; status bit 1 marks the last.
                    MemoryStream Msg = new MemoryStream();
                    byte[] Head;
                    do
                    {
                        Head = In.ReadBytes(8);
                        int BodyLength = (Head[2] << 8 | Head[3]) - 8;
                        Msg.Write(In.ReadBytes(BodyLength), 0, BodyLength);
                    } while ((Head[1] & 1) == 0);
                    BinaryReader R = new BinaryReader(new MemoryStream(Msg.ToArray()), Encoding.Unicode);
                    MemoryStream Out = new MemoryStream();
                    BinaryWriter W = new BinaryWriter(Out, Encoding.Unicode);

                    if (Head[0] == 0x12)
                    {
                        // PRELOGIN: VERSION, then ENCRYPTION 2 (not supported).
                        W.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                    }
                    else if (Head[0] == 0x10)
                    {
                        // LOGIN7: the database name, then ENVCHANGE collation, LOGINACK and DONE.
                        R.BaseStream.Position = 68;
                        // Only the database name is read from LOGIN7; the user name and password
                        // are never checked, so any login succeeds, whereas SQL Server rejects a
                        // wrong password.
                        int Offset = R.ReadUInt16(), Length = R.ReadUInt16();
                        R.BaseStream.Position = Offset;
                        string DbName = Length == 0 ? "master" : new string(R.ReadChars(Length));
                        lock (Databases)
                        {
                            // A database name that does not exist is created here from the schema,
                            // whereas SQL Server refuses the login because it cannot open that
                            // database.
                            if (!Databases.TryGetValue(DbName, out Db))
                            {
                                Databases[DbName] = Db = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
                                Execute(Db, SchemaSql, null, new BinaryWriter(new MemoryStream()));
                            }
                        }
                        W.Write(new byte[] { 0xE3, 8, 0, 7, 5 }); W.Write(Collation); W.Write((byte)0);
                        W.Write(new byte[] { 0xAD, 24, 0, 1, 0x74, 0, 0, 4, 7 }); W.Write("StandIn".ToCharArray()); W.Write(new byte[] { 16, 0, 0, 0 });
                        Done(W, 0, 0);
                    }
                    else
                    {
                        // SQL batch (1) or RPC (3), each after its ALL_HEADERS.
                        R.BaseStream.Position = R.ReadInt32();
                        try
                        {
                            if (Head[0] == 0x01)
                            {
                                Execute(Db, new string(R.ReadChars((int)(R.BaseStream.Length - R.BaseStream.Position) / 2)), null, W);
                            }
                            else
                            {
                                // sp_executesql: the statement, its declarations, then the named values.
                                int NameLength = R.ReadUInt16();
                                // The procedure name or ID is skipped, so every RPC runs as if it
                                // were sp_executesql, whatever procedure the client named.
                                R.ReadBytes(NameLength == 0xFFFF ? 4 : NameLength * 2 + 2);
                                Dictionary<string, object> Params = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                                List<object> Values = new List<object>();
                                while (R.BaseStream.Position < R.BaseStream.Length)
                                {
                                    string Name = new string(R.ReadChars(R.ReadByte()));
                                    R.ReadByte();
                                    Values.Add(Params[Name] = ReadParam(R));
                                }
                                Execute(Db, (string)Values[0], Params, W);
                            }
                        }
                        catch (Exception ex)
                        {
                            Out.SetLength(0);
                            // Every failure goes back with error number 50000, state 1 and
                            // severity 16, whereas SQL Server sends the number of the specific
                            // error, such as 208 for an invalid object name.
                            W.Write((byte)0xAA); W.Write((ushort)(14 + ex.Message.Length * 2)); W.Write(50000); W.Write((byte)1); W.Write((byte)16);
                            W.Write((ushort)ex.Message.Length); W.Write(ex.Message.ToCharArray()); W.Write((short)0); W.Write(1);
                            Done(W, 0x02, 0);
                        }
                    }

                    // Reply packets (type 4) of at most 4096 bytes, the last one marked end of message.
                    byte[] Data = Out.ToArray();
                    for (int Pos = 0, Len; Pos < Data.Length; Pos += Len)
                    {
                        Len = Math.Min(4088, Data.Length - Pos);
                        S.Write(new byte[] { 4, (byte)(Pos + Len == Data.Length ? 1 : 0), (byte)((Len + 8) >> 8), (byte)(Len + 8), 0, 0, 1, 0 }, 0, 8);
                        S.Write(Data, Pos, Len);
                    }
                }
            }
            catch (Exception) { }
        }
    }

    static void Done(BinaryWriter W, int Status, long Count)
    {
        W.Write((byte)0xFD); W.Write((ushort)Status); W.Write((ushort)0); W.Write(Count);
    }

    static object ReadParam(BinaryReader R)
    {
        byte Type = R.ReadByte();
        if (Type == 0xE7)
        {
            R.ReadBytes(7);
            int Len = R.ReadUInt16();
            return Len == 0xFFFF ? null : new string(R.ReadChars(Len / 2));
        }
        R.ReadByte();
        int Size = R.ReadByte();
        if (Size == 0) { return null; }
        if (Type == 0x26 && Size == 4) { return R.ReadInt32(); }
        if (Type == 0x68) { return R.ReadByte() != 0; }
        if (Type == 0x6F && Size == 8) { return Day0.AddDays(R.ReadInt32()).AddMilliseconds(Math.Round(R.ReadUInt32() / 0.3)); }
        throw new NotSupportedException("Parameter type 0x" + Type.ToString("X2") + " is not supported.");
    }

    // ---- SQL: tokens ('strings' keep their opening quote), then each statement run as it is read ----

    class Parser
    {
        public List<string> Toks;
        public int Pos;
        public Dictionary<string, object> Params;
        public Dictionary<string, Table> Db;

        public string Peek { get { return Pos < Toks.Count ? Toks[Pos] : ""; } }
        public string Next() { if (Pos >= Toks.Count) { throw new Exception("Incorrect syntax near the end of the statement."); } return Toks[Pos++]; }
        public bool Is(string Word) { if (string.Equals(Peek, Word, StringComparison.OrdinalIgnoreCase)) { Pos++; return true; } return false; }
        public void Expect(params string[] Words) { foreach (string Word in Words) { if (!Is(Word)) { throw new Exception("Incorrect syntax near '" + Peek + "'."); } } }
        public Table Table()
        {
            Table T;
            if (!Db.TryGetValue(Next(), out T)) { throw new Exception("Invalid object name '" + Toks[Pos - 1] + "'."); }
            return T;
        }
    }

    static void Execute(Dictionary<string, Table> Db, string Sql, Dictionary<string, object> Params, BinaryWriter W)
    {
        List<string> Toks = Regex.Matches(Sql, @"'(?:[^']|'')*'|--.*|[\w@.]+|[<>!]=|<>|\S").Cast<Match>().Select(M => M.Value)
            .Where(T => !T.StartsWith("--")).Select(T => T.StartsWith("'") ? T.Substring(0, T.Length - 1).Replace("''", "'") : T).ToList();
        Parser P = new Parser { Toks = Toks, Params = Params, Db = Db };
        lock (Db)
        {
            while (P.Pos < Toks.Count)
            {
                if (P.Is(";")) { continue; }
                string Verb = P.Next().ToUpperInvariant();
                // Only CREATE, INSERT and SELECT are run; UPDATE, DELETE, BEGIN TRANSACTION and
                // every other statement end the batch with a syntax error, where SQL Server would
                // run them.
                if (Verb == "CREATE") { CreateTable(P); Done(W, 0, 0); }
                else if (Verb == "INSERT") { Insert(P); Done(W, 0x10, 1); }
                else if (Verb == "SELECT") { Select(P, W); }
                else { throw new Exception("Incorrect syntax near '" + Verb + "'."); }
            }
        }
    }

    static int Column(Table T, string Name)
    {
        int Index = T.Names.FindIndex(N => string.Equals(N, Name, StringComparison.OrdinalIgnoreCase));
        if (Index < 0) { throw new Exception("Invalid column name '" + Name + "'."); }
        return Index;
    }

    static void CreateTable(Parser P)
    {
        P.Expect("TABLE");
        Table T = new Table();
        // A second CREATE TABLE with the same name silently replaces the table and its rows, where
        // SQL Server fails because the object already exists.
        P.Db[P.Next()] = T;
        P.Expect("(");
        do
        {
            T.Names.Add(P.Next());
            T.Types.Add(P.Next().ToLowerInvariant());
            // Everything after the type is skipped, so NOT NULL, PRIMARY KEY, IDENTITY and DEFAULT
            // are never applied; unlike in SQL Server, columns left out of an INSERT stay null and
            // duplicate keys are accepted.
            while (P.Peek != "," && P.Peek != ")") { if (P.Is("(")) { P.Next(); P.Expect(")"); } else { P.Next(); } }
        } while (P.Is(","));
        P.Expect(")");
    }

    static void Insert(Parser P)
    {
        P.Expect("INTO");
        Table T = P.Table();
        List<int> Cols = new List<int>();
        P.Expect("(");
        do { Cols.Add(Column(T, P.Next())); } while (P.Is(","));
        P.Expect(")", "VALUES", "(");
        object[] Row = new object[T.Names.Count];
        for (int i = 0; i < Cols.Count; i++)
        {
            if (i > 0) { P.Expect(","); }
            Row[Cols[i]] = ToType(Operand(T, P)(null), T.Types[Cols[i]]);
        }
        P.Expect(")");
        T.Rows.Add(Row);
    }

    static void Select(Parser P, BinaryWriter W)
    {
        // The items are read once FROM has named the table.
        int ItemsPos = P.Pos;
        while (!P.Is("FROM")) { P.Next(); }
        Table T = P.Table();
        int AfterTable = P.Pos;
        P.Pos = ItemsPos;
        List<string> Names = new List<string>(), Types = new List<string>(), Aggs = new List<string>();
        List<Func<object[], object>> Evals = new List<Func<object[], object>>();
        do
        {
            string Agg = P.Is("*") ? "*" : P.Is("MAX") ? "MAX" : P.Is("COUNT") ? "COUNT" : null;
            if (Agg == "*")
            {
                Names.AddRange(T.Names); Types.AddRange(T.Types);
                for (int i = 0; i < T.Names.Count; i++) { int Col = i; Aggs.Add(null); Evals.Add(Row => Row[Col]); }
                continue;
            }
            if (Agg != null) { P.Expect("("); }
            int Index = T.Names.FindIndex(N => string.Equals(N, P.Peek, StringComparison.OrdinalIgnoreCase));
            if (Agg == "COUNT") { P.Expect("*"); Evals.Add(null); } else { Evals.Add(Operand(T, P)); }
            Types.Add(Agg == "COUNT" ? "int" : Index >= 0 ? T.Types[Index] : "nvarchar");
            Names.Add(Agg == null && Index >= 0 ? T.Names[Index] : "");
            Aggs.Add(Agg);
            if (Agg != null) { P.Expect(")"); }
        } while (P.Is(","));
        P.Pos = AfterTable;

        List<Func<object[], bool>> Conds = new List<Func<object[], bool>>();
        if (P.Is("WHERE"))
        {
            do
            {
                Func<object[], object> Left = Operand(T, P);
                string Op = P.Next();
                Func<object[], object> Right = Operand(T, P);
                int Want = Array.IndexOf(new[] { "<", "=", ">", "<=", ">=", "<>", "!=" }, Op);
                if (Want < 0) { throw new Exception("Incorrect syntax near '" + Op + "'."); }
                Conds.Add(Row =>
                {
                    int? C = Compare(Left(Row), Right(Row));
                    return C.HasValue && (Want < 3 ? Math.Sign(C.Value) == Want - 1 : Want == 3 ? C <= 0 : Want == 4 ? C >= 0 : C != 0);
                });
            } while (P.Is("AND"));
        }
        List<object[]> Rows = T.Rows.Where(Row => Conds.All(C => C(Row))).ToList();
        if (P.Is("ORDER"))
        {
            P.Expect("BY");
            List<int> Keys = new List<int>();
            do
            {
                int Col = Column(T, P.Next());
                P.Is("ASC");
                Keys.Add(P.Is("DESC") ? -1 - Col : Col + 1);
            } while (P.Is(","));
            // Nulls sort first, as in SQL Server.
            Rows.Sort((A, B) => Keys.Select(K =>
            {
                int Col = Math.Abs(K) - 1;
                return Math.Sign(K) * (Compare(A[Col], B[Col]) ?? (A[Col] == null ? (B[Col] == null ? 0 : -1) : 1));
            }).FirstOrDefault(C => C != 0));
        }

        // When any item is an aggregate, every other item is also reduced to its highest non-null
        // value, where SQL Server rejects a plain column without GROUP BY.
        List<object[]> Result = Aggs.Any(A => A != null)
            ? new List<object[]> { Evals.Select((E, i) => Aggs[i] == "COUNT" ? Rows.Count
                : Rows.Select(E).Where(V => V != null).Aggregate((object)null, (M, V) => M == null || Compare(V, M) > 0 ? V : M)).ToArray() }
            : Rows.Select(Row => Evals.Select(E => E(Row)).ToArray()).ToList();

        // COLMETADATA, a ROW each, DONE with the count. Each column goes back with its SQL Server type.
        W.Write((byte)0x81);
        W.Write((ushort)Names.Count);
        for (int i = 0; i < Names.Count; i++)
        {
            W.Write(0); W.Write((ushort)1);
            if (Types[i] == "int") { W.Write(new byte[] { 0x26, 4 }); }
            else if (Types[i] == "bit") { W.Write(new byte[] { 0x68, 1 }); }
            else if (Types[i] == "datetime") { W.Write(new byte[] { 0x6F, 8 }); }
            else { W.Write(new byte[] { 0xE7, 0x40, 0x1F }); W.Write(Collation); }
            W.Write((byte)Names[i].Length); W.Write(Names[i].ToCharArray());
        }
        foreach (object[] Row in Result)
        {
            W.Write((byte)0xD1);
            for (int i = 0; i < Row.Length; i++)
            {
                object V = ToType(Row[i], Types[i]);
                bool Text = Types[i] != "int" && Types[i] != "bit" && Types[i] != "datetime";
                if (V == null) { W.Write(Text ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 }); }
                else if (V is int) { W.Write((byte)4); W.Write((int)V); }
                else if (V is bool) { W.Write((byte)1); W.Write((bool)V); }
                else if (V is DateTime) { W.Write((byte)8); W.Write((((DateTime)V).Date - Day0).Days); W.Write((uint)Math.Round(((DateTime)V).TimeOfDay.TotalMilliseconds * 0.3)); }
                else { W.Write((ushort)(((string)V).Length * 2)); W.Write(((string)V).ToCharArray()); }
            }
        }
        Done(W, 0x10, Result.Count);
    }

    // A column, number, 'string', @parameter, CONVERT(varchar(8), x, 112) or CAST(x AS datetime).
    static Func<object[], object> Operand(Table T, Parser P)
    {
        string Tok = P.Next();
        object Value;
        if (Tok.StartsWith("'")) { return Row => Tok.Substring(1); }
        if (Tok.StartsWith("@"))
        {
            if (P.Params == null || !P.Params.TryGetValue(Tok, out Value)) { throw new Exception("Must declare the scalar variable \"" + Tok + "\"."); }
            return Row => Value;
        }
        if (char.IsDigit(Tok[0])) { Value = int.Parse(Tok, Inv); return Row => Value; }
        if (Tok.ToUpperInvariant() == "CONVERT")
        {
            P.Expect("(", "varchar", "(", "8", ")", ",");
            Func<object[], object> Inner = Operand(T, P);
            P.Expect(",", "112", ")");
            return Row => Inner(Row) == null ? null : ToDate(Inner(Row)).ToString("yyyyMMdd", Inv);
        }
        if (Tok.ToUpperInvariant() == "CAST")
        {
            P.Expect("(");
            Func<object[], object> Inner = Operand(T, P);
            P.Expect("AS", "datetime", ")");
            return Row => Inner(Row) == null ? null : (object)ToDate(Inner(Row));
        }
        int Col = Column(T, Tok);
        return Row => Row[Col];
    }

    static DateTime ToDate(object V)
    {
        DateTime D;
        if (V is DateTime) { return (DateTime)V; }
        return DateTime.TryParseExact(V.ToString(), "yyyyMMdd", Inv, DateTimeStyles.None, out D) ? D : DateTime.Parse(V.ToString(), Inv);
    }

    static object ToType(object V, string Type)
    {
        if (V == null) { return null; }
        if (Type == "int") { return Convert.ToInt32(V, Inv); }
        if (Type == "bit") { return V is bool ? V : Convert.ToInt32(V, Inv) != 0; }
        if (Type == "datetime") { return ToDate(V); }
        return Convert.ToString(V, Inv);
    }

    // A string met with a date is read as a date, as SQL Server does. NULL compares with nothing.
    static int? Compare(object A, object B)
    {
        if (A == null || B == null) { return null; }
        if (A is DateTime || B is DateTime) { return ToDate(A).CompareTo(ToDate(B)); }
        // Strings compare ordinally without case, not by the column collation as in SQL Server.
        if (A is string && B is string) { return string.Compare((string)A, (string)B, StringComparison.OrdinalIgnoreCase); }
        return Convert.ToDecimal(A, Inv).CompareTo(Convert.ToDecimal(B, Inv));
    }
}
