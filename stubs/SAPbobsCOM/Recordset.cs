// Stand-in for the ERP's DI API (SAPbobsCOM): recordsets over the company's SQLite file.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SAPbobsCOM
{
    /// <summary>
    /// Holds the whole result of its last DoQuery; the cursor starts on the first row. Values are
    /// string, int, decimal (amounts, exact to their scale), DateTime (date columns), and for NULL
    /// the type's default ("", 0, 0, 1899-12-30), as the DI API gives them.
    /// </summary>
    public class Recordset
    {
        static Recordset()
        {
            // Company's static constructor makes Marshal.ReleaseComObject a no-op for this object.
            RuntimeHelpers.RunClassConstructor(typeof(Company).TypeHandle);
        }

        private readonly Company _company;
        private Company.Result _result = new Company.Result { Names = new string[0], Kinds = new SqlDialect.Kind[0] };
        private int _position;

        internal Recordset(Company company)
        {
            _company = company;
            Fields = new Fields(this);
        }

        public Fields Fields { get; }

        public int RecordCount => _result.Rows.Count;

        public bool EoF => _position >= RecordCount;

        public void DoQuery(string QueryStr)
        {
            _result = _company.Run(QueryStr, null);
            _position = 0;
        }

        public void MoveFirst()
        {
            _position = 0;
        }

        public void MoveNext()
        {
            if (_position < RecordCount)
            {
                _position++;
            }
        }

        internal int ColumnCount => _result.Names.Length;

        internal int ColumnIndex(string name) => Array.FindIndex(_result.Names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

        internal object Value(int index)
        {
            object value = EoF ? null : _result.Rows[_position][index];
            return value ?? SqlDialect.DefaultOf(_result.Kinds[index]);
        }
    }

    public class Fields
    {
        private readonly Recordset _recordset;

        internal Fields(Recordset recordset)
        {
            _recordset = recordset;
        }

        /// <summary>The field by position or by name (case does not matter).</summary>
        public Field Item(object Index)
        {
            int index = Index is string name ? _recordset.ColumnIndex(name) : Convert.ToInt32(Index);
            if (index < 0 || index >= _recordset.ColumnCount)
            {
                throw new COMException("Field not found: " + Index);
            }
            return new Field(_recordset, index);
        }
    }

    public class Field
    {
        private readonly Recordset _recordset;
        private readonly int _index;

        internal Field(Recordset recordset, int index)
        {
            _recordset = recordset;
            _index = index;
        }

        /// <summary>The value in the recordset's current row.</summary>
        public object Value => _recordset.Value(_index);
    }
}
