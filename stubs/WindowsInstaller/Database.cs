// Stand-in for the package database part of the Windows Installer API (Microsoft.Deployment.WindowsInstaller),
// with only the members that LormeRex calls. Packages are read through Debian's libmsi (libmsi.so.0), which
// runs the SQL as given; a GError from any call becomes an InstallerException.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Deployment.WindowsInstaller
{
    /// <summary>
    /// A failed Windows Installer call.
    /// </summary>
    public class InstallerException : Exception
    {
        public InstallerException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The libmsi and GLib calls behind Database, View and Record.
    /// </summary>
    internal static class LibMsi
    {
        private const string Msi = "libmsi.so.0";
        private const string GObject = "libgobject-2.0.so.0";
        private const string GLib = "libglib-2.0.so.0";

        [StructLayout(LayoutKind.Sequential)]
        private struct GError
        {
            public uint Domain;
            public int Code;
            public IntPtr Message;
        }

        [DllImport(Msi)] public static extern IntPtr libmsi_database_new(string path, uint flags, string persist, out IntPtr error);
        [DllImport(Msi)] public static extern IntPtr libmsi_query_new(IntPtr database, string query, out IntPtr error);
        [DllImport(Msi)] public static extern bool libmsi_query_execute(IntPtr query, IntPtr record, out IntPtr error);
        [DllImport(Msi)] public static extern IntPtr libmsi_query_fetch(IntPtr query, out IntPtr error);
        [DllImport(Msi)] public static extern bool libmsi_query_close(IntPtr query, out IntPtr error);
        [DllImport(Msi)] public static extern IntPtr libmsi_query_get_column_info(IntPtr query, int info, out IntPtr error);
        [DllImport(Msi)] public static extern IntPtr libmsi_record_new(uint count);
        [DllImport(Msi)] public static extern uint libmsi_record_get_field_count(IntPtr record);
        [DllImport(Msi)] public static extern bool libmsi_record_is_null(IntPtr record, uint field);
        [DllImport(Msi)] public static extern bool libmsi_record_set_int(IntPtr record, uint field, int value);
        [DllImport(Msi)] public static extern int libmsi_record_get_int(IntPtr record, uint field);
        [DllImport(Msi)] public static extern bool libmsi_record_set_string(IntPtr record, uint field, string value);
        [DllImport(Msi)] public static extern IntPtr libmsi_record_get_string(IntPtr record, uint field);
        [DllImport(Msi)] public static extern IntPtr libmsi_summary_info_new(IntPtr database, uint updateCount, out IntPtr error);
        [DllImport(Msi)] public static extern IntPtr libmsi_summary_info_get_string(IntPtr summaryInfo, int property, out IntPtr error);
        [DllImport(GObject)] public static extern void g_object_unref(IntPtr instance);
        [DllImport(GLib)] public static extern void g_free(IntPtr memory);
        [DllImport(GLib)] public static extern void g_error_free(IntPtr error);

        /// <summary>
        /// Throws the message of a GError that a call set, and frees it.
        /// </summary>
        public static void Check(IntPtr error)
        {
            if (error == IntPtr.Zero) return;
            var message = Marshal.PtrToStringAnsi(Marshal.PtrToStructure<GError>(error).Message);
            g_error_free(error);
            throw new InstallerException(message);
        }

        /// <summary>
        /// Takes a string that libmsi allocated, and frees it.
        /// </summary>
        public static string TakeString(IntPtr text)
        {
            if (text == IntPtr.Zero) return null;
            var value = Marshal.PtrToStringAnsi(text);
            g_free(text);
            return value;
        }
    }

    /// <summary>
    /// An installer package opened read-only.
    /// </summary>
    public class Database : IDisposable
    {
        private const uint ReadOnly = 1;

        internal IntPtr Handle { get; private set; }

        public Database(string filePath)
        {
            Handle = LibMsi.libmsi_database_new(filePath, ReadOnly, null, out var error);
            LibMsi.Check(error);
            if (Handle == IntPtr.Zero) throw new InstallerException("Cannot open " + filePath);
            SummaryInfo = new SummaryInfo(this);
            Tables = new TableCollection(this);
        }

        public SummaryInfo SummaryInfo { get; }

        public TableCollection Tables { get; }

        public View OpenView(string sql)
        {
            return new View(this, sql);
        }

        public void Dispose()
        {
            if (Handle == IntPtr.Zero) return;
            LibMsi.g_object_unref(Handle);
            Handle = IntPtr.Zero;
        }
    }

    /// <summary>
    /// The summary information stream of a package.
    /// </summary>
    public class SummaryInfo
    {
        private const int RevisionNumberProperty = 9;

        private readonly Database _database;

        internal SummaryInfo(Database database)
        {
            _database = database;
        }

        /// <summary>
        /// The package code.
        /// </summary>
        public string RevisionNumber
        {
            get
            {
                var summaryInfo = LibMsi.libmsi_summary_info_new(_database.Handle, 0, out var error);
                LibMsi.Check(error);
                try
                {
                    var value = LibMsi.libmsi_summary_info_get_string(summaryInfo, RevisionNumberProperty, out error);
                    LibMsi.Check(error);
                    return Marshal.PtrToStringAnsi(value);
                }
                finally
                {
                    LibMsi.g_object_unref(summaryInfo);
                }
            }
        }
    }

    /// <summary>
    /// The tables of a package.
    /// </summary>
    public class TableCollection
    {
        private readonly Database _database;

        internal TableCollection(Database database)
        {
            _database = database;
        }

        public bool Contains(string table)
        {
            using (var view = _database.OpenView("SELECT `Name` FROM `_Tables` WHERE `Name`=?"))
            using (var parameters = new Record(table))
            {
                view.Execute(parameters);
                using (var rec = view.Fetch())
                {
                    return rec != null;
                }
            }
        }
    }

    /// <summary>
    /// A query on a package, executed and then fetched row by row.
    /// </summary>
    public class View : IDisposable
    {
        private IntPtr _handle;
        private string[] _columns;

        internal View(Database database, string sql)
        {
            _handle = LibMsi.libmsi_query_new(database.Handle, sql, out var error);
            LibMsi.Check(error);
        }

        public void Execute()
        {
            Execute(null);
        }

        public void Execute(Record executeParams)
        {
            // A view is closed before it runs again, so it can be executed after its last Fetch.
            LibMsi.libmsi_query_close(_handle, out var error);
            LibMsi.Check(error);
            LibMsi.libmsi_query_execute(_handle, executeParams?.Handle ?? IntPtr.Zero, out error);
            LibMsi.Check(error);
            if (_columns != null) return;
            var names = LibMsi.libmsi_query_get_column_info(_handle, 0, out error);
            LibMsi.Check(error);
            using (var record = new Record(names, null))
            {
                _columns = new string[LibMsi.libmsi_record_get_field_count(names)];
                for (var i = 0; i < _columns.Length; i++) _columns[i] = record.GetString(i + 1);
            }
        }

        /// <summary>
        /// The next row, or null after the last.
        /// </summary>
        public Record Fetch()
        {
            var row = LibMsi.libmsi_query_fetch(_handle, out var error);
            LibMsi.Check(error);
            return row == IntPtr.Zero ? null : new Record(row, _columns);
        }

        public void Dispose()
        {
            if (_handle == IntPtr.Zero) return;
            LibMsi.libmsi_query_close(_handle, out var error);
            if (error != IntPtr.Zero) LibMsi.g_error_free(error);
            LibMsi.g_object_unref(_handle);
            _handle = IntPtr.Zero;
        }
    }

    /// <summary>
    /// A row of a view, or the parameters of a query.
    /// </summary>
    public class Record : IDisposable
    {
        private readonly string[] _columns;

        internal IntPtr Handle { get; private set; }

        public Record(params object[] fields)
        {
            Handle = LibMsi.libmsi_record_new((uint)fields.Length);
            for (var i = 0; i < fields.Length; i++)
            {
                if (fields[i] is int number) LibMsi.libmsi_record_set_int(Handle, (uint)i + 1, number);
                else if (fields[i] != null) LibMsi.libmsi_record_set_string(Handle, (uint)i + 1, fields[i].ToString());
            }
        }

        internal Record(IntPtr handle, string[] columns)
        {
            Handle = handle;
            _columns = columns;
        }

        public int GetInteger(int field)
        {
            return LibMsi.libmsi_record_get_int(Handle, (uint)field);
        }

        /// <summary>
        /// The field's text: "" for a null field, the number as text for an integer field.
        /// </summary>
        internal string GetString(int field)
        {
            // This overload is internal here, while the Windows Installer API's
            // Record.GetString(int) is public. Callers outside this assembly can read fields only
            // by column name.
            if (LibMsi.libmsi_record_is_null(Handle, (uint)field)) return string.Empty;
            return LibMsi.TakeString(LibMsi.libmsi_record_get_string(Handle, (uint)field)) ?? string.Empty;
        }

        public string GetString(string fieldName)
        {
            var index = Array.IndexOf(_columns ?? new string[0], fieldName);
            if (index < 0) throw new ArgumentOutOfRangeException(nameof(fieldName), fieldName);
            return GetString(index + 1);
        }

        public void Dispose()
        {
            if (Handle == IntPtr.Zero) return;
            LibMsi.g_object_unref(Handle);
            Handle = IntPtr.Zero;
        }
    }
}
