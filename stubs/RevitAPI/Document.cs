// Stand-in for the host program's API (the document and its transactions), written so that the
// add-in can run without the host. The document keeps its elements in creation order and an undo
// log: every change records how to take it back, and a transaction or sub-transaction that rolls
// back runs the log back to where it started.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        internal readonly List<Element> m_elements = new List<Element>();
        private readonly Dictionary<int, Element> m_byId = new Dictionary<int, Element>();
        private int m_nextId = 100;
        private readonly List<Action> m_undo = new List<Action>();
        private readonly List<TransactionScope> m_open = new List<TransactionScope>();
        private bool m_undoing;
        private readonly Family m_editedFamily;
        private Creation.Document m_create;

        // A new project, holding what a project template gives.
        internal Document(ApplicationServices.Application application)
        {
            Application = application;
            DisplayUnitSystem = DisplayUnit.IMPERIAL;
            AddElement(new Level(this, "Level 1"));
            AddElement(new Level(this, "Level 2"));
            AddElement(new DuctType(this, "Rectangular Duct: Mitered Elbows", ConnectorProfileType.Rectangular));
            AddElement(new DuctType(this, "Round Duct: Tees", ConnectorProfileType.Round));
            AddElement(new DuctType(this, "Oval Duct: Mitered Elbows", ConnectorProfileType.Oval));
            AddElement(new FlexDuctType(this, "Flex Duct Round: Flex - Round", ConnectorProfileType.Round));
            AddElement(new PipeType(this, "Pipe Types: Standard"));
            AddElement(new FlexPipeType(this, "Flex Pipe Types: Flexible Pipe"));
            AddElement(new CableTrayType(this, "Cable Tray with Fittings: Default"));
            AddElement(new MechanicalSystemType(this, "Supply Air", DuctSystemType.SupplyAir));
            AddElement(new MechanicalSystemType(this, "Return Air", DuctSystemType.ReturnAir));
            AddElement(new MechanicalSystemType(this, "Exhaust Air", DuctSystemType.ExhaustAir));
            AddElement(new PipingSystemType(this, "Hydronic Supply", PipeSystemType.SupplyHydronic));
            AddElement(new PipingSystemType(this, "Hydronic Return", PipeSystemType.ReturnHydronic));
            AddElement(new PipingSystemType(this, "Domestic Cold Water", PipeSystemType.DomesticColdWater));
        }

        // A family document (EditFamily).
        private Document(ApplicationServices.Application application, Family family)
        {
            Application = application;
            DisplayUnitSystem = DisplayUnit.IMPERIAL;
            m_editedFamily = family;
        }

        public ApplicationServices.Application Application { get; private set; }
        public DisplayUnit DisplayUnitSystem { get; set; }
        public FamilyManager FamilyManager { get { return m_editedFamily == null ? null : new FamilyManager(m_editedFamily); } }

        public Creation.Document Create
        {
            get
            {
                if (m_create == null)
                {
                    m_create = new Creation.Document(this);
                }
                return m_create;
            }
        }

        public Element get_Element(ElementId id)
        {
            return GetElement(id);
        }

        public Element GetElement(ElementId id)
        {
            Element element;
            if (id == null || !m_byId.TryGetValue(id.IntegerValue, out element))
            {
                return null;
            }
            return element;
        }

        public ICollection<ElementId> Delete(Element element)
        {
            return Delete(new ElementId[] { element.Id });
        }

        public ICollection<ElementId> Delete(ElementId elementId)
        {
            return Delete(new ElementId[] { elementId });
        }

        // Removes the elements (a family takes its types and their instances with it) and
        // disconnects their connectors.
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            List<Element> doomed = new List<Element>();
            foreach (ElementId id in elementIds)
            {
                Element element = GetElement(id);
                if (element == null)
                {
                    throw new ArgumentException("The element " + id + " is not in the document.");
                }
                Collect(element, doomed);
            }
            List<ElementId> deleted = new List<ElementId>();
            foreach (Element element in doomed)
            {
                foreach (Connector connector in element.GetConnectors())
                {
                    foreach (Connector other in new List<Connector>(connector.m_refs))
                    {
                        connector.DisconnectFrom(other);
                    }
                }
                RemoveElement(element);
                deleted.Add(element.Id);
            }
            return deleted;
        }

        private void Collect(Element element, List<Element> doomed)
        {
            if (doomed.Contains(element))
            {
                return;
            }
            doomed.Add(element);
            Family family = element as Family;
            if (family != null)
            {
                foreach (FamilySymbol symbol in family.m_symbols)
                {
                    Collect(symbol, doomed);
                }
            }
            FamilySymbol familySymbol = element as FamilySymbol;
            if (familySymbol != null)
            {
                foreach (Element other in m_elements)
                {
                    FamilyInstance instance = other as FamilyInstance;
                    if (instance != null && instance.Symbol == familySymbol)
                    {
                        Collect(instance, doomed);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing in this stub, whereas the host's Regenerate brings the geometry and derived
        /// values of changed elements up to date; elements here keep whatever state their own
        /// setters leave them in.
        /// </summary>
        public void Regenerate()
        {
        }

        /// <summary>
        /// Empty here; in the host, AutoJoinElements joins neighbouring elements that would be
        /// joined automatically, so nothing is ever joined in this stub.
        /// </summary>
        public void AutoJoinElements()
        {
        }

        // Reads a family file (FamilyFile.cs). False when a family of that name is loaded already.
        public bool LoadFamily(string filename, out Family family)
        {
            family = null;
            FamilyDef def = FamilyDef.Read(filename);
            foreach (Element element in m_elements)
            {
                if (element is Family && element.Name == def.Name)
                {
                    return false;
                }
            }
            family = AddElement(new Family(this, def));
            foreach (string typeName in def.Types)
            {
                FamilySymbol symbol = AddElement(new FamilySymbol(this, family, typeName));
                family.m_symbols.Add(symbol);
            }
            return true;
        }

        /// <summary>
        /// Unlike the host, which throws InvalidOperationException when a transaction is open in
        /// the document, this stub opens the family document regardless; it also returns a new,
        /// empty document on each call, holding only the family that FamilyManager reads.
        /// </summary>
        public Document EditFamily(Family loadedFamily)
        {
            if (loadedFamily == null || GetElement(loadedFamily.Id) != loadedFamily)
            {
                throw new ArgumentException("The family is not loaded in this document.");
            }
            return new Document(Application, loadedFamily);
        }

        /// <summary>
        /// Always returns true and ignores saveModified; the host closes the document and saves it
        /// first when saveModified is true, while nothing is closed or saved here.
        /// </summary>
        public bool Close(bool saveModified)
        {
            return true;
        }

        internal T AddElement<T>(T element) where T : Element
        {
            element.m_id = new ElementId(m_nextId++);
            InsertElement(element);
            Record(delegate { RemoveElementQuietly(element); });
            return element;
        }

        private void RemoveElement(Element element)
        {
            int index = m_elements.IndexOf(element);
            RemoveElementQuietly(element);
            Record(delegate { InsertElement(element, index); });
        }

        private void InsertElement(Element element, int index = -1)
        {
            if (index < 0 || index > m_elements.Count)
            {
                m_elements.Add(element);
            }
            else
            {
                m_elements.Insert(index, element);
            }
            m_byId[element.Id.IntegerValue] = element;
        }

        private void RemoveElementQuietly(Element element)
        {
            m_elements.Remove(element);
            m_byId.Remove(element.Id.IntegerValue);
        }

        internal T FirstOf<T>() where T : Element
        {
            foreach (Element element in m_elements)
            {
                if (element is T)
                {
                    return (T)element;
                }
            }
            return null;
        }

        // Keeps the way back from a change while a transaction is open.
        internal void Record(Action undo)
        {
            // The host throws when a document is changed with no transaction open; this stub
            // accepts such changes and only leaves them out of the undo log, so no later rollback
            // can take them back.
            if (!m_undoing && m_open.Count > 0)
            {
                m_undo.Add(undo);
            }
        }

        internal bool HasOpenTransaction
        {
            get { return m_open.Exists(scope => scope is Transaction); }
        }

        internal void Open(TransactionScope scope)
        {
            scope.m_mark = m_undo.Count;
            m_open.Add(scope);
        }

        // Ends the scope and any still open inside it; a rollback undoes their changes too.
        internal void Close(TransactionScope scope, bool rollBack)
        {
            int index = m_open.IndexOf(scope);
            if (index < 0)
            {
                throw new InvalidOperationException("The transaction is not open.");
            }
            for (int i = m_open.Count - 1; i > index; i--)
            {
                m_open[i].m_status = rollBack ? TransactionStatus.RolledBack : TransactionStatus.Committed;
            }
            m_open.RemoveRange(index, m_open.Count - index);
            if (rollBack)
            {
                m_undoing = true;
                try
                {
                    for (int i = m_undo.Count - 1; i >= scope.m_mark; i--)
                    {
                        m_undo[i]();
                    }
                }
                finally
                {
                    m_undoing = false;
                }
                m_undo.RemoveRange(scope.m_mark, m_undo.Count - scope.m_mark);
            }
            if (m_open.Count == 0)
            {
                m_undo.Clear();
            }
        }
    }

    // What Transaction and SubTransaction share: Start, Commit, RollBack, restart after either.
    public abstract class TransactionScope : IDisposable
    {
        internal readonly Document m_document;
        internal TransactionStatus m_status = TransactionStatus.Uninitialized;
        internal int m_mark;

        internal TransactionScope(Document document)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }
            m_document = document;
        }

        public virtual TransactionStatus Start()
        {
            if (m_status == TransactionStatus.Started)
            {
                throw new InvalidOperationException("The transaction has already started.");
            }
            m_document.Open(this);
            m_status = TransactionStatus.Started;
            return m_status;
        }

        public TransactionStatus Commit()
        {
            End(false);
            return m_status;
        }

        public TransactionStatus RollBack()
        {
            End(true);
            return m_status;
        }

        public bool HasStarted()
        {
            return m_status == TransactionStatus.Started;
        }

        // An open scope that is disposed rolls back.
        public void Dispose()
        {
            if (m_status == TransactionStatus.Started)
            {
                End(true);
            }
        }

        private void End(bool rollBack)
        {
            if (m_status != TransactionStatus.Started)
            {
                throw new InvalidOperationException("The transaction has not started.");
            }
            m_document.Close(this, rollBack);
            m_status = rollBack ? TransactionStatus.RolledBack : TransactionStatus.Committed;
        }
    }

    public class Transaction : TransactionScope
    {
        private readonly string m_name;

        public Transaction(Document document, string name)
            : base(document)
        {
            m_name = name;
        }

        // Only one transaction can be open in a document at a time.
        public override TransactionStatus Start()
        {
            if (m_status != TransactionStatus.Started && m_document.HasOpenTransaction)
            {
                throw new InvalidOperationException("Another transaction is already open in the document.");
            }
            return base.Start();
        }
    }

    /// <summary>
    /// The host requires an open Transaction before a SubTransaction can start; Start here does not
    /// check for one, so a sub-transaction can open on its own, and its changes are then recorded
    /// as if inside a transaction.
    /// </summary>
    public class SubTransaction : TransactionScope
    {
        public SubTransaction(Document document)
            : base(document)
        {
        }
    }
}
