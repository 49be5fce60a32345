/*
 * Plain data classes with properties only and no behavior. WBSTreeItem combines WP fields and
 * MSRMNT fields in one row. WBSItem holds the WP fields plus WPProjGID. WBSMeasurementItem pairs a
 * MSRMNTGID with a WPGID, a Func string and a numeric Value.
 */
using System;

namespace evnoRia
{
    /// <summary>
    /// Of the three classes, only this one carries [Serializable], so only it is accepted by .NET
    /// serializers that require that attribute.
    /// </summary>
    [Serializable]
    public class WBSTreeItem
    {
        public int Id { get; set; }
        public Guid WPGID { get; set; }
        public string WPCode { get; set; }
        public string WPDescr { get; set; }
        public int WPBOQItemId { get; set; }
        public string WPUnit { get; set; }
        public double WPPrice { get; set; }
        public Guid ObjParentGID { get; set; }
        public string ObjType { get; set; }
        public int ObjPos { get; set; }
        public double Qnt { get; set; }
        public Guid MSRMNTGID { get; set; }
        public Guid SheetGID { get; set; }
        public Guid MSRMNTMCGID { get; set; }
        public Guid MSRMNTOwnerGID { get; set; }
        public int MSRMNTColor { get; set; }
        public int MeasurementVisible { get; set; }
        public int MSRMNTType { get; set; }
    }

    public class WBSItem
    {
        public Guid WPGID { get; set; }
        public Guid WPProjGID { get; set; }
        public string WPDescr { get; set; }
        public string WPUnit { get; set; }
        public double WPPrice { get; set; }
        public Guid ObjParentGID { get; set; }
        public string ObjType { get; set; }
        public int ObjPos { get; set; }
        public string WPCode { get; set; }
    }

    public class WBSMeasurementItem
    {
        public Guid MSRMNTGID { get; set; }
        /// <summary>
        /// The WPGID property has the same name and Guid type as WPGID in the two classes above.
        /// </summary>
        public Guid WPGID { get; set; }
        public string Func { get; set; }
        public double Value { get; set; }
        public int ConvertToWPUnit { get; set; }
    }
}
