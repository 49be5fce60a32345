/*
 * Holds the inputs handed to a plugin operation and converts measurement unit names into short
 * unit codes. SetUnits upper-cases the measurement unit, sets the main unit through a lookup
 * table, then asks UnitsLIB for the unit of each type 1 to 4 and maps each one the same way. Any
 * unit missing from the table becomes "EACH".
 */
using System;
using System.Collections.Generic;
using ralnedexPluginDefinitions;
using ILVSLib;
using ILStandardLIB;
using System.Windows.Forms;
namespace evnoRia
{
    public class ralnedexPluginParams
    {
        /// <summary>
        /// Each argument is copied into its matching property, and every property stays publicly
        /// settable after construction.
        /// </summary>
        public ralnedexPluginParams(string projectCode, ralnedexOperationType ot, BOQItem[] items, UpdateMeasurementCallback updateMsrmnt, AssemblySpec assembly, UpdateAssemblyParametersValuesCallback updateAssemblyParametersValues)
        {
            ProjectCode = projectCode;
            OpType = ot;
            Items = items;
            m_UpdateMsrmnt = updateMsrmnt;
            Assembly = assembly;
            m_UpdateAssemblyParametersValues = updateAssemblyParametersValues;
        }
        public ralnedexOperationType OpType { get; set; }
        public BOQItem[] Items { get; set; }
        public string ProjectCode { get; set; }
        public UpdateMeasurementCallback m_UpdateMsrmnt { get; set; }
        public AssemblySpec Assembly { get; set; }
        public UpdateAssemblyParametersValuesCallback m_UpdateAssemblyParametersValues { get; set; }
    }
    public static class ralnedexPluginOps
    {
        static Dictionary<string, string> m_Exn2Ralnedex;
        static Dictionary<string, string> Exn2Ralnedex
        {
            get
            {
                // The table is built on first access and reused afterwards; its keys are all
                // upper-case, which is why callers upper-case the unit before lookup.
                if (m_Exn2Ralnedex == null)
                {
                    m_Exn2Ralnedex = new Dictionary<string, string>();
                    m_Exn2Ralnedex.Add("M3", "M3");
                    m_Exn2Ralnedex.Add("M", "LM");
                    m_Exn2Ralnedex.Add("M2", "M2");
                    m_Exn2Ralnedex.Add("CM", "CM");
                    m_Exn2Ralnedex.Add("CU FT", "CF");
                    m_Exn2Ralnedex.Add("CU YD", "CY");
                    m_Exn2Ralnedex.Add("SQ FT", "SF");
                    m_Exn2Ralnedex.Add("SQ YD", "SY");
                    m_Exn2Ralnedex.Add("SQ IN", "SI");
                    m_Exn2Ralnedex.Add("INCH", "LI");
                    m_Exn2Ralnedex.Add("FT", "LF");
                    m_Exn2Ralnedex.Add("MM", "MM");
                }
                return m_Exn2Ralnedex; 
            }
        }
        /// <summary>
        /// The unit is upper-cased before lookup, so "sq ft" yields "SF", while a unit with no
        /// entry, such as "KG", yields "EACH".
        /// </summary>
        static string ralnedexUnit(string unit)
        {
            unit = unit.ToUpper();
            string res = "";
            if (Exn2Ralnedex.TryGetValue(unit, out res))
                return res;
            else
                return "EACH";
        }
        public static void SetUnits(MeasurementData md, string msrmntUnit)
        {
            // A null or empty unit becomes "EACH", which has no table entry and so also maps to
            // "EACH".
            if (string.IsNullOrEmpty(msrmntUnit))
                msrmntUnit = "EACH";
            msrmntUnit = msrmntUnit.ToUpper();
            md.Unit = ralnedexUnit(msrmntUnit);
            // This fills QntsUnits slots 0 to 3 by passing types 1 to 4 to UnitOfType, so
            // md.QntsUnits must hold at least four elements.
            for (int i = 0; i < 4; i++)
                md.QntsUnits[i] = ralnedexUnit(UnitsLIB.UnitOfType(ilLIB.ApplicationGlobalObject.UnitAliases(), msrmntUnit, i + 1));
        }
    }
    /// <summary>
    /// These values are the kinds of operation carried in ralnedexPluginParams.OpType.
    /// </summary>
    public enum ralnedexOperationType
    {
        notDuplicateProject,
        notViewMeasurements,
        notSynchronizeMeasurements,
        notMeasurementsToBOQItems,
        notAssignMeasurementsToBOQTable,
        notAddMeasurementsToBOQTable,
        notMeasurementsOfAssembly,
        notExportProject,
        notImportProject
    }
}
