// Stand-in for Grasshopper's GH_Document: the objects on a canvas, and a solution that solves
// every component on it in the order they were added.
using System.Collections.Generic;

namespace Grasshopper.Kernel
{
    public class GH_Document
    {
        private readonly List<IGH_DocumentObject> m_objects = new List<IGH_DocumentObject>();

        public IList<IGH_DocumentObject> Objects => m_objects.AsReadOnly();

        public bool AddObject(IGH_DocumentObject obj, bool update, int index)
        {
            if (obj is GH_DocumentObject docObject) docObject.Document = this;
            m_objects.Insert(index < 0 || index > m_objects.Count ? m_objects.Count : index, obj);
            return true;
        }

        public void NewSolution(bool expireAllObjects)
        {
            foreach (var obj in m_objects.ToArray())
                if (obj is GH_Component component) component.ComputeData();
        }
    }
}
