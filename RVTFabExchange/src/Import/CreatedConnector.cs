/*
 * Wraps a Revit connector made during import together with the kind of model it belongs to and a
 * usage state. The state starts at NotRquiredYet, and RequireConnector moves it to
 * RequieredByFitting while returning the connector. SecondTimeRequiered can only be set from
 * outside, through the Status setter.
 */
using Autodesk.Revit.DB;

namespace RVTFabExchange.Import
{
    internal class CreatedConnector
    {
        public enum ModelType
        {
            MEPCurve,
            Fitting,
            Family
        }

        public enum State 
        {
            NotRquiredYet,
            RequieredByFitting,
            SecondTimeRequiered
        }

        #region Properties

        public Connector Connector { get; set; }

        public CreatedConnector.State Status { get; set; }

        public CreatedConnector.ModelType Type { get; set; }
        #endregion

        #region Creation

        public CreatedConnector(Connector connector, CreatedConnector.ModelType type)
        {
            Connector = connector;
            Status = State.NotRquiredYet;
            Type = type;
        }

        #endregion


        public Connector RequireConnector()
        {
            Status = State.RequieredByFitting;
            return Connector;
        }
    }
}
