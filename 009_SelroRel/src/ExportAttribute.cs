using System;

namespace SelroRel
{
    /// <summary>
    /// Marks a property for export; Entity.GetExportableProperties picks the properties whose
    /// Export holds every requested flag.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public class ExportAttribute : Attribute
    {
        public Exportable Export { get; }

        public ExportAttribute(Exportable export)
        {
            Export = export;
        }
    }
}
