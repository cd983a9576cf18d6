// Stand-in for the host program's API (element collectors and filters), written so that the
// add-in can run without the host. A collector walks the document's elements in creation order.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Collects document elements that pass every filter added to a FilteredElementCollector. The
    /// filters test class membership, any-of combinations, and bounding-box overlap or containment
    /// axis by axis. Results come back as a fresh list or as an iterator over such a list.
    /// </summary>
    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    // Matches elements of the class and of classes derived from it.
    public class ElementClassFilter : ElementFilter
    {
        private readonly Type m_type;

        public ElementClassFilter(Type type)
        {
            m_type = type;
        }

        internal override bool Passes(Element element)
        {
            return m_type.IsInstanceOfType(element);
        }
    }

    public class LogicalOrFilter : ElementFilter
    {
        private readonly List<ElementFilter> m_filters;

        public LogicalOrFilter(IList<ElementFilter> filters)
        {
            m_filters = new List<ElementFilter>(filters);
        }

        internal override bool Passes(Element element)
        {
            return m_filters.Exists(filter => filter.Passes(element));
        }
    }

    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline m_outline;

        public BoundingBoxIntersectsFilter(Outline outline)
        {
            m_outline = outline;
        }

        internal override bool Passes(Element element)
        {
            XYZ min, max;
            if (!element.GetBounds(out min, out max))
            {
                return false;
            }
            for (int k = 0; k < 3; k++)
            {
                if (max[k] < m_outline.MinimumPoint[k] || min[k] > m_outline.MaximumPoint[k])
                {
                    return false;
                }
            }
            return true;
        }
    }

    public class BoundingBoxIsInsideFilter : ElementFilter
    {
        private readonly Outline m_outline;

        public BoundingBoxIsInsideFilter(Outline outline)
        {
            m_outline = outline;
        }

        internal override bool Passes(Element element)
        {
            XYZ min, max;
            if (!element.GetBounds(out min, out max))
            {
                return false;
            }
            for (int k = 0; k < 3; k++)
            {
                if (min[k] < m_outline.MinimumPoint[k] || max[k] > m_outline.MaximumPoint[k])
                {
                    return false;
                }
            }
            return true;
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document m_document;
        private readonly List<ElementFilter> m_filters = new List<ElementFilter>();

        public FilteredElementCollector(Document document)
        {
            m_document = document;
        }

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            m_filters.Add(filter);
            return this;
        }

        public FilteredElementCollector OfClass(Type type)
        {
            return WherePasses(new ElementClassFilter(type));
        }

        public IList<Element> ToElements()
        {
            return Collect();
        }

        public FilteredElementIterator GetElementIterator()
        {
            return new FilteredElementIterator(Collect());
        }

        public IEnumerator<Element> GetEnumerator()
        {
            return Collect().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private List<Element> Collect()
        {
            // With no filter added, TrueForAll is true for every element, so the whole document
            // comes back; Revit instead refuses to iterate or extract elements from a collector
            // that has no filter.
            return m_document.m_elements.FindAll(element => m_filters.TrueForAll(filter => filter.Passes(element)));
        }
    }

    // Walks the elements the collector held when the iterator was made.
    public class FilteredElementIterator : ListIterator<Element>
    {
        internal FilteredElementIterator(List<Element> items)
            : base(items)
        {
        }
    }

    // Walks a list from before its first item; Current is null off either end.
    public class ListIterator<T> : IEnumerator<T> where T : class
    {
        private readonly List<T> m_items;
        private int m_position = -1;

        internal ListIterator(List<T> items)
        {
            m_items = items;
        }

        public T Current
        {
            get { return m_position >= 0 && m_position < m_items.Count ? m_items[m_position] : null; }
        }

        object IEnumerator.Current
        {
            get { return Current; }
        }

        public bool MoveNext()
        {
            if (m_position < m_items.Count)
            {
                m_position++;
            }
            return m_position < m_items.Count;
        }

        public void Reset()
        {
            m_position = -1;
        }

        public void Dispose()
        {
        }
    }
}
