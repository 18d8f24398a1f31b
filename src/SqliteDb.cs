/*
 * Calls the SQLite C API in winsqlite3.dll through P/Invoke. The constructor opens one connection
 * handle, the only state the class keeps. Abfrage and Ausfuehren each prepare, bind, step and
 * finalize a statement in one call, so no statement outlives a call. Dispose closes the handle.
 * After Dispose the handle is zero, and preparing a statement fails with an exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace CalveTix.Launcher
{
    /// <summary>
    /// Minimaler Zugriff auf die SQLite-3-DLL, die Windows schon mitbringt (winsqlite3.dll) —
    /// kein Fremd-Download, trotzdem echte SQL-Abfragen.
    /// </summary>
    internal sealed class SqliteDb : IDisposable
    {
        private const string Dll = "winsqlite3.dll";
        /// <summary>
        /// SQLITE_TRANSIENT: SQLite copies a bound buffer before the bind call returns, so the
        /// managed array need not stay pinned.
        /// </summary>
        private static readonly IntPtr TRANSIENT = new IntPtr(-1);

        /// <summary>
        /// SQLite result codes: sqlite3_step returns 100 per row and 101 when finished; any other
        /// value is an error.
        /// </summary>
        private const int SQLITE_OK = 0;
        private const int SQLITE_ROW = 100;
        private const int SQLITE_DONE = 101;

        /// <summary>
        /// No create flag is passed, so opening a file that does not exist fails instead of
        /// creating an empty database.
        /// </summary>
        private const int OPEN_READONLY = 0x00000001;
        private const int OPEN_READWRITE = 0x00000002;

        /// <summary>
        /// Connection handle; zero before a successful open and after Dispose.
        /// </summary>
        private IntPtr db;

        /// <summary>
        /// StdCall matches how winsqlite3.dll exports its functions.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        private static extern int sqlite3_open_v2(byte[] datei, out IntPtr db, int flags, IntPtr vfs);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        private static extern int sqlite3_close(IntPtr db);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        private static extern int sqlite3_busy_timeout(IntPtr db, int ms);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        private static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int n, out IntPtr stmt, IntPtr rest);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        private static extern int sqlite3_step(IntPtr stmt);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        private static extern int sqlite3_finalize(IntPtr stmt);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        private static extern int sqlite3_bind_text(IntPtr stmt, int idx, byte[] wert, int n, IntPtr destruktor);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        private static extern int sqlite3_bind_blob(IntPtr stmt, int idx, byte[] wert, int n, IntPtr destruktor);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        private static extern int sqlite3_bind_int64(IntPtr stmt, int idx, long wert);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        private static extern int sqlite3_bind_null(IntPtr stmt, int idx);

        /// <summary>
        /// SQLite's fundamental column type codes, as returned by sqlite3_column_type.
        /// </summary>
        private const int TYP_INTEGER = 1;
        private const int TYP_FLOAT = 2;
        private const int TYP_TEXT = 3;
        private const int TYP_BLOB = 4;
        private const int TYP_NULL = 5;
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        private static extern int sqlite3_column_count(IntPtr stmt);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        private static extern int sqlite3_column_type(IntPtr stmt, int i);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        private static extern long sqlite3_column_int64(IntPtr stmt, int i);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr sqlite3_column_text(IntPtr stmt, int i);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr sqlite3_column_blob(IntPtr stmt, int i);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        private static extern int sqlite3_column_bytes(IntPtr stmt, int i);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr sqlite3_column_name(IntPtr stmt, int i);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr sqlite3_errmsg(IntPtr db);

        public SqliteDb(string datei, bool schreiben)
        {
            // The flags give read-only or read-write access according to schreiben.
            int r = sqlite3_open_v2(Utf8(datei), out db, schreiben ? OPEN_READWRITE : OPEN_READONLY, IntPtr.Zero);
            if (r != SQLITE_OK)
            {
                // The message is read before closing, because sqlite3_errmsg needs the handle.
                // SQLite can return a handle even when the open fails, and that handle must still
                // be closed.
                string fehler = Fehler();
                if (db != IntPtr.Zero) { sqlite3_close(db); db = IntPtr.Zero; }
                throw new InvalidOperationException("SQLite: " + fehler);
            }
            // For up to 3000 ms, SQLite retries a locked database instead of failing with
            // SQLITE_BUSY at once.
            sqlite3_busy_timeout(db, 3000);
        }

        /// <summary>
        /// Adds a trailing zero byte, because the open and prepare calls read C strings up to the
        /// NUL; "ab" becomes 61 62 00.
        /// </summary>
        private static byte[] Utf8(string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s);
            byte[] mit0 = new byte[b.Length + 1];
            Buffer.BlockCopy(b, 0, mit0, 0, b.Length);
            return mit0;
        }

        private static string Lesen(IntPtr p, int n)
        {
            if (p == IntPtr.Zero) return null;
            // A negative length means a NUL-terminated string: bytes are counted up to the zero,
            // so the column name "id" gives n = 2.
            if (n < 0)
            {
                n = 0;
                while (Marshal.ReadByte(p, n) != 0) n++;
            }
            byte[] ziel = new byte[n];
            Marshal.Copy(p, ziel, 0, n);
            return Encoding.UTF8.GetString(ziel);
        }

        private static byte[] Roh(IntPtr p, int n)
        {
            // A zero-length blob comes back as a null pointer, which gives an empty array here,
            // not null.
            byte[] ziel = new byte[n];
            if (p != IntPtr.Zero && n > 0) Marshal.Copy(p, ziel, 0, n);
            return ziel;
        }

        /// <summary>
        /// Without a handle there is no SQLite message to read, so a fixed text is used.
        /// </summary>
        private string Fehler()
        {
            return db == IntPtr.Zero ? "Datei nicht zu öffnen" : Lesen(sqlite3_errmsg(db), -1);
        }

        private IntPtr Vorbereiten(string sql, object[] werte)
        {
            IntPtr stmt;
            // Length -1 makes SQLite read up to the NUL. Only the first statement in sql is
            // compiled, because the rest pointer is not requested.
            int r = sqlite3_prepare_v2(db, Utf8(sql), -1, out stmt, IntPtr.Zero);
            if (r != SQLITE_OK) throw new InvalidOperationException("SQLite: " + Fehler() + " in " + sql);
            if (werte != null)
            {
                // Parameters are positional and SQLite counts from 1, so werte[0] binds to ?1.
                for (int i = 0; i < werte.Length; i++)
                {
                    object w = werte[i];
                    if (w == null) sqlite3_bind_null(stmt, i + 1);
                    else if (w is int || w is long) sqlite3_bind_int64(stmt, i + 1, Convert.ToInt64(w));
                    else if (w is byte[])
                    {
                        byte[] b = (byte[])w;
                        sqlite3_bind_blob(stmt, i + 1, b, b.Length, TRANSIENT);
                    }
                    else
                    {
                        // Any other type is bound as text through ToString. A bool becomes "True",
                        // and a double follows the current culture: 1.5 becomes "1,5" under a
                        // German culture.
                        byte[] b = Encoding.UTF8.GetBytes(w.ToString());
                        sqlite3_bind_text(stmt, i + 1, b, b.Length, TRANSIENT);
                    }
                }
            }
            return stmt;
        }

        public List<Dictionary<string, object>> Abfrage(string sql, params object[] werte)
        {
            var ergebnis = new List<Dictionary<string, object>>();
            IntPtr stmt = Vorbereiten(sql, werte);
            try
            {
                int r;
                // Steps until the result is no longer a row. SQLITE_DONE ends normally; anything
                // else throws after the loop.
                while ((r = sqlite3_step(stmt)) == SQLITE_ROW)
                {
                    // Column names are looked up without regard to case. If two columns share a
                    // name, the later one overwrites the earlier.
                    var zeile = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    int n = sqlite3_column_count(stmt);
                    for (int i = 0; i < n; i++)
                    {
                        string name = Lesen(sqlite3_column_name(stmt, i), -1);
                        int typ = sqlite3_column_type(stmt, i);
                        object wert;
                        // Integers come back as long, blobs as byte[], NULL as null. REAL and TEXT
                        // both take the text branch, so a real value arrives as its string form.
                        if (typ == TYP_NULL) wert = null;
                        else if (typ == TYP_INTEGER) wert = sqlite3_column_int64(stmt, i);
                        else if (typ == TYP_BLOB) wert = Roh(sqlite3_column_blob(stmt, i), sqlite3_column_bytes(stmt, i));
                        else wert = Lesen(sqlite3_column_text(stmt, i), sqlite3_column_bytes(stmt, i));
                        zeile[name] = wert;
                    }
                    ergebnis.Add(zeile);
                }
                if (r != SQLITE_DONE) throw new InvalidOperationException("SQLite: " + Fehler());
            }
            finally
            {
                // Runs on success and on exceptions alike, so no statement is left behind to keep
                // sqlite3_close from succeeding.
                sqlite3_finalize(stmt);
            }
            return ergebnis;
        }

        public void Ausfuehren(string sql, params object[] werte)
        {
            IntPtr stmt = Vorbereiten(sql, werte);
            try
            {
                // Steps exactly once, and a returned row counts as success, so a query runs only
                // as far as its first row.
                int r = sqlite3_step(stmt);
                if (r != SQLITE_DONE && r != SQLITE_ROW) throw new InvalidOperationException("SQLite: " + Fehler() + " in " + sql);
            }
            finally
            {
                sqlite3_finalize(stmt);
            }
        }

        /// <summary>
        /// Clearing the handle makes a second Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            if (db != IntPtr.Zero) { sqlite3_close(db); db = IntPtr.Zero; }
        }
    }
}
