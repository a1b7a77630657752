/*
 * Small helpers for the data and logging code: releasing COM wrappers, running a query into a new
 * SAP Business One recordset, trimming and cutting text to a length, and reading a caller's method
 * name from the stack.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace SAP_Datev_AdddOn
{
    internal class Functions
    {
        internal void ReleaseCOM<T>(ref T ObjectToRelease, bool Final = false)
        {
            // Final sets the wrapper's reference count to zero at once; otherwise the count drops
            // by one.
            if (Final)
            { Marshal.FinalReleaseComObject(ObjectToRelease); }
            else
            { Marshal.ReleaseComObject(ObjectToRelease); }
        }

        internal SAPbobsCOM.Recordset GetRecordset(ref SAPbobsCOM.Company COMP, string strQuery)
        {
            SAPbobsCOM.Recordset rs = (SAPbobsCOM.Recordset)COMP.GetBusinessObject(SAPbobsCOM.BoObjectTypes.BoRecordset);
            rs.DoQuery(strQuery);
            return rs;
        }

        internal string CutString(object objToConvert, int intLenght)
        {
            // Trims before cutting, so "  abcdef " with length 4 gives "abcd"; a null object
            // becomes an empty string.
            string strValue = System.Convert.ToString(objToConvert).Trim();

            if (strValue.Length > intLenght)
            {
                strValue = strValue.Remove(intLenght);
            }

            return strValue;
        }

        /// <summary>
        /// Gibt den aktuellen Funktionsnamen im Stack wieder.
        /// </summary>
        /// <param name="frame">2 = Von der Funktion in der man sich befindet. 3 ist einen Schritt weiter.</param>
        /// <returns></returns>
        internal string GetCurrentFunctionName(int frame)
        {
            StackTrace stackTrace = new StackTrace();
            // Frame 0 is this method and frame 1 is its caller, so frame 2 names the method that
            // called the caller.
            StackFrame stackFrame = stackTrace.GetFrame(frame);
            MethodBase methodBase = stackFrame.GetMethod();

            return methodBase.Name;
        }
    }


}
