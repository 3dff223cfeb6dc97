/*
 * Extension methods on SqlCommand that each create one typed parameter, add it to the command's
 * Parameters collection and return it so the caller can adjust it further. All follow the same
 * naming rule, and those taking a string or nullable value turn null into DBNull.Value. Because
 * they are declared in namespace System, they are in scope in any file that imports System.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace System
{
    internal static class CommandExtentionMethods
    {
        public static SqlParameter AddStringParam(this SqlCommand self, string name, string value)
        {
            var r = self.CreateParameter();
            // A missing @ prefix is added: "id" becomes "@id", while "@id" is left as it is.
            r.ParameterName = name.StartsWith("@") ? name : "@" + name;
            r.DbType = DbType.String;
            // A null string is sent as DBNull.Value, which ADO.NET uses to stand for SQL NULL.
            r.Value = (object)value ?? DBNull.Value;
            self.Parameters.Add(r);
            return r;
        }
        
        public static SqlParameter AddBoolParam(this SqlCommand self, string name, bool value)
        {
            var r = self.CreateParameter();
            r.ParameterName = name.StartsWith("@") ? name : "@" + name;

            r.SqlDbType = SqlDbType.Bit;
            // The flag is sent as a Bit, 1 for true and 0 for false.
            r.Value = value ? 1 : 0;
            self.Parameters.Add(r);
            return r;
        }
        public static SqlParameter AddLongParam(this SqlCommand self, string name, long? value)
        {
            var r = self.CreateParameter();
            r.ParameterName = name.StartsWith("@") ? name : "@" + name;
            r.DbType = DbType.Int64;
            r.Value = (object)value ?? DBNull.Value;
            self.Parameters.Add(r);
            return r;
        }
        public static SqlParameter AddIntParam(this SqlCommand self, string name, int? value)
        {
            var r = self.CreateParameter();
            r.ParameterName = name.StartsWith("@") ? name : "@" + name;
            r.DbType = DbType.Int32;
            r.Value = (object)value ?? DBNull.Value;
            self.Parameters.Add(r);
            return r;
        }

        public static SqlParameter AddGuidParam(this SqlCommand self, string name, Guid? value)
        {
            var r = self.CreateParameter();
            r.ParameterName = name.StartsWith("@") ? name : "@" + name;
            r.SqlDbType = SqlDbType.UniqueIdentifier;
            r.Value = (object)value ?? DBNull.Value;
            self.Parameters.Add(r);
            return r;
        }
        public static SqlParameter AddDateTimeParam(this SqlCommand self, string name, DateTime? value)
        {
            var r = self.CreateParameter();
            r.ParameterName = name.StartsWith("@") ? name : "@" + name;
            r.SqlDbType = SqlDbType.DateTime2;
            r.Size = 7;
            r.Value = (object)value ?? DBNull.Value;
            self.Parameters.Add(r);
            return r;
        }

        public static SqlParameter AddTableParam(this SqlCommand self, string paramName, string typeName, DataTable table)
        {
            var r = self.CreateParameter();
            // TypeName names the table type declared on the server, which the DataTable's columns
            // must match; Structured sends the whole table as one table-valued parameter.
            r.TypeName = typeName;
            r.ParameterName = paramName.StartsWith("@") ? paramName : "@" + paramName;
            r.SqlDbType = SqlDbType.Structured;
            r.Value = table;
            self.Parameters.Add(r);
            return r;
        }
    }
}
