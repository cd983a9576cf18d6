using Autodesk.Revit.DB;

namespace RVTFabExchange.Import
{
    /// <summary>
    /// One connector as read from the import file. Origin, POrigin, Width and Height are in feet;
    /// the direction vectors are taken as they are.
    /// </summary>
    internal class ImpConnector
    {
        /// <summary>
        /// A field, so that int.TryParse can write it; -1 when the file gives none.
        /// </summary>
        public int Index;

        public XYZ Origin { get; set; }

        /// <summary>
        /// Set only on the end of a take-off that sits on its host run.
        /// </summary>
        public XYZ POrigin { get; set; }

        public XYZ OutVec { get; set; }

        public XYZ WidthVec { get; set; }

        public XYZ HeightVec { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public ConnectorProfileType Shape { get; set; }

        public string MEPSystemName { get; set; }

        public ImpConnectorConnection Connection { get; set; }
    }

    /// <summary>
    /// The partner of a connector as the file records it: the part's GUID and its connector index.
    /// </summary>
    internal class ImpConnectorConnection
    {
        public string Guid { get; set; }

        public int Index { get; set; }
    }
}
