// Stand-in for Grasshopper's GH_Document: the objects on a canvas, and a solution that solves
// every component on it in the order they were added.
using System.Collections.Generic;

namespace Grasshopper.Kernel
{
    public delegate void GH_ScheduleDelegate(GH_Document doc);

    public class GH_Document
    {
        private readonly List<IGH_DocumentObject> m_objects = new List<IGH_DocumentObject>();
        private readonly List<GH_ScheduleDelegate> m_scheduled = new List<GH_ScheduleDelegate>();
        private bool m_solving;

        public IList<IGH_DocumentObject> Objects => m_objects.AsReadOnly();

        public bool AddObject(IGH_DocumentObject obj, bool update, int index)
        {
            if (obj is GH_DocumentObject docObject) docObject.Document = this;
            m_objects.Insert(index < 0 || index > m_objects.Count ? m_objects.Count : index, obj);
            return true;
        }

        public void NewSolution(bool expireAllObjects)
        {
            m_solving = true;
            foreach (var obj in m_objects.ToArray())
                if (obj is GH_Component component) component.ComputeData();
            m_solving = false;
            RunScheduled();
        }

        /// <summary>
        /// A new solution once the running one has ended (at once when none runs), with the
        /// callback called first, as Grasshopper does after the delay; the delay is not waited.
        /// </summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            m_scheduled.Add(callback);
            if (!m_solving) RunScheduled();
        }

        private void RunScheduled()
        {
            if (m_scheduled.Count == 0) return;
            var callbacks = m_scheduled.ToArray();
            m_scheduled.Clear();
            foreach (var callback in callbacks) callback?.Invoke(this);
            NewSolution(false);
        }
    }
}
