/*
 * Groups connectors under one system name into three sets by flow direction, keeping the domain
 * and the duct or pipe system type read once at construction. The constructor only reads its
 * connector and puts it in no set, so a caller that wants that connector counted must also pass it
 * to AddConnector. ConnectorCount sums the three sets and stays zero until AddConnector has run.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace RVTFabExchange.Import
{
    /// <summary>
    /// Collects the connectors of one named system. Domain and system type come from the first
    /// connector; the connectors are sorted by flow direction.
    /// </summary>
    internal class ImpSystemCandidate
    {
        private readonly ConnectorSet connectorsOut = new ConnectorSet();
        private readonly ConnectorSet connectorsIn = new ConnectorSet();
        private readonly ConnectorSet connectorsBidirectional = new ConnectorSet();

        public ImpSystemCandidate(string name, Connector connector)
        {
            Name = name;
            Domain = connector.Domain;
            // For any other domain, electrical for one, neither system type is set and both keep
            // their enum default value.
            if (Domain == Domain.DomainHvac)
                DuctSystemType = connector.DuctSystemType;
            else if (Domain == Domain.DomainPiping)
                PipeSystemType = connector.PipeSystemType;
        }

        /// <summary>
        /// Fixed at construction; later connectors of another domain or system type are still added
        /// without any check.
        /// </summary>
        public string Name { get; private set; }

        public Domain Domain { get; private set; }

        public DuctSystemType DuctSystemType { get; private set; }

        public PipeSystemType PipeSystemType { get; private set; }

        public ConnectorSet ConnectorsOut
        {
            get { return connectorsOut; }
        }

        public ConnectorSet ConnectorsIn
        {
            get { return connectorsIn; }
        }

        public ConnectorSet ConnectorsBidirectional
        {
            get { return connectorsBidirectional; }
        }

        public void AddConnector(Connector connector)
        {
            switch (connector.Direction)
            {
                case FlowDirectionType.Out:
                    connectorsOut.Insert(connector);
                    break;
                case FlowDirectionType.In:
                    connectorsIn.Insert(connector);
                    break;
                // Every direction other than Out or In lands here, bidirectional included.
                default:
                    connectorsBidirectional.Insert(connector);
                    break;
            }
        }

        public int ConnectorCount()
        {
            return connectorsOut.Size + connectorsIn.Size + connectorsBidirectional.Size;
        }
    }
}
