/*
 * Declares the data shapes passed between host and plugin: BOQ items, measurements linked to BOQ
 * items with an operation kind, and assembly parameters that carry their own measurements. It also
 * declares delegates for measurement updates, assembly parameter updates and sync progress.
 * Besides property setters, the only code here is MeasurementData.SetUnits, which hands the
 * measurement to an outside routine.
 */
using System;
using System.Collections.Generic;

namespace ralnedexPluginDefinitions
{
	/// <summary>
	/// None is the first member, so any OpType left unset, such as MeasurementData.Operation, is
	/// None.
	/// </summary>
	public enum OpType { None, Add, Update, Delete }

	public delegate bool UpdateMeasurementCallback(MeasurementData md);
	public delegate void UpdateAssemblyParametersValuesCallback(AssemblySpec assembly);
	public delegate void TrackSyncProgressCallback(int total, int index);

	public class BOQItem
	{
		public int Id { get; set; }
		/// <summary>
		/// Zero when left unset, as for the heading in the demo, which has no parent.
		/// </summary>
		public int ParentId { get; set; }
		public int ItemType { get; set; }  //0: heading, takes no measurement
		public string Code { get; set; }
		public string Description { get; set; }
		public string Unit { get; set; }
		public double Price { get; set; }
		public Guid WPGID { get; set; }
		public Guid WPParentGID { get; set; }
	}

	public class BOQItemData
	{
		/// <summary>
		/// Every BOQItemData gets its id, quantity and operation at construction.
		/// </summary>
		public BOQItemData(int id, double quantity, OpType op)
		{
			Id = id;
			Quantity = quantity;
			Operation = op;
		}
		public int Id { get; set; }
		public double Quantity { get; set; }
		public OpType Operation { get; set; }
	}

	public class BOQItemUpdate
	{
		public int OldId { get; set; }
		public int NewId { get; set; }
	}

	public class MeasurementData
	{
		public Guid Id { get; set; }
		public string ProjCode { get; set; }
		public string Category { get; set; }
		public string Description { get; set; }
		public string Notes { get; set; }
		public string Unit { get; set; }
		public double Quantity { get; set; }
		/// <summary>
		/// Both arrays start with four slots: quantities at 0 and unit strings at null.
		/// </summary>
		public double[] Qnts { get; set; } = new double[4];  //count, length, area, volume
		public string[] QntsUnits { get; set; } = new string[4];
		public OpType Operation { get; set; }
		/// <summary>
		/// Both lists start empty, not null, so callers can add to them directly.
		/// </summary>
		public List<BOQItemData> BOQItems { get; set; } = new List<BOQItemData>();
		public List<BOQItemData> CostOSBOQItems { get; set; } = new List<BOQItemData>();

		public void SetUnits(string unit)
		{
			// Passes this measurement and the unit to the shared routine; this class does not set
			// the unit itself.
			evnoRia.ralnedexPluginOps.SetUnits(this, unit);
		}
	}

	public class AssemblySpec
	{
		public string Name { get; set; }
		public string Description { get; set; }
		public AssemblyParameter[] Parameters { get; set; }
	}

	public class AssemblyParameter
	{
		public Guid Id { get; set; }
		public string Name { get; set; }
		public string Label { get; set; }
		public string Description { get; set; }
		public string GroupName { get; set; }
		public string Unit { get; set; }
		/// <summary>
		/// Counts from 1, while the quantity arrays in this file start at index 0.
		/// </summary>
		public int QtyIndex { get; set; }  //1..4: count, length, area, volume
		public AssemblyParameterMeasurement[] Measurements { get; set; }
	}

	public class AssemblyParameterMeasurement
	{
		public Guid MeasurementId { get; set; }
		public string Description { get; set; }
		public string Unit { get; set; }
		public double[] Qnts { get; set; } = new double[4];
	}
}
